/*
 * Tests drive the file store end to end. They create sessions and save them to one vault path
 * inside a per-test folder, then load, tamper with or replace the file. Each test checks what the
 * store accepts and that refused calls leave the bytes on disk unchanged. The validator is also
 * checked directly on in-memory data.
 */
using SecretsManager.Core;
using SecretsManager.Infrastructure;
using Xunit;

namespace SecretsManager.Tests;

public sealed class VaultFileTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of this class for each test, so each test gets its own folder,
    /// which Dispose deletes again.
    /// </summary>
    private readonly TestVaults _vaults = new();
    public void Dispose() => _vaults.Dispose();

    [Fact]
    public async Task CreatedVaultSavesAndLoadsBackEveryField()
    {
        using var session = _vaults.Create();
        var category = new VaultCategory { Name = "Work" };
        session.Data.Categories.Add(category);
        session.Data.Records.Add(new SecretRecord
        {
            Title = "Mail", Username = "ada", Password = "s3cret-password", CategoryId = category.Id, TotpSeed = "JBFHX9CSUMMI2IFV",
            ReviewDateUtc = new DateTimeOffset(2027, 1, 2, 0, 0, 0, TimeSpan.Zero), CustomFields = { new CustomField { Label = "PIN", Value = "1234", IsSensitive = true } }
        });
        await _vaults.Store.SaveAsync(_vaults.VaultPath, session, false);

        // Loading with the same password must return every field written above; a single record
        // and category are expected because nothing else was added.
        using var loaded = await _vaults.Store.LoadAsync(_vaults.VaultPath, TestVaults.Password);
        var record = Assert.Single(loaded.Data.Records);
        Assert.Equal(("Mail", "ada", "s3cret-password", category.Id, "JBFHX9CSUMMI2IFV"), (record.Title, record.Username, record.Password, record.CategoryId, record.TotpSeed));
        Assert.Equal(new DateTimeOffset(2027, 1, 2, 0, 0, 0, TimeSpan.Zero), record.ReviewDateUtc);
        Assert.Equal(("PIN", "1234", true), (record.CustomFields[0].Label, record.CustomFields[0].Value, record.CustomFields[0].IsSensitive));
        Assert.Equal("Work", Assert.Single(loaded.Data.Categories).Name);
        // The fingerprint key must come back unchanged, because fingerprints made with one key do
        // not match those made with another.
        Assert.Equal(session.FingerprintKey, loaded.FingerprintKey);
    }

    [Fact]
    public async Task WrongPasswordAndAlteredByteAreRefused()
    {
        using (var session = _vaults.Create()) await _vaults.Store.SaveAsync(_vaults.VaultPath, session, false);
        await Assert.ThrowsAsync<VaultAuthenticationException>(() => _vaults.Store.LoadAsync(_vaults.VaultPath, "not the right password"));

        var bytes = File.ReadAllBytes(_vaults.VaultPath);
        // Flips the lowest bit of one byte just past the fixed header; the store must report this
        // with the same exception as a wrong password.
        bytes[VaultCryptography.FixedHeaderLength + 1] ^= 1;
        File.WriteAllBytes(_vaults.VaultPath, bytes);
        await Assert.ThrowsAsync<VaultAuthenticationException>(() => _vaults.Store.LoadAsync(_vaults.VaultPath, TestVaults.Password));
    }

    [Fact]
    public async Task SavesKeepNoMoreSnapshotsThanTheSetting()
    {
        using var session = _vaults.Create();
        session.Data.Settings.RecoverySnapshotCount = 2;
        await _vaults.Store.SaveAsync(_vaults.VaultPath, session, false);
        // After the first save, four more saves each follow an existing file. With
        // RecoverySnapshotCount set to 2, only two snapshots may remain in the snapshots folder.
        for (var i = 0; i < 4; i++) await _vaults.Store.SaveAsync(_vaults.VaultPath, session);

        var snapshots = Directory.GetFiles(Path.Combine(_vaults.Folder, "snapshots"));
        Assert.Equal(2, snapshots.Length);
        // Each snapshot is a whole encrypted vault that opens with the same password.
        using var old = await _vaults.Store.LoadAsync(snapshots[0], TestVaults.Password);
    }

    [Fact]
    public async Task SaveRefusesToReplaceAVaultThisSessionDoesNotOwn()
    {
        using (var other = _vaults.Create("another master password")) await _vaults.Store.SaveAsync(_vaults.VaultPath, other, false);
        var before = File.ReadAllBytes(_vaults.VaultPath);
        // This session has a different password from the one that wrote the file on disk.
        using var session = _vaults.Create();

        await Assert.ThrowsAsync<VaultAuthenticationException>(() => _vaults.Store.SaveAsync(_vaults.VaultPath, session));
        // The refused save must not have touched the existing file.
        Assert.Equal(before, File.ReadAllBytes(_vaults.VaultPath));
    }

    [Fact]
    public async Task RestoreNeedsTheBackupPasswordAndThenReplacesTheVault()
    {
        var backupPath = Path.Combine(_vaults.Folder, "old.smbackup");
        using (var old = _vaults.Create("the backup's password"))
        {
            old.Data.Records.Add(new SecretRecord { Title = "From backup" });
            await _vaults.Store.CreateBackupAsync(backupPath, old);
        }
        using var session = _vaults.Create();
        await _vaults.Store.SaveAsync(_vaults.VaultPath, session, false);
        var active = File.ReadAllBytes(_vaults.VaultPath);

        // Passing the active vault's password instead of the backup's fails, and the active file
        // must stay byte for byte the same.
        await Assert.ThrowsAsync<VaultAuthenticationException>(() => _vaults.Store.RestoreAsync(backupPath, _vaults.VaultPath, TestVaults.Password, session));
        Assert.Equal(active, File.ReadAllBytes(_vaults.VaultPath));

        await _vaults.Store.RestoreAsync(backupPath, _vaults.VaultPath, "the backup's password", session);
        // After a restore the vault opens with the backup's password, not with the password of the
        // session passed in.
        using var restored = await _vaults.Store.LoadAsync(_vaults.VaultPath, "the backup's password");
        Assert.Equal("From backup", Assert.Single(restored.Data.Records).Title);
        // The vault that was replaced is kept as a recovery snapshot.
        Assert.Equal(active, File.ReadAllBytes(Assert.Single(Directory.GetFiles(Path.Combine(_vaults.Folder, "snapshots")))));
    }

    [Fact]
    public void ValidatorRefusesACategoryCycleAndDuplicateRecordIds()
    {
        var a = new VaultCategory { Name = "A" };
        var b = new VaultCategory { Name = "B", ParentId = a.Id };
        a.ParentId = b.Id;
        // A and B each name the other as parent, a two-node cycle.
        Assert.Throws<VaultDataValidationException>(() => VaultDataValidator.Validate(new VaultData { Categories = [a, b] }));

        var record = new SecretRecord { Title = "Twice" };
        Assert.Throws<VaultDataValidationException>(() => VaultDataValidator.Validate(new VaultData { Records = [record, new SecretRecord { Id = record.Id }] }));
    }
}
