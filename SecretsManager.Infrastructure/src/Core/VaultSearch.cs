namespace SecretsManager.Core;

/// <summary>
/// Search over safe metadata only: title, website and its domain, username, email, category path
/// and custom field labels. Passwords, TOTP seeds and field values are never matched.
/// </summary>
public static class VaultSearch
{
    public static IEnumerable<SecretRecord> Find(VaultData data, string query, Guid? categoryId)
    {
        var text = (query ?? "").Trim();
        return data.Records
            .Where(r => categoryId is not Guid id || InCategory(data.Categories, r.CategoryId, id))
            .Where(r => text.Length == 0 || Matches(data.Categories, r, text))
            .OrderBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// The names from the root down, such as "Work / Servers"; an unknown id gives an empty path.
    /// </summary>
    public static string CategoryPath(IEnumerable<VaultCategory> categories, Guid id)
        => string.Join(" / ", CategoryRules.SelfAndAncestors(categories, id).Reverse().Select(c => c.Name));

    /// <summary>
    /// A record belongs to a category when its own category is that one or any of its
    /// subcategories, as the tree's counts take it.
    /// </summary>
    private static bool InCategory(List<VaultCategory> categories, Guid? recordCategory, Guid id)
        => CategoryRules.SelfAndAncestors(categories, recordCategory).Any(c => c.Id == id);

    private static bool Matches(List<VaultCategory> categories, SecretRecord record, string text)
    {
        bool Has(string? value) => value?.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0;
        var domain = Uri.TryCreate(record.WebsiteUrl, UriKind.Absolute, out var uri) ? uri.Host : "";
        return Has(record.Title) || Has(record.WebsiteUrl) || Has(domain) || Has(record.Username) || Has(record.Email)
            || (record.CategoryId is Guid id && Has(CategoryPath(categories, id)))
            || record.CustomFields.Any(f => Has(f.Label));
    }
}
