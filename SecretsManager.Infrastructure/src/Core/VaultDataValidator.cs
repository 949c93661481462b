namespace SecretsManager.Core;

public sealed class VaultDataValidationException(string message) : Exception(message);

/// <summary>
/// Checks the structure the rest of the program relies on: every list present, ids unique,
/// category parents that exist and form no cycle, and settings inside SettingsDialog's ranges.
/// </summary>
public static class VaultDataValidator
{
    public static void Validate(VaultData data)
    {
        if (data?.Records is null || data.Categories is null || data.Settings is null || data.CompromisedPasswords is null)
            throw new VaultDataValidationException("The vault is missing a required list.");
        if (data.Records.Any(r => r?.CustomFields is null) || data.Categories.Any(c => c is null) || data.CompromisedPasswords.Any(e => e is null))
            throw new VaultDataValidationException("The vault holds an empty entry.");
        Unique(data.Records.Select(r => r.Id), "record");
        Unique(data.Categories.Select(c => c.Id), "category");
        Unique(data.CompromisedPasswords.Select(e => e.Id), "compromised-password");
        var parents = data.Categories.ToDictionary(c => c.Id, c => c.ParentId);
        foreach (var category in data.Categories)
        {
            // Walking up from each category must reach the root without meeting a missing parent
            // or coming back to a category already passed.
            var seen = new HashSet<Guid> { category.Id };
            for (var parent = category.ParentId; parent is Guid id; parent = parents[id])
            {
                if (!parents.ContainsKey(id)) throw new VaultDataValidationException("A category refers to a missing parent.");
                if (!seen.Add(id)) throw new VaultDataValidationException("The categories form a cycle.");
            }
        }
        var s = data.Settings;
        if (s.AutoLockMinutes is < 1 or > 240 || s.ClipboardClearSeconds is < 5 or > 300 || s.DefaultPasswordLength is < 8 or > 128 || s.RecoverySnapshotCount is < 0 or > 10
            || !(s.GeneratorUppercase || s.GeneratorLowercase || s.GeneratorNumbers || s.GeneratorSymbols))
            throw new VaultDataValidationException("The vault settings are out of range.");
    }

    private static void Unique(IEnumerable<Guid> ids, string kind)
    {
        var seen = new HashSet<Guid>();
        if (ids.Any(id => !seen.Add(id))) throw new VaultDataValidationException($"Duplicate {kind} id.");
    }
}
