// net48 has no AesGcm and no HKDF, and the Windows-only AesGcm of Microsoft.Bcl.Cryptography does not
// run under Mono. These declare the members VaultCrypto.cs calls, with the same signatures, and hand
// the work to BouncyCastle.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

internal sealed class AuthenticationTagMismatchException() : CryptographicException("The computed authentication tag did not match the input authentication tag.");

/// <summary>
/// Provides the AesGcm members the vault code calls, backed by BouncyCastle's GCM mode over AES.
/// The key is copied into the instance and kept until Dispose.
/// </summary>
internal sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSizeInBytes;

    public AesGcm(ReadOnlySpan<byte> key, int tagSizeInBytes)
    {
        // AES accepts only 128-, 192- and 256-bit keys. Tags shorter than 12 bytes or longer than
        // 16 are rejected.
        if (key.Length is not (16 or 24 or 32)) throw new CryptographicException("The key size is not supported.");
        if (tagSizeInBytes is < 12 or > 16) throw new ArgumentException("The tag size is not supported.", nameof(tagSizeInBytes));
        _key = key.ToArray(); _tagSizeInBytes = tagSizeInBytes;
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        // Output is copied into the caller's spans, so they must match the plaintext length and
        // the chosen tag size exactly.
        if (ciphertext.Length != plaintext.Length || tag.Length != _tagSizeInBytes) throw new ArgumentException("The output buffers do not match the input.");
        // BouncyCastle writes the ciphertext followed by the tag into one buffer.
        var output = Run(true, nonce, plaintext.ToArray(), associatedData);
        try { output.AsSpan(0, ciphertext.Length).CopyTo(ciphertext); output.AsSpan(ciphertext.Length).CopyTo(tag); }
        finally { CryptographicOperations.ZeroMemory(output); }
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        if (plaintext.Length != ciphertext.Length || tag.Length != _tagSizeInBytes) throw new ArgumentException("The output buffers do not match the input.");
        // BouncyCastle decrypts from one buffer holding the ciphertext followed by the tag, so the
        // two are joined here.
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input); tag.CopyTo(input.AsSpan(ciphertext.Length));
        byte[] output;
        try { output = Run(false, nonce, input, associatedData); }
        catch (InvalidCipherTextException) { throw new AuthenticationTagMismatchException(); }
        try { output.CopyTo(plaintext); }
        finally { CryptographicOperations.ZeroMemory(output); }
    }

    /// <summary>
    /// Runs a single GCM pass in either direction and returns a fresh buffer that the caller must
    /// wipe. The input array, always a private copy, is zeroed afterwards.
    /// </summary>
    private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input, ReadOnlySpan<byte> associatedData)
    {
        try
        {
            var cipher = new GcmBlockCipher(new AesEngine());
            // The tag size is given in bits; a 16-byte tag becomes 128.
            cipher.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSizeInBytes * 8, nonce.ToArray(), associatedData.ToArray()));
            // Encrypting 100 bytes with a 16-byte tag needs 116 bytes. Decrypting those 116 bytes
            // needs 100.
            var output = new byte[cipher.GetOutputSize(input.Length)];
            var written = cipher.ProcessBytes(input, 0, input.Length, output, 0);
            // On decryption DoFinal verifies the tag and throws when it does not match.
            cipher.DoFinal(output, written);
            return output;
        }
        finally { CryptographicOperations.ZeroMemory(input); }
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(_key);
}

/// <summary>
/// Offers HKDF key derivation for SHA-256 only, through BouncyCastle's HKDF generator, with the
/// extract and expand steps driven by salt and info.
/// </summary>
internal static class HKDF
{
    public static void DeriveKey(HashAlgorithmName hashAlgorithmName, ReadOnlySpan<byte> ikm, Span<byte> output, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> info)
    {
        if (hashAlgorithmName != HashAlgorithmName.SHA256) throw new CryptographicException("Only SHA-256 is supported.");
        var generator = new HkdfBytesGenerator(new Sha256Digest());
        // The key material and the result are private copies. They are zeroed in the finally block
        // once the derived bytes reach the output span.
        var key = ikm.ToArray(); var result = new byte[output.Length];
        try
        {
            generator.Init(new HkdfParameters(key, salt.ToArray(), info.ToArray()));
            generator.GenerateBytes(result, 0, result.Length);
            result.CopyTo(output);
        }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(result); }
    }
}
