/*
 * Checks the in-memory vault rules without touching files: search, category moves and deletion,
 * password generation, keyed fingerprints, the security review and the record limit. The two fixed
 * keys let the fingerprint tests show that a match depends on the key as well as the password.
 */
using SecretsManager.Core;
using Xunit;

namespace SecretsManager.Tests;

public sealed class VaultRulesTests
{
    /// <summary>
    /// Two 32-byte keys filled with different constant bytes, so the same password yields different
    /// fingerprints under each.
    /// </summary>
    private static readonly byte[] ReuseKey = Enumerable.Repeat((byte)1, 32).ToArray(), FingerprintKey = Enumerable.Repeat((byte)2, 32).ToArray();

    [Fact]
    public void SearchMatchesSafeMetadataOnlyAndACategoryTakesInItsSubcategories()
    {
        var work = new VaultCategory { Name = "Work" };
        var servers = new VaultCategory { Name = "Servers", ParentId = work.Id };
        var record = new SecretRecord { Title = "Build box", WebsiteUrl = "https://ci.example.org/login", Username = "deploy", Email = "ops@example.net", Password = "hunter2-password", CategoryId = servers.Id, CustomFields = { new CustomField { Label = "Recovery code", Value = "zebra-42" } } };
        var other = new SecretRecord { Title = "Bank" };
        var data = new VaultData { Categories = [work, servers], Records = [record, other] };

        // Each query matches a different field: title, website address, username, email, the
        // joined category path and a custom field label. The queries "build" and "recovery" also
        // show that matching ignores case.
        foreach (var query in new[] { "build", "ci.example.org", "deploy", "ops@", "Work / Servers", "recovery" })
            Assert.Equal(record, Assert.Single(VaultSearch.Find(data, query, null)));
        // The password and custom field values are never searched, so parts of them find nothing.
        Assert.Empty(VaultSearch.Find(data, "hunter2", null));
        Assert.Empty(VaultSearch.Find(data, "zebra", null));
        // An empty query with the Work category returns the record filed under its child Servers
        // and leaves out Bank, which has no category.
        Assert.Equal(record, Assert.Single(VaultSearch.Find(data, "", work.Id)));
        Assert.Equal(2, VaultSearch.Find(data, " ", null).Count());
        Assert.Equal("Work / Servers", VaultSearch.CategoryPath(data.Categories, servers.Id));
    }

    [Fact]
    public void ACategoryCannotMoveIntoItsOwnSubtreeAndDeleteMovesItsRecords()
    {
        var root = new VaultCategory { Name = "Root" };
        var child = new VaultCategory { Name = "Child", ParentId = root.Id };
        var grandchild = new VaultCategory { Name = "Grandchild", ParentId = child.Id };
        var elsewhere = new VaultCategory { Name = "Elsewhere" };
        List<VaultCategory> categories = [root, child, grandchild, elsewhere];

        Assert.False(CategoryRules.CanReparent(categories, root.Id, root.Id));
        // Moving root under its own grandchild would form a cycle, so it throws and root keeps no
        // parent.
        Assert.Throws<ArgumentException>(() => CategoryRules.Reparent(categories, root.Id, grandchild.Id));
        Assert.Null(root.ParentId);
        // Grandchild still points at child, so it moves under Elsewhere along with it.
        CategoryRules.Reparent(categories, child.Id, elsewhere.Id);
        Assert.Equal(elsewhere.Id, child.ParentId);

        var record = new SecretRecord { Title = "Moved", CategoryId = grandchild.Id };
        var data = new VaultData { Categories = categories, Records = [record] };
        // Deleting grandchild removes it and moves its record to the category given as the last
        // argument.
        CategoryRules.Delete(data, grandchild.Id, elsewhere.Id);
        Assert.DoesNotContain(grandchild, data.Categories);
        Assert.Equal(elsewhere.Id, Assert.Single(data.Records).CategoryId);
    }

    [Fact]
    public void GeneratedPasswordsHaveTheLengthEveryChosenGroupAndNoAmbiguousCharacter()
    {
        // The output is random, so fifty runs are checked. Each one needs an upper-case letter, a
        // lower-case letter, a digit and a symbol, and no ambiguous character.
        for (var i = 0; i < 50; i++)
        {
            var password = PasswordGenerator.Generate(new PasswordGeneratorOptions(8, true, true, true, true, true));
            Assert.Equal(8, password.Length);
            Assert.Contains(password, char.IsUpper); Assert.Contains(password, char.IsLower); Assert.Contains(password, char.IsDigit); Assert.Contains(password, c => !char.IsLetterOrDigit(c));
            Assert.DoesNotContain(password, c => PasswordGenerator.AmbiguousCharacters.IndexOf(c) >= 0);
        }
        Assert.Matches("^[0-9]{128}$", PasswordGenerator.Generate(new PasswordGeneratorOptions(128, false, false, true, false, false)));
        Assert.Throws<ArgumentException>(() => PasswordGenerator.Generate(new PasswordGeneratorOptions(16, false, false, false, false, false)));
        // Length 7 is refused with four flags set, while length 8 with all five is accepted above.
        Assert.Throws<ArgumentException>(() => PasswordGenerator.Generate(new PasswordGeneratorOptions(7, true, true, true, true, false)));
    }

    [Fact]
    public void AFingerprintIsFoundAgainWithTheSameKeyOnly()
    {
        var entries = new[] { new CompromisedPasswordEntry { FingerprintBase64 = CompromisedPasswordService.Fingerprint("leaked-password", FingerprintKey) } };
        // A match needs both the same password and the same key; a change to either one finds
        // nothing.
        Assert.True(CompromisedPasswordService.ContainsFingerprint(CompromisedPasswordService.Fingerprint("leaked-password", FingerprintKey), entries));
        Assert.False(CompromisedPasswordService.ContainsFingerprint(CompromisedPasswordService.Fingerprint("leaked-password", ReuseKey), entries));
        Assert.False(CompromisedPasswordService.ContainsFingerprint(CompromisedPasswordService.Fingerprint("other-password", FingerprintKey), entries));
    }

    [Fact]
    public void SecurityReviewReportsEachFinding()
    {
        // A fixed now keeps ages and review dates the same on every run.
        var now = new DateTimeOffset(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);
        SecretRecord Make(string title, string password, int ageDays = 0) => new() { Title = title, Password = password, ModifiedUtc = now.AddDays(-ageDays) };
        var reusedA = Make("Reused A", "same-long-password"); var reusedB = Make("Reused B", "same-long-password");
        // Empty counts only as missing, not as short. "abc12345" has 8 characters and counts as
        // short, while every other password has at least 17.
        var leaked = Make("Leaked", "leaked-long-password"); var empty = Make("Empty", ""); var shortOne = Make("Short", "abc12345");
        var stale = Make("Stale", "stale-long-password", 400);
        // A review date 20 days ahead counts as due soon, while 60 days ahead on the next line
        // does not.
        var due = Make("Due", "due-long-password"); due.ReviewDateUtc = now.AddDays(20);
        var later = Make("Later", "later-long-password"); later.ReviewDateUtc = now.AddDays(60); later.TotpSeed = "JBFHX9CSUMMI2IFV";
        var data = new VaultData
        {
            Records = [reusedA, reusedB, leaked, empty, shortOne, stale, due, later],
            CompromisedPasswords = [new CompromisedPasswordEntry { FingerprintBase64 = CompromisedPasswordService.Fingerprint("leaked-long-password", FingerprintKey) }]
        };

        var summary = SecurityReviewService.Analyze(data, ReuseKey, FingerprintKey, now);
        Assert.Equal([reusedA, reusedB], Assert.Single(summary.ReusedPasswords).Records);
        Assert.Equal([leaked], summary.CompromisedPasswords);
        Assert.Equal([empty], summary.MissingPasswords);
        Assert.Equal([shortOne], summary.ShortPasswords);
        Assert.Equal([stale], summary.StaleRecords);
        Assert.Equal([due], summary.ReviewDueSoon);
        // Only Later has a TOTP seed, so 1 of the 8 records has one and 7 do not.
        Assert.Equal((1, 7), (summary.RecordsWithTotp, summary.RecordsWithoutTotp));
    }

    [Fact]
    public void TheEleventhRecordIsRefusedOnTheFreeTierOnly()
    {
        // A count of 9 is accepted on the free tier. At 10 the same entitlement throws, while one
        // whose first flag is true accepts it.
        RecordLimitPolicy.EnsureCanCreate(9, new LicenseEntitlement(false, "SecretsManager", 1, "Production"));
        Assert.Throws<FreeTierLimitException>(() => RecordLimitPolicy.EnsureCanCreate(10, new LicenseEntitlement(false, "SecretsManager", 1, "Production")));
        RecordLimitPolicy.EnsureCanCreate(10, new LicenseEntitlement(true, "SecretsManager", 1, "Production"));
    }
}
