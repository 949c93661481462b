namespace SecretsManager.Core;

public static class CategoryRules
{
    /// <summary>
    /// A category may move to the root or under any existing category outside its own subtree.
    /// </summary>
    public static bool CanReparent(IEnumerable<VaultCategory> categories, Guid categoryId, Guid? newParentId)
    {
        if (newParentId is not Guid target) return true;
        var byId = categories.ToDictionary(c => c.Id);
        if (!byId.ContainsKey(target)) return false;
        // Walking up from the new parent must not pass through the category being moved.
        var seen = new HashSet<Guid>();
        for (Guid? current = target; current is Guid id && seen.Add(id); current = byId.TryGetValue(id, out var c) ? c.ParentId : null)
            if (id == categoryId) return false;
        return true;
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
}
