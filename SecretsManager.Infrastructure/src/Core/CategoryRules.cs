namespace SecretsManager.Core;

public static class CategoryRules
{
    /// <summary>
    /// A category may move to the root or under any existing category outside its own subtree.
    /// </summary>
    public static bool CanReparent(IEnumerable<VaultCategory> categories, Guid categoryId, Guid? newParentId)
    {
        if (newParentId is not Guid target) return true;
        // The new parent must exist, and walking up from it must not pass the category being moved.
        var lineage = SelfAndAncestors(categories, target).ToList();
        return lineage.Count > 0 && lineage.All(c => c.Id != categoryId);
    }

    public static void Reparent(IEnumerable<VaultCategory> categories, Guid categoryId, Guid? newParentId)
    {
        var category = categories.FirstOrDefault(c => c.Id == categoryId) ?? throw new ArgumentException("The category no longer exists.", nameof(categoryId));
        if (!CanReparent(categories, categoryId, newParentId)) throw new ArgumentException("A category cannot be moved into itself or one of its own subcategories.", nameof(newParentId));
        category.ParentId = newParentId;
    }

    /// <summary>
    /// Removes the category and moves its records to the replacement (null: uncategorized); no
    /// record is deleted.
    /// </summary>
    public static void Delete(VaultData data, Guid categoryId, Guid? replacementId)
    {
        foreach (var record in data.Records.Where(r => r.CategoryId == categoryId)) record.CategoryId = replacementId;
        data.Categories.RemoveAll(c => c.Id == categoryId);
    }

    /// <summary>
    /// The category, then its parent and so on up to the root. The walk stops at an unknown id, and
    /// the seen set stops a malformed parent cycle from looping forever.
    /// </summary>
    internal static IEnumerable<VaultCategory> SelfAndAncestors(IEnumerable<VaultCategory> categories, Guid? id)
    {
        var byId = categories.ToDictionary(c => c.Id);
        var seen = new HashSet<Guid>();
        for (var current = id; current is Guid value && byId.TryGetValue(value, out var category) && seen.Add(value); current = category.ParentId)
            yield return category;
    }
}
