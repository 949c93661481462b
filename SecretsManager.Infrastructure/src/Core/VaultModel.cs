using System.Security.Cryptography;

namespace SecretsManager.Core;

/// <summary>
/// The Argon2id inputs stored in the vault header.
/// </summary>
public sealed record VaultKdfParameters(byte[] Salt, int MemoryKiB, int Iterations, int Parallelism);

/// <summary>
/// An unlocked vault: its data and the subkeys derived from the master password. Dispose wipes the
/// keys and the salt, so a locked window leaves no key material behind.
/// </summary>
public sealed class VaultSession(VaultData data, byte[] encryptionKey, byte[] fingerprintKey, byte[] passwordReuseKey, VaultKdfParameters kdf) : IDisposable
{
    public VaultData Data { get; } = data;
    public byte[] EncryptionKey { get; } = encryptionKey;
    public byte[] FingerprintKey { get; } = fingerprintKey;
    public byte[] PasswordReuseKey { get; } = passwordReuseKey;
    public VaultKdfParameters Kdf { get; } = kdf;

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(EncryptionKey);
        CryptographicOperations.ZeroMemory(FingerprintKey);
        CryptographicOperations.ZeroMemory(PasswordReuseKey);
        CryptographicOperations.ZeroMemory(Kdf.Salt);
    }
}

/// <summary>
/// Everything stored inside the encrypted payload.
/// </summary>
public sealed class VaultData
{
    public List<SecretRecord> Records { get; set; } = [];
    public List<VaultCategory> Categories { get; set; } = [];
    public VaultSettings Settings { get; set; } = new();
    public List<CompromisedPasswordEntry> CompromisedPasswords { get; set; } = [];
    public DateTimeOffset ModifiedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class SecretRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = "";
    public string Username { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string WebsiteUrl { get; set; } = "";
    public Guid? CategoryId { get; set; }
    public bool IsFavorite { get; set; }
    public DateTimeOffset ModifiedUtc { get; set; } = DateTimeOffset.UtcNow;
    public List<CustomField> CustomFields { get; set; } = [];
    /// <summary>
    /// The shared secret of an authenticator app; empty when none is configured.
    /// </summary>
    public string TotpSeed { get; set; } = "";
    /// <summary>
    /// When the user wants to look at this record again, such as a password rotation date.
    /// </summary>
    public DateTimeOffset? ReviewDateUtc { get; set; }
}

public sealed class CustomField
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    public bool IsSensitive { get; set; }
}

public sealed class VaultCategory
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public Guid? ParentId { get; set; }
}

/// <summary>
/// A password marked compromised, kept only as a vault-keyed fingerprint.
/// </summary>
public sealed class CompromisedPasswordEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string FingerprintBase64 { get; set; } = "";
    public DateTimeOffset AddedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string Description { get; set; } = "";
}

/// <summary>
/// Defaults sit inside the ranges SettingsDialog allows.
/// </summary>
public sealed class VaultSettings
{
    public int AutoLockMinutes { get; set; } = 5;
    public int ClipboardClearSeconds { get; set; } = 30;
    public int DefaultPasswordLength { get; set; } = 20;
    public int RecoverySnapshotCount { get; set; } = 5;
    public bool GeneratorUppercase { get; set; } = true;
    public bool GeneratorLowercase { get; set; } = true;
    public bool GeneratorNumbers { get; set; } = true;
    public bool GeneratorSymbols { get; set; } = true;
    public bool ExcludeAmbiguous { get; set; }
}
