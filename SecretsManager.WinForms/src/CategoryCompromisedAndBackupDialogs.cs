/*
 * Four dialogs that edit the open vault in place and undo those edits when closed without an OK
 * result. CategoryDialog and CompromisedDialog copy their data when constructed, change the live
 * lists directly while open, and put the copies back in OnFormClosing unless the close is
 * accepted. CompromisedPromptForm takes a password once and turns it into a fingerprint keyed with
 * the session's FingerprintKey, then clears the text box. BackupDialog passes file paths and the
 * session to VaultFileStore for backup and restore, and sets Restored once a restore finishes.
 */
using SecretsManager.Core;
using SecretsManager.Infrastructure;

namespace SecretsManager.WinForms;

internal sealed class CategoryDialog : Form
{
    private readonly VaultData _vault;
    /// <summary>
    /// Copies of each category's Id, Name and ParentId, taken as new objects so that renames and
    /// moves on the live objects do not reach this snapshot.
    /// </summary>
    private readonly List<VaultCategory> _originalCategories;
    /// <summary>
    /// Category assignment of each record when the dialog opened, keyed by record Id; records
    /// without an entry are left alone when changes are rolled back.
    /// </summary>
    private readonly Dictionary<Guid, Guid?> _originalAssignments;
    /// <summary>
    /// Reads through _vault on every access, so after a rollback replaces _vault.Categories it
    /// returns the restored list.
    /// </summary>
    private List<VaultCategory> Categories => _vault.Categories;

    private readonly ListBox _list = new() { Dock = DockStyle.Fill };
    public CategoryDialog(VaultData vault)
    {
        _vault = vault;
        _originalCategories = vault.Categories.Select(c => new VaultCategory { Id = c.Id, Name = c.Name, ParentId = c.ParentId }).ToList();
        _originalAssignments = vault.Records.ToDictionary(r => r.Id, r => r.CategoryId);
        Text = "Categories and Subcategories"; Width = 620; Height = 500; StartPosition = FormStartPosition.CenterParent; AppIcon.Apply(this);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(6) };
        actions.Controls.AddRange(new Control[]
        {
            Theme.Button("Add root", (_,_) => Add(null)), Theme.Button("Add child", (_,_) => Add(SelectedId())),
            Theme.Button("Rename", (_,_) => Rename()), Theme.Button("Move…", (_,_) => MoveCategory()),
            Theme.Button("Delete…", (_,_) => Delete()), Theme.Button("Done", (_,_) => { DialogResult = DialogResult.OK; Close(); })
        });
        Controls.Add(_list); Controls.Add(actions); RefreshList();
    }
    /// <summary>
    /// Null when nothing is selected, which makes Add create a root category and makes Rename, Move
    /// and Delete return without doing anything.
    /// </summary>
    private Guid? SelectedId() => _list.SelectedItem is Item i ? i.Id : null;
    private void Add(Guid? parent)
    {
        using var prompt = new TextPromptForm("Category name", "Enter a category name:", secret: false);
        if (prompt.ShowDialog(this) != DialogResult.OK) return;
        // The parent id is checked again after the prompt. An id that no longer matches any
        // category gives a root category, not an orphan.
        if (parent.HasValue && !Categories.Any(c => c.Id == parent)) parent = null;
        // A name that is empty or only whitespace is rejected after trimming, so no blank category
        // is added.
        var name = prompt.Value.Trim(); if (name.Length == 0) { MessageBox.Show(this, "Enter a category name."); return; }
        Categories.Add(new VaultCategory { Name = name, ParentId = parent }); RefreshList();
    }
    private void Rename()
    {
        if (SelectedId() is not Guid id) return;
        // The list is rebuilt from Categories after every edit, so a selected Id matches an entry
        // here.
        var category = Categories.First(c => c.Id == id);
        using var prompt = new TextPromptForm("Rename category", "New name:", category.Name, false);
        if (prompt.ShowDialog(this) != DialogResult.OK) return;
        var name = prompt.Value.Trim(); if (name.Length == 0) { MessageBox.Show(this, "Enter a category name."); return; }
        category.Name = name; RefreshList();
    }
    private void MoveCategory()
    {
        if (SelectedId() is not Guid categoryId) return;
        using var target = new CategoryTargetDialog(Categories, categoryId, "Move category", true);
        if (target.ShowDialog(this) != DialogResult.OK) return;
        // Reparent reports a rejected move by throwing ArgumentException, and its message is shown
        // as a warning. RefreshList runs only after a move succeeds.
        try { CategoryRules.Reparent(Categories, categoryId, target.SelectedCategoryId); RefreshList(); }
        catch (ArgumentException exception)
        {
            MessageBox.Show(this, exception.Message, "Cannot move category", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
    private void Delete()
    {
        if (SelectedId() is not Guid id) return;
        var category = Categories.First(c => c.Id == id);
        // Only leaf categories can be deleted. A category that is still a parent must first have
        // its children moved or deleted.
        if (Categories.Any(c => c.ParentId == id)) { MessageBox.Show(this, "Move or delete child categories first."); return; }
        // Records still pointing at the category must be given a destination. For example, 3 such
        // records open a picker titled "Move 3 affected record(s)", and its choice goes to Delete
        // as the replacement. With 0 records no picker is shown and replacement stays null.
        int affected = _vault.Records.Count(r => r.CategoryId == id);
        Guid? replacement = null;
        if (affected > 0)
        {
            using var target = new CategoryTargetDialog(Categories, id, $"Move {affected} affected record(s)", true);
            if (target.ShowDialog(this) != DialogResult.OK) return;
            replacement = target.SelectedCategoryId;
        }
        // Cancelling the picker or this confirmation returns before CategoryRules.Delete, so the
        // vault stays unchanged.
        if (MessageBox.Show(this, affected == 0 ? "Delete empty category '" + category.Name + "'?" : $"Delete '{category.Name}' and move {affected} record(s) to the selected destination?\n\nNo records will be deleted.", "Confirm category deletion", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        CategoryRules.Delete(_vault, id, replacement);
        RefreshList();
    }
    private void RefreshList()
    {
        _list.Items.Clear();
        // Each category is shown by its full path and sorted by that same path string.
        foreach (var c in Categories.OrderBy(c => VaultSearch.CategoryPath(Categories, c.Id))) _list.Items.Add(new Item(c.Id, VaultSearch.CategoryPath(Categories, c.Id)));
    }
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Any result other than OK rolls back, including a close from the title bar, because only
        // Done sets OK.
        if (DialogResult != DialogResult.OK)
        {
            // The whole list reference is swapped, which undoes adds, deletes, renames and moves
            // together.
            _vault.Categories = _originalCategories;
            // Each record's category is reset to its recorded value, which undoes reassignments
            // made by deletions.
            foreach (var record in _vault.Records)
                if (_originalAssignments.TryGetValue(record.Id, out var category)) record.CategoryId = category;
        }
        base.OnFormClosing(e);
    }
    /// <summary>
    /// ListBox shows items through ToString, so the path is displayed while the Id rides along for
    /// lookups.
    /// </summary>
    private sealed record Item(Guid Id, string Name) { public override string ToString() => Name; }
}

internal sealed class CompromisedDialog : Form
{
    private readonly VaultSession _session;
    /// <summary>
    /// Field-by-field copies of the entries taken when the dialog opened, used to undo edits.
    /// </summary>
    private readonly List<CompromisedPasswordEntry> _original;
    /// <summary>
    /// Set by each Add or Remove. It decides whether Close reports OK and whether closing must roll
    /// back.
    /// </summary>
    private bool _changed;
    private readonly ListView _list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
    public CompromisedDialog(VaultSession session)
    {
        _session = session; _original = session.Data.CompromisedPasswords.Select(e => new CompromisedPasswordEntry { Id = e.Id, FingerprintBase64 = e.FingerprintBase64, AddedUtc = e.AddedUtc, Description = e.Description }).ToList();
        Text = "Compromised Passwords"; Width = 680; Height = 460; StartPosition = FormStartPosition.CenterParent; AppIcon.Apply(this);
        _list.Columns.Add("Date added", 180); _list.Columns.Add("Description / reason", 430);
        var warning = new Label { Text = "Passwords are converted immediately to a vault-keyed fingerprint. The original password is not retained and cannot be displayed.", Dock = DockStyle.Top, Height = 48, Padding = new Padding(10) };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(6) };
        // Close gives OK only after a change, so a caller can tell whether the list was modified.
        actions.Controls.AddRange(new Control[] { Theme.Button("Add", (_, _) => Add()), Theme.Button("Remove selected", (_, _) => Remove()), Theme.Button("Close", (_, _) => { DialogResult = _changed ? DialogResult.OK : DialogResult.Cancel; Close(); }) });
        Controls.Add(_list); Controls.Add(warning); Controls.Add(actions); RefreshList();
    }
    private void Add()
    {
        using var prompt = new CompromisedPromptForm(); if (prompt.ShowDialog(this) != DialogResult.OK) return;
        // The fingerprint is computed with the session key, and the prompt's password box is
        // cleared whatever the outcome.
        string fingerprint = prompt.ConsumeFingerprint(_session.FingerprintKey);
        // Duplicates are detected by fingerprint, so the same password cannot be added twice even
        // with a different description.
        if (CompromisedPasswordService.ContainsFingerprint(fingerprint, _session.Data.CompromisedPasswords)) { MessageBox.Show(this, "That password is already on the list."); return; }
        _session.Data.CompromisedPasswords.Add(new CompromisedPasswordEntry { FingerprintBase64 = fingerprint, Description = prompt.Description }); _changed = true; RefreshList();
    }
    private void Remove()
    {
        if (_list.SelectedItems.Count == 0) return;
        if (MessageBox.Show(this, "Delete the selected compromised-password fingerprint? The original password cannot be recovered.", "Confirm deletion", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // Only the first selected row is removed. Its Tag holds the entry Id set in RefreshList.
        Guid id = (Guid)_list.SelectedItems[0].Tag!; _session.Data.CompromisedPasswords.RemoveAll(x => x.Id == id); _changed = true; RefreshList();
    }
    private void RefreshList()
    {
        _list.Items.Clear();
        foreach (var entry in _session.Data.CompromisedPasswords.OrderByDescending(e => e.AddedUtc))
        {
            // Newest entries come first. Dates are converted to local time and use the short "g"
            // date-time pattern.
            var item = new ListViewItem(entry.AddedUtc.ToLocalTime().ToString("g")) { Tag = entry.Id };
            item.SubItems.Add(entry.Description); _list.Items.Add(item);
        }
    }
    /// <summary>
    /// Rolls back only when something changed and the result is not OK, as with a title-bar close
    /// after edits.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) { if (DialogResult != DialogResult.OK && _changed) _session.Data.CompromisedPasswords = _original; base.OnFormClosing(e); }
}

internal sealed class CompromisedPromptForm : Form
{
    public string Description => _description.Text.Trim();
    private readonly TextBox _password = new() { UseSystemPasswordChar = true, Width = 340 }, _description = new() { Width = 340 };
    public CompromisedPromptForm()
    {
        Text = "Mark Password Compromised"; Width = 440; Height = 260; StartPosition = FormStartPosition.CenterParent; AppIcon.Apply(this);
        var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(18), WrapContents = false };
        stack.Controls.Add(new Label { Text = "Enter the password once. It will not be stored.", AutoSize = true });
        stack.Controls.Add(Theme.Label("Password", false)); stack.Controls.Add(_password);
        stack.Controls.Add(Theme.Label("Description / reason (optional)", false)); stack.Controls.Add(_description);
        // With an empty password the button does nothing and the form stays open.
        stack.Controls.Add(Theme.Button("Add fingerprint", (_, _) => { if (_password.Text.Length > 0) { DialogResult = DialogResult.OK; Close(); } }));
        Controls.Add(stack);
    }
    /// <summary>
    /// The finally block clears the password box even when Fingerprint throws, so the plain text
    /// does not remain in the form after one call.
    /// </summary>
    public string ConsumeFingerprint(ReadOnlySpan<byte> fingerprintKey) { try { return CompromisedPasswordService.Fingerprint(_password.Text, fingerprintKey); } finally { _password.Clear(); } }
}

internal sealed class BackupDialog : Form
{
    private readonly VaultFileStore _store;
    private readonly VaultSession _session;
    /// <summary>
    /// Path of the active vault that a successful restore replaces.
    /// </summary>
    private readonly string _activePath;
    /// <summary>
    /// True only after RestoreAsync completes without an exception.
    /// </summary>
    public bool Restored { get; private set; }
    public BackupDialog(VaultFileStore store, VaultSession session, string activePath)
    {
        _store = store; _session = session; _activePath = activePath;
        Text = "Encrypted Backup / Restore"; Width = 520; Height = 260; StartPosition = FormStartPosition.CenterParent; AppIcon.Apply(this);
        var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(22), WrapContents = false };
        stack.Controls.Add(new Label { Text = "Backups use the same authenticated encryption as the vault. Test restores are validated before the active vault is replaced.", AutoSize = true, MaximumSize = new Size(450, 0) });
        stack.Controls.Add(Theme.Button("Create encrypted backup…", async (_, _) => await BackupAsync())); stack.Controls.Add(Theme.Button("Validate and restore backup…", async (_, _) => await RestoreAsync()));
        Controls.Add(stack);
    }
    private async Task BackupAsync()
    {
        // The suggested file name includes the local date in year-month-day form.
        using var save = new SaveFileDialog { Filter = "Secrets Manager encrypted backup (*.smbackup)|*.smbackup", DefaultExt = "smbackup", FileName = $"SecretsManager-{DateTime.Now:yyyy-MM-dd}.smbackup" };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        // Only VaultException, IOException and UnauthorizedAccessException are turned into the
        // failure message. Other exceptions are not caught here.
        try { await _store.CreateBackupAsync(save.FileName, _session); MessageBox.Show(this, "Encrypted backup created successfully.\n\nLocation: " + save.FileName, "Backup complete", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        catch (Exception exception) when (exception is VaultException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "The encrypted backup could not be safely created. An existing backup was not intentionally replaced.", "Backup failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    private async Task RestoreAsync()
    {
        using var open = new OpenFileDialog { Filter = "Secrets Manager encrypted backup (*.smbackup)|*.smbackup|Secrets Manager vault (*.smvault)|*.smvault" };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        using var prompt = new TextPromptForm("Validate backup", "Enter the backup's master password:", secret: true);
        if (prompt.ShowDialog(this) != DialogResult.OK) return;
        // The user confirms only after choosing a file and entering the password, so cancelling at
        // any of these steps changes nothing.
        if (MessageBox.Show(this, "The backup will be fully authenticated before replacing the active vault. Continue?", "Confirm restore", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // Once inside the try, the finally block calls ForgetValue on the prompt whether the
        // restore succeeds or fails.
        try
        {
            // The backup is checked with the entered password and the session, and the result is
            // written to _activePath.
            await _store.RestoreAsync(open.FileName, _activePath, prompt.Value, _session);
            // Restored is set before Close so the caller can read it after the dialog returns.
            Restored = true; MessageBox.Show(this, "Restore succeeded. The vault will now lock and require the restored vault password."); Close();
        }
        catch (VaultException) { MessageBox.Show(this, "The backup is unsupported, malformed, modified, or the password is incorrect. The active vault was not replaced.", "Restore rejected", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { MessageBox.Show(this, "The backup could not be read or the active vault could not be safely replaced.", "Restore failed", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { prompt.ForgetValue(); }
    }
}
