using SecretsManager.Core;

namespace SecretsManager.Infrastructure;

/// <summary>
/// Reads and writes vault files. Every write goes to a temporary file beside the target and is then
/// swapped in, so a failed write leaves the prior file whole. Failures surface as VaultException,
/// IOException or UnauthorizedAccessException, which the forms catch.
/// </summary>
public sealed class VaultFileStore(VaultCryptography crypto)
{
    public static string DefaultVaultPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SecretsManager", "vault.smvault");

    /// <summary>
    /// Argon2id takes about a second, so decryption runs off the UI thread.
    /// </summary>
    public async Task<VaultSession> LoadAsync(string path, string password)
    {
        var bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
        return await Task.Run(() => crypto.Decrypt(bytes, password)).ConfigureAwait(false);
    }

    public async Task SaveAsync(string path, VaultSession session, bool keepSnapshot = true)
    {
        var bytes = crypto.Encrypt(session);
        if (keepSnapshot) await KeepSnapshotAsync(path, session).ConfigureAwait(false);
        await WriteAtomicAsync(path, bytes).ConfigureAwait(false);
    }

    public Task CreateBackupAsync(string path, VaultSession session) => WriteAtomicAsync(path, crypto.Encrypt(session));

    /// <summary>
    /// The backup is authenticated with its own password before anything on disk changes; then the
    /// current vault is kept as a snapshot and replaced by the backup's bytes.
    /// </summary>
    public async Task RestoreAsync(string backupPath, string activePath, string password, VaultSession session)
    {
        var bytes = await File.ReadAllBytesAsync(backupPath).ConfigureAwait(false);
        (await Task.Run(() => crypto.Decrypt(bytes, password)).ConfigureAwait(false)).Dispose();
        await KeepSnapshotAsync(activePath, session).ConfigureAwait(false);
        await WriteAtomicAsync(activePath, bytes).ConfigureAwait(false);
    }

    /// <summary>
    /// The vault now on disk must open with this session's key before it is kept, so a file the
    /// session does not own is never overwritten. Snapshots are already-encrypted copies in a
    /// folder beside the vault; the oldest beyond RecoverySnapshotCount are deleted.
    /// </summary>
    private async Task KeepSnapshotAsync(string path, VaultSession session)
    {
        if (!File.Exists(path)) return;
        var prior = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
        crypto.ValidateForSnapshot(prior, session);
        var folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "snapshots");
        var prefix = Path.GetFileNameWithoutExtension(path) + "-";
        var count = session.Data.Settings.RecoverySnapshotCount;
        if (count > 0)
        {
            Directory.CreateDirectory(folder);
            await WriteAtomicAsync(Path.Combine(folder, $"{prefix}{DateTime.UtcNow:yyyyMMdd-HHmmss-fffffff}.smvault"), prior).ConfigureAwait(false);
        }
        if (!Directory.Exists(folder)) return;
        // The timestamp in the name sorts oldest first.
        foreach (var old in Directory.GetFiles(folder, prefix + "*.smvault").OrderByDescending(f => f, StringComparer.Ordinal).Skip(count)) File.Delete(old);
    }

    private static async Task WriteAtomicAsync(string path, byte[] bytes)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temp = full + ".tmp";
        await File.WriteAllBytesAsync(temp, bytes).ConfigureAwait(false);
        if (File.Exists(full)) File.Replace(temp, full, null);
        else File.Move(temp, full);
    }
}
