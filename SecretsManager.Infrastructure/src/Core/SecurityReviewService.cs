/*
 * Builds the summary behind the security review from the vault's records in one pass over each
 * check. Password reuse and compromise both use HMAC-SHA256 fingerprints from
 * CompromisedPasswordService, each with its own key. Staleness and due review dates are measured
 * against the given now.
 */
namespace SecretsManager.Core;

public sealed record ReusedPasswordGroup(IReadOnlyList<SecretRecord> Records);

/// <summary>
/// The findings SecurityReviewForm lists.
/// </summary>
public sealed record SecurityReviewSummary(
    IReadOnlyList<ReusedPasswordGroup> ReusedPasswords,
    IReadOnlyList<SecretRecord> CompromisedPasswords,
    IReadOnlyList<SecretRecord> MissingPasswords,
    IReadOnlyList<SecretRecord> ShortPasswords,
    IReadOnlyList<SecretRecord> StaleRecords,
    IReadOnlyList<SecretRecord> ReviewDueSoon,
    int RecordsWithTotp,
    int RecordsWithoutTotp);

/// <summary>
/// A review that runs on this computer only. Reuse is found by a keyed hash of each password, not
/// by comparing plain text, and compromise by the compromised-password fingerprints.
/// </summary>
public static class SecurityReviewService
{
    public const int MinimumPasswordLength = 12;

    public static SecurityReviewSummary Analyze(VaultData data, byte[] passwordReuseKey, byte[] fingerprintKey, DateTimeOffset now)
    {
        var records = data.Records;
        // Empty passwords are left out here, so they count as missing and never as reused, short
        // or compromised.
        var withPassword = records.Where(r => !string.IsNullOrEmpty(r.Password)).ToList();
        // Records whose fingerprints under the reuse key are equal share a password; only groups
        // of two or more are kept.
        var reused = withPassword.GroupBy(r => CompromisedPasswordService.Fingerprint(r.Password, passwordReuseKey))
            .Where(g => g.Count() > 1)
            .Select(g => new ReusedPasswordGroup(g.ToList()))
            .ToList();
        return new SecurityReviewSummary(
            reused,
            withPassword.Where(r => CompromisedPasswordService.ContainsFingerprint(CompromisedPasswordService.Fingerprint(r.Password, fingerprintKey), data.CompromisedPasswords)).ToList(),
            records.Where(r => string.IsNullOrEmpty(r.Password)).ToList(),
            withPassword.Where(r => r.Password.Length < MinimumPasswordLength).ToList(),
            records.Where(r => r.ModifiedUtc < now.AddYears(-1)).ToList(),
            records.Where(r => r.ReviewDateUtc is DateTimeOffset due && due <= now.AddDays(30)).ToList(),
            records.Count(r => !string.IsNullOrWhiteSpace(r.TotpSeed)),
            records.Count(r => string.IsNullOrWhiteSpace(r.TotpSeed)));
    }
}
