using System.Security.Cryptography;
using System.Text;

namespace SecretsManager.Core;

/// <summary>
/// Compromised passwords are kept only as keyed fingerprints, so the vault never holds the plain
/// text and the same password gives a different fingerprint in another vault.
/// </summary>
public static class CompromisedPasswordService
{
    public static string Fingerprint(string password, ReadOnlySpan<byte> key)
    {
        var bytes = Encoding.UTF8.GetBytes(password);
        var keyBytes = key.ToArray();
        try
        {
            using var hmac = new HMACSHA256(keyBytes);
            return Convert.ToBase64String(hmac.ComputeHash(bytes));
        }
        finally { CryptographicOperations.ZeroMemory(bytes); CryptographicOperations.ZeroMemory(keyBytes); }
    }

    public static bool ContainsFingerprint(string fingerprintBase64, IEnumerable<CompromisedPasswordEntry> entries)
        => entries.Any(e => string.Equals(e.FingerprintBase64, fingerprintBase64, StringComparison.Ordinal));
}
