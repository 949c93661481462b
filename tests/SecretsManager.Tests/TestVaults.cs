/*
 * Each instance gets its own temporary folder and a file store built on the same cryptography
 * object as the sessions it creates. Dispose deletes that folder and everything in it.
 */
using SecretsManager.Core;
using SecretsManager.Infrastructure;

namespace SecretsManager.Tests;

/// <summary>
/// Vaults with the minimum Argon2id cost, each in a temporary folder of its own.
/// </summary>
internal sealed class TestVaults : IDisposable
{
    public const string Password = "correct horse battery";
    public VaultCryptography Crypto { get; } = new();
    public VaultFileStore Store { get; }
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "sm-tests-" + Guid.NewGuid().ToString("N"));
    public string VaultPath => Path.Combine(Folder, "vault.smvault");

    /// <summary>
    /// Store needs the Crypto instance, so it is assigned here rather than in an initializer. The
    /// folder is created before any save writes into it.
    /// </summary>
    public TestVaults() { Store = new VaultFileStore(Crypto); Directory.CreateDirectory(Folder); }

    public VaultSession Create(string password = Password) => Crypto.Create(password, new VaultKdfParameters(
        System.Security.Cryptography.RandomNumberGenerator.GetBytes(VaultCryptography.SaltLength),
        VaultCryptography.MinimumMemoryKiB, VaultCryptography.MinimumIterations, VaultCryptography.MinimumParallelism));

    public void Dispose() => Directory.Delete(Folder, true);
}
