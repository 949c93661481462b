/*
 * Reads and writes a password-encrypted vault file. The master password is stretched with Argon2id
 * into a 32-byte master key, and HKDF-SHA256 splits that into three 32-byte keys; the first key
 * seals the JSON-serialized vault data with AES-256-GCM. A file is an 84-byte header, then the
 * ciphertext, then a 16-byte tag. The header holds the KDF settings, salt and nonce and is passed
 * as associated data, so changing any header byte makes decryption fail. Create derives keys for
 * an empty vault, Encrypt seals a session, Decrypt checks the header before deriving keys, and
 * ValidateForSnapshot reopens a written file with a session's existing key.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Konscious.Security.Cryptography;
using SecretsManager.Core;

namespace SecretsManager.Infrastructure;

public sealed class VaultCryptography
{
    /// <summary>
    /// Written into every header; ParseHeader rejects any other value with
    /// UnsupportedVaultVersionException.
    /// </summary>
    public const int FormatVersion = 2;
    public const int KdfAlgorithmArgon2Id = 1;
    public const int EncryptionAlgorithmAes256Gcm = 1;
    /// <summary>
    /// Argon2id cost settings in KiB and passes. The default is 64 MiB of memory with 3 passes, and
    /// the accepted memory range is 8 MiB to 256 MiB.
    /// </summary>
    public const int DefaultMemoryKiB = 65536;
    public const int DefaultIterations = 3;
    public const int MinimumMemoryKiB = 8192;
    public const int MaximumMemoryKiB = 262144;
    public const int MinimumIterations = 1;
    public const int MaximumIterations = 10;
    public const int MinimumParallelism = 1;
    public const int MaximumParallelism = 8;
    public const int SaltLength = 16;
    public const int NonceLength = 12;
    public const int TagLength = 16;
    /// <summary>
    /// Caps the payload at 64 MiB. A 1000-byte payload gives a file of 84 + 1000 + 16 = 1100 bytes,
    /// and the largest file allowed is MaximumFileLength.
    /// </summary>
    public const int MaximumCiphertextLength = 64 * 1024 * 1024;
    public const int FixedHeaderLength = 84;
    public const int MaximumFileLength = FixedHeaderLength + MaximumCiphertextLength + TagLength;

    /// <summary>
    /// The first eight bytes of every file. ParseHeader compares them before reading any other
    /// field.
    /// </summary>
    private static readonly byte[] Magic = "SMVLTBIN"u8.ToArray();
    /// <summary>
    /// HKDF info labels. Each label yields an independent key from the same master key, so the
    /// three keys differ even though they come from one password.
    /// </summary>
    private static readonly byte[] EncryptionKeyInfo = "SM-Vault-Encryption-v1"u8.ToArray();
    private static readonly byte[] FingerprintKeyInfo = "SM-Compromised-Password-v1"u8.ToArray();
    private static readonly byte[] PasswordReuseKeyInfo = "SM-Password-Reuse-v1"u8.ToArray();
    /// <summary>
    /// Unknown JSON properties are disallowed, and nesting is limited to 32 levels. Payloads that
    /// break these rules raise JsonException, which DeserializeAndValidate turns into
    /// VaultFormatException.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.General)
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        MaxDepth = 32,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Byte offsets of the header fields. Each int field is 4 bytes little-endian, from offset 8 to
    /// 55. The 16-byte salt sits at 56 and the 12-byte nonce at 72, which ends the header at 84.
    /// </summary>
    internal const int VersionOffset = 8;
    internal const int HeaderLengthOffset = 12;
    internal const int KdfAlgorithmOffset = 16;
    internal const int EncryptionAlgorithmOffset = 20;
    internal const int FlagsOffset = 24;
    internal const int MemoryOffset = 28;
    internal const int IterationsOffset = 32;
    internal const int ParallelismOffset = 36;
    internal const int SaltLengthOffset = 40;
    internal const int NonceLengthOffset = 44;
    internal const int TagLengthOffset = 48;
    internal const int CiphertextLengthOffset = 52;
    internal const int SaltOffset = 56;
    internal const int NonceOffset = 72;

    /// <summary>
    /// Uses the processor count but clamps it to 1..4, below MaximumParallelism. For example, 8
    /// cores give 4 and 1 core gives 1.
    /// </summary>
    public static int DefaultParallelism => Math.Clamp(Environment.ProcessorCount, MinimumParallelism, 4);

    /// <summary>
    /// Each new vault gets a fresh random 16-byte salt and the default cost settings.
    /// </summary>
    public VaultSession Create(string masterPassword)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltLength);
        return Create(masterPassword, new VaultKdfParameters(salt, DefaultMemoryKiB, DefaultIterations, DefaultParallelism));
    }

    internal VaultSession Create(string masterPassword, VaultKdfParameters requestedParameters)
    {
        // The password is checked first, so a short password fails before the costly Argon2id run
        // starts.
        ValidateMasterPassword(masterPassword);
        // Caller-supplied settings out of range raise ArgumentException, not a format error.
        ValidateKdf(requestedParameters, argumentException: true);
        var (encryptionKey, fingerprintKey, passwordReuseKey) = DeriveSubkeys(masterPassword, requestedParameters);
        return new VaultSession(new VaultData(), encryptionKey, fingerprintKey, passwordReuseKey, requestedParameters);
    }

    public byte[] Encrypt(VaultSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The timestamp is set before validation, so it is inside the sealed payload. The session
        // keeps the new time even if validation then fails.
        session.Data.ModifiedUtc = DateTimeOffset.UtcNow;
        try { VaultDataValidator.Validate(session.Data); }
        catch (VaultDataValidationException) { throw new VaultFormatException("The vault data is invalid and was not saved."); }
        // The serialized bytes are cleared after sealing, whether or not sealing succeeds.
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(session.Data, JsonOptions);
        try { return EncryptPlaintext(session, plaintext); }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    public VaultSession Decrypt(ReadOnlySpan<byte> fileBytes, string masterPassword)
    {
        // The header is fully checked before any key derivation. A malformed file therefore fails
        // fast, without paying the Argon2id cost.
        var header = ParseHeader(fileBytes);
        var kdf = new VaultKdfParameters(header.Salt, header.MemoryKiB, header.Iterations, header.Parallelism);
        var (encryptionKey, fingerprintKey, passwordReuseKey) = DeriveSubkeys(masterPassword, kdf);
        var plaintext = new byte[header.CiphertextLength];
        try
        {
            // A wrong password and a tampered file both fail the GCM tag check here. Both surface
            // as VaultAuthenticationException.
            DecryptPayload(fileBytes, header, encryptionKey, plaintext);
            var data = DeserializeAndValidate(plaintext);
            return new VaultSession(data, encryptionKey, fingerprintKey, passwordReuseKey, kdf);
        }
        catch
        {
            // On any failure the derived keys and the salt copy are wiped. On success they are
            // handed over to the returned session instead.
            CryptographicOperations.ZeroMemory(encryptionKey); CryptographicOperations.ZeroMemory(fingerprintKey); CryptographicOperations.ZeroMemory(passwordReuseKey); CryptographicOperations.ZeroMemory(header.Salt);
            throw;
        }
        finally
        {
            // The plaintext JSON is cleared on both paths. On success the deserialized VaultData
            // already holds its own values.
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Checks that a written file was produced under this session's cost settings and salt and
    /// opens with its current key. It is used to confirm a saved file before relying on it.
    /// </summary>
    internal void ValidateForSnapshot(ReadOnlySpan<byte> fileBytes, VaultSession session)
    {
        var header = ParseHeader(fileBytes);
        try
        {
        // A file whose settings or salt differ would need a different key. It is rejected as an
        // authentication failure before any decryption is tried.
        if (header.MemoryKiB != session.Kdf.MemoryKiB
            || header.Iterations != session.Kdf.Iterations
            || header.Parallelism != session.Kdf.Parallelism
            || !CryptographicOperations.FixedTimeEquals(header.Salt, session.Kdf.Salt))
        {
            throw new VaultAuthenticationException();
        }
        var plaintext = new byte[header.CiphertextLength];
        try
        {
            DecryptPayload(fileBytes, header, session.EncryptionKey, plaintext);
            // The result is discarded; only whether parsing and validation succeed matters.
            DeserializeAndValidate(plaintext);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
        }
        finally { CryptographicOperations.ZeroMemory(header.Salt); }
    }

    internal byte[] EncryptRawPayloadForTesting(VaultSession session, ReadOnlySpan<byte> plaintext)
        => EncryptPlaintext(session, plaintext);

    private static byte[] EncryptPlaintext(VaultSession session, ReadOnlySpan<byte> plaintext)
    {
        // The 2..MaximumCiphertextLength bounds match those in ParseHeader, so any file written
        // here can be read back.
        if (plaintext.Length is < 2 or > MaximumCiphertextLength) throw new VaultFormatException("The vault payload exceeds the supported size.");
        // A fresh random nonce is drawn on every call, so repeated saves with the same key never
        // reuse one.
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagLength];
        // The header is built before encryption because it is the associated data. Its ciphertext
        // length field must equal the plaintext length, since GCM output is the same size as its
        // input.
        var header = BuildHeader(session.Kdf, nonce, ciphertext.Length);
        try
        {
            using var aes = new AesGcm(session.EncryptionKey, TagLength);
            aes.Encrypt(nonce, plaintext, ciphertext, tag, header);
            // Layout is header, then ciphertext, then tag. This matches the slices DecryptPayload
            // reads.
            var output = GC.AllocateUninitializedArray<byte>(header.Length + ciphertext.Length + tag.Length);
            header.CopyTo(output, 0);
            ciphertext.CopyTo(output, header.Length);
            tag.CopyTo(output, header.Length + ciphertext.Length);
            return output;
        }
        finally { CryptographicOperations.ZeroMemory(nonce); }
    }

    private static ParsedHeader ParseHeader(ReadOnlySpan<byte> fileBytes)
    {
        // 100 bytes is the header plus the tag. This ensures every fixed-offset read below stays
        // in bounds; the exact length is checked later.
        if (fileBytes.Length < 100) throw new VaultFormatException("The vault is truncated or malformed.");
        if (fileBytes.Length > MaximumFileLength) throw new VaultFormatException("The vault exceeds the maximum supported size.");
        if (!fileBytes[..Magic.Length].SequenceEqual(Magic)) throw new VaultFormatException("This is not a supported Secrets Manager vault.");
        var version = ReadInt(fileBytes, VersionOffset);
        if (version != FormatVersion) throw new UnsupportedVaultVersionException(version);
        if (ReadInt(fileBytes, HeaderLengthOffset) != FixedHeaderLength) throw new VaultFormatException("The vault header length is invalid.");
        var kdfAlgorithm = ReadInt(fileBytes, KdfAlgorithmOffset);
        if (kdfAlgorithm != KdfAlgorithmArgon2Id) throw new UnsupportedVaultAlgorithmException("KDF", kdfAlgorithm);
        var encryptionAlgorithm = ReadInt(fileBytes, EncryptionAlgorithmOffset);
        if (encryptionAlgorithm != EncryptionAlgorithmAes256Gcm) throw new UnsupportedVaultAlgorithmException("encryption", encryptionAlgorithm);
        if (ReadInt(fileBytes, FlagsOffset) != 0) throw new VaultFormatException("The vault uses unsupported format flags.");
        var memory = ReadInt(fileBytes, MemoryOffset);
        var iterations = ReadInt(fileBytes, IterationsOffset);
        var parallelism = ReadInt(fileBytes, ParallelismOffset);
        // Only the length of this new salt array is checked. The call reuses the range checks on
        // memory, iterations and parallelism, and reports failures as format errors.
        ValidateKdf(new VaultKdfParameters(new byte[SaltLength], memory, iterations, parallelism), argumentException: false);
        if (ReadInt(fileBytes, SaltLengthOffset) != SaltLength || ReadInt(fileBytes, NonceLengthOffset) != NonceLength || ReadInt(fileBytes, TagLengthOffset) != TagLength)
            throw new VaultFormatException("The vault cryptographic field lengths are invalid.");
        var ciphertextLength = ReadInt(fileBytes, CiphertextLengthOffset);
        if (ciphertextLength is < 2 or > MaximumCiphertextLength) throw new VaultFormatException("The vault payload length is invalid.");
        // The file must be exactly header + ciphertext + tag. For a 1000-byte ciphertext that is
        // 1100 bytes, so both truncated files and files with trailing data are rejected.
        long expectedLength = FixedHeaderLength + ciphertextLength + TagLength;
        if (fileBytes.Length != expectedLength) throw new VaultFormatException("The vault length is invalid, truncated, or contains trailing data.");
        // The salt is copied out, so the parsed header does not refer to the caller's buffer.
        return new ParsedHeader(memory, iterations, parallelism, fileBytes.Slice(SaltOffset, SaltLength).ToArray(), ciphertextLength);
    }

    private static int ReadInt(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset, 4));

    private static void DecryptPayload(ReadOnlySpan<byte> fileBytes, ParsedHeader header, ReadOnlySpan<byte> encryptionKey, Span<byte> plaintext)
    {
        try
        {
            using var aes = new AesGcm(encryptionKey, TagLength);
            // Nonce, ciphertext and tag are sliced at the offsets fixed in the header. The whole
            // 84-byte header is passed as associated data, as in EncryptPlaintext.
            aes.Decrypt(fileBytes.Slice(NonceOffset, NonceLength), fileBytes.Slice(FixedHeaderLength, header.CiphertextLength), fileBytes.Slice(FixedHeaderLength + header.CiphertextLength, TagLength), plaintext, fileBytes.Slice(0, FixedHeaderLength));
        }
        catch (AuthenticationTagMismatchException) { throw new VaultAuthenticationException(); }
    }

    private static VaultData DeserializeAndValidate(ReadOnlySpan<byte> plaintext)
    {
        try
        {
            var data = JsonSerializer.Deserialize<VaultData>(plaintext, JsonOptions);
            // A JSON literal null deserializes to null rather than throwing, so it is rejected
            // here.
            if (data is null) throw new VaultFormatException("The authenticated vault payload is empty.");
            // Validation runs after authentication, so the data model rules apply only to content
            // that passed the tag check.
            VaultDataValidator.Validate(data);
            return data;
        }
        catch (JsonException) { throw new VaultFormatException("The authenticated vault payload is malformed."); }
        catch (VaultDataValidationException) { throw new VaultFormatException("The authenticated vault data model is invalid."); }
    }

    private static (byte[] EncryptionKey, byte[] FingerprintKey, byte[] PasswordReuseKey) DeriveSubkeys(string password, VaultKdfParameters parameters)
    {
        // The password's UTF-8 encoding is the Argon2id input, and this byte copy is wiped in the
        // finally block.
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        var masterKey = new byte[32];
        try
        {
            using var argon2 = new Argon2id(passwordBytes) { Salt = parameters.Salt, MemorySize = parameters.MemoryKiB, Iterations = parameters.Iterations, DegreeOfParallelism = parameters.Parallelism };
            // The Argon2id output is copied into masterKey and cleared, so only masterKey holds
            // the secret until the finally block wipes it.
            var output = argon2.GetBytes(32);
            output.CopyTo(masterKey, 0); CryptographicOperations.ZeroMemory(output);
            var encryptionKey = new byte[32]; var fingerprintKey = new byte[32]; var passwordReuseKey = new byte[32];
            try
            {
                // HKDF-SHA256 runs with an empty salt, since Argon2id has already applied the
                // vault salt. Only the info label differs between the three keys.
                HKDF.DeriveKey(HashAlgorithmName.SHA256, masterKey, encryptionKey, ReadOnlySpan<byte>.Empty, EncryptionKeyInfo);
                HKDF.DeriveKey(HashAlgorithmName.SHA256, masterKey, fingerprintKey, ReadOnlySpan<byte>.Empty, FingerprintKeyInfo);
                HKDF.DeriveKey(HashAlgorithmName.SHA256, masterKey, passwordReuseKey, ReadOnlySpan<byte>.Empty, PasswordReuseKeyInfo);
                return (encryptionKey, fingerprintKey, passwordReuseKey);
            }
            catch { CryptographicOperations.ZeroMemory(encryptionKey); CryptographicOperations.ZeroMemory(fingerprintKey); CryptographicOperations.ZeroMemory(passwordReuseKey); throw; }
        }
        finally { CryptographicOperations.ZeroMemory(passwordBytes); CryptographicOperations.ZeroMemory(masterKey); }
    }

    private static byte[] BuildHeader(VaultKdfParameters kdf, ReadOnlySpan<byte> nonce, int ciphertextLength)
    {
        // Passing true reports bad session settings as ArgumentException, since they come from
        // code rather than from a file.
        ValidateKdf(kdf, true);
        if (nonce.Length != NonceLength || ciphertextLength is < 2 or > MaximumCiphertextLength) throw new ArgumentException("Invalid encryption inputs.");
        var header = new byte[FixedHeaderLength];
        Magic.CopyTo(header, 0);
        WriteInt(header, VersionOffset, FormatVersion);
        WriteInt(header, HeaderLengthOffset, FixedHeaderLength);
        WriteInt(header, KdfAlgorithmOffset, KdfAlgorithmArgon2Id);
        WriteInt(header, EncryptionAlgorithmOffset, EncryptionAlgorithmAes256Gcm);
        WriteInt(header, FlagsOffset, 0);
        WriteInt(header, MemoryOffset, kdf.MemoryKiB);
        WriteInt(header, IterationsOffset, kdf.Iterations);
        WriteInt(header, ParallelismOffset, kdf.Parallelism);
        WriteInt(header, SaltLengthOffset, SaltLength);
        WriteInt(header, NonceLengthOffset, NonceLength);
        WriteInt(header, TagLengthOffset, TagLength);
        WriteInt(header, CiphertextLengthOffset, ciphertextLength);
        // The salt and nonce fill bytes 56 to 83, completing the 84-byte header.
        kdf.Salt.CopyTo(header, SaltOffset);
        nonce.CopyTo(header.AsSpan(NonceOffset, NonceLength));
        return header;
    }

    private static void WriteInt(Span<byte> bytes, int offset, int value) => BinaryPrimitives.WriteInt32LittleEndian(bytes.Slice(offset, 4), value);

    /// <summary>
    /// Rejects null, blank, or fewer than 12 UTF-16 characters; whitespace counts only when other
    /// characters are present.
    /// </summary>
    private static void ValidateMasterPassword(string password) { if (string.IsNullOrWhiteSpace(password) || password.Length < 12) throw new ArgumentException("Use a master password of at least 12 characters.", nameof(password)); }
    /// <summary>
    /// The flag picks the exception type: ArgumentException for caller input, VaultFormatException
    /// for values read from a file.
    /// </summary>
    private static void ValidateKdf(VaultKdfParameters parameters, bool argumentException)
    {
        if (parameters.Salt.Length != SaltLength || parameters.MemoryKiB is < MinimumMemoryKiB or > MaximumMemoryKiB
            || parameters.Iterations is < MinimumIterations or > MaximumIterations || parameters.Parallelism is < MinimumParallelism or > MaximumParallelism) throw argumentException ? new ArgumentException("Invalid Argon2id parameters.", nameof(parameters)) : new VaultFormatException("The vault KDF parameters are outside supported safety limits.");
    }

    /// <summary>
    /// Keeps only the header fields that later steps need. The algorithm, flags and length fields
    /// are fixed values already checked.
    /// </summary>
    private sealed record ParsedHeader(int MemoryKiB, int Iterations, int Parallelism, byte[] Salt, int CiphertextLength);
}

/// <summary>
/// Base type for all vault errors, so callers can catch every failure of this class with one
/// handler.
/// </summary>
public class VaultException : Exception
{
    public VaultException(string message, Exception? inner = null) : base(message, inner) { }
}

public sealed class VaultAuthenticationException : VaultException
{
    /// <summary>
    /// One message covers both causes, because a failed GCM tag cannot tell a wrong password from
    /// modified bytes.
    /// </summary>
    public VaultAuthenticationException() : base("The password is incorrect or the vault has been modified.") { }
}

public sealed class VaultFormatException : VaultException
{
    public VaultFormatException(string message) : base(message) { }
}

public sealed class UnsupportedVaultVersionException : VaultException
{
    public UnsupportedVaultVersionException(int version) : base($"Vault format version {version} is not supported.") { }
}

public sealed class UnsupportedVaultAlgorithmException : VaultException
{
    public UnsupportedVaultAlgorithmException(string kind, int identifier) : base($"Vault {kind} algorithm {identifier} is not supported.") { }
}
