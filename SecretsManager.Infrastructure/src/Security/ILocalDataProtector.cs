using System;
using System.Security.Cryptography;
using Konscious.Security.Cryptography;

namespace SecretsManager.Infrastructure.Security;

/// <summary>
/// Symmetric protection of local bytes; Unprotect reverses Protect.
/// </summary>
public interface ILocalDataProtector
{
    byte[] Protect(ReadOnlySpan<byte> plaintext);
    byte[] Unprotect(ReadOnlySpan<byte> ciphertext);
}

/// <summary>
/// AES-GCM under a key derived with Argon2id from the local user and machine names, so the files
/// it protects do not open for another account or on another computer. The output is the nonce,
/// the ciphertext, then the tag; altered or truncated bytes give InvalidDataException.
/// </summary>
public sealed class LocalDataProtector : ILocalDataProtector
{
    private const int NonceLength = 12, TagLength = 16;
    private static readonly byte[] Salt = "SM-Local-Data-Protection-v1"u8.ToArray();
    private readonly Lazy<byte[]> _key = new(() =>
    {
        using var argon2 = new Argon2id(System.Text.Encoding.UTF8.GetBytes(Environment.UserDomainName + "\\" + Environment.UserName + "@" + Environment.MachineName))
        { Salt = Salt, MemorySize = 8192, Iterations = 2, DegreeOfParallelism = 1 };
        return argon2.GetBytes(32);
    });

    public byte[] Protect(ReadOnlySpan<byte> plaintext)
    {
        var output = new byte[NonceLength + plaintext.Length + TagLength];
        RandomNumberGenerator.Fill(output.AsSpan(0, NonceLength));
        using var aes = new AesGcm(_key.Value, TagLength);
        aes.Encrypt(output.AsSpan(0, NonceLength), plaintext, output.AsSpan(NonceLength, plaintext.Length), output.AsSpan(NonceLength + plaintext.Length));
        return output;
    }

    public byte[] Unprotect(ReadOnlySpan<byte> ciphertext)
    {
        if (ciphertext.Length < NonceLength + TagLength) throw new InvalidDataException("The protected data is truncated.");
        var plaintext = new byte[ciphertext.Length - NonceLength - TagLength];
        try
        {
            using var aes = new AesGcm(_key.Value, TagLength);
            aes.Decrypt(ciphertext[..NonceLength], ciphertext.Slice(NonceLength, plaintext.Length), ciphertext[^TagLength..], plaintext);
            return plaintext;
        }
        catch (AuthenticationTagMismatchException) { throw new InvalidDataException("The protected data was altered or belongs to another user."); }
    }
}
