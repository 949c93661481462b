using System;
using System.Security.Cryptography;
using Argon2Argon2id = Konscious.Security.Cryptography.Argon2id;

namespace SecretsManager.Infrastructure.Security;

/// <summary>
/// Symmetric protection of local bytes; Unprotect reverses Protect.
/// </summary>
public interface ILocalDataProtector
{
    byte[] Protect(ReadOnlySpan<byte> plaintext);
    byte[] Unprotect(ReadOnlySpan<byte> ciphertext);
}
