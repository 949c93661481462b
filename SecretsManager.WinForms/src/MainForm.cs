/*
 * Main vault window: it lists the session's records, filtered by a category tree, a favorites view
 * and search text, and routes add, edit, delete and settings changes through modal dialogs that
 * change the in-memory session before saving it with the file store. A failed save, an explicit
 * lock, the inactivity timeout, an OS session lock or remote disconnect, and a completed restore
 * all go through Lock. Lock sets LockRequested, hides the window, closes owned forms, clears every
 * control and releases sensitive state. Copied values are tracked so that only text this form put
 * on the clipboard is cleared after the configured delay. Flags make close preparation and release
 * run once, although FormClosing, FormClosed, Dispose and Lock can each reach them.
 */
using SecretsManager.Core;
using SecretsManager.Infrastructure;

namespace SecretsManager.WinForms;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Owned by this form: ReleaseSensitiveState disposes it, so nothing may read the session after
    /// a lock or close.
    /// </summary>
    private readonly VaultSession _session;
    private readonly VaultFileStore _store;
    private readonly string _path;
    private readonly ILicenseEntitlementProvider _license;
    /// <summary>
    /// Set only when the entitlement provider also implements the license service; ShowAbout then
    /// opens the status form instead of a plain message box.
    /// </summary>
    private readonly ISecretsManagerLicenseService? _licenseService;
    private readonly DesktopPreferences _desktopPreferences;
    private readonly ActivityFilter _activityFilter;
    /// <summary>
    /// Cancels the pending clipboard clear, so only the most recent copy's timer can clear
    /// anything.
    /// </summary>
    private CancellationTokenSource? _clipboardClearCancellation;
    /// <summary>
    /// The exact text this form last put on the clipboard; it is null when nothing is pending.
    /// </summary>
    private string? _clipboardOwnedValue;
    /// <summary>
    /// These two guards make release and close preparation idempotent across all the paths that
    /// reach them.
    /// </summary>
    private bool _sensitiveStateReleased;
    private bool _closePrepared;
    /// <summary>
    /// Becomes true only through Lock; an ordinary close leaves it false.
    /// </summary>
    public bool LockRequested { get; private set; }
    private readonly SplitContainer _split = new() { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
    private readonly TreeView _categories = new() { Dock = DockStyle.Fill, HideSelection = false, AccessibleName = "Vault categories and saved views" };
    private readonly ListView _records = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, AccessibleName = "Vault records" };
    private readonly TextBox _search = new() { Dock = DockStyle.Fill, AccessibleName = "Search safe record metadata" };
    private readonly Label _status = new() { AutoSize = true, ForeColor = Color.DimGray };
    /// <summary>
    /// The check runs every 15 seconds, so an auto-lock can fire up to 15 seconds after the
    /// configured limit has passed.
    /// </summary>
    private readonly System.Windows.Forms.Timer _inactivity = new() { Interval = 15_000 };
    /// <summary>
    /// Moved forward by ActivityFilter on every keyboard or mouse message in the application.
    /// </summary>
    private DateTime _lastActivityUtc = DateTime.UtcNow;
    private VaultFilter _filter = new(FilterKind.All);
    private sealed class ActivityFilter(Action activity) : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m)
        {
            // Window messages in these ranges are keyboard and mouse input, so any of them resets
            // the inactivity clock; everything else, the inactivity timer's own WM_TIMER among
            // them, passes through untouched.
            if (m.Msg is >= 0x100 and <= 0x109 or >= 0x200 and <= 0x20E)
            {
                activity();
            }

            // Returning false lets every message go on to its normal handler.
            return false;
        }
    }

    public MainForm(VaultSession session, VaultFileStore store, string path, ILicenseEntitlementProvider license, DesktopPreferences? desktopPreferences = null)
    {
        _session = session;
        _store = store;
        _path = path;
        _license = license;
        _licenseService = license as ISecretsManagerLicenseService;
        _desktopPreferences = desktopPreferences ?? DesktopPreferencesStore.Load();
        // The filter is registered application-wide further down and removed again in
        // ReleaseSensitiveState.
        _activityFilter = new ActivityFilter(() => _lastActivityUtc = DateTime.UtcNow);
        Text = "Secrets Manager"; Width = 1220; Height = 740; MinimumSize = new Size(940, 580); StartPosition = FormStartPosition.CenterScreen; BackColor = Theme.Surface; KeyPreview = true;
        AppIcon.Apply(this);
        DesktopPreferencesStore.ApplyMainWindow(this, _desktopPreferences);
        _records.Columns.Add("Name", 220); _records.Columns.Add("Username / email", 205); _records.Columns.Add("Website / domain", 205); _records.Columns.Add("Category", 180); _records.Columns.Add("Modified", 125);
        // Layout must exist before RefreshAll fills the tree and list. The handlers below are
        // attached afterwards, so this first refresh raises none of them.
        BuildLayout(); RefreshAll();
        _search.TextChanged += (_, _) => RefreshRecords();
        // RefreshCategories selects the All node, which raises this handler. Each later RefreshAll
        // therefore resets the filter to All and shows every record again.
        _categories.AfterSelect += (_, e) =>
        {
            // A node without a VaultFilter tag falls back to showing all records.
            _filter = e.Node?.Tag as VaultFilter ?? new VaultFilter(FilterKind.All);
            RefreshRecords();
        };
        _records.DoubleClick += (_, _) => EditSelected();
        // Enter opens the editor, and Delete asks for confirmation before removing the selected
        // record.
        _records.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { EditSelected(); e.Handled = true; }
            if (e.KeyCode == Keys.Delete) { await DeleteSelectedAsync(); e.Handled = true; }
        };
        _inactivity.Tick += (_, _) =>
        {
            // For example, with AutoLockMinutes of 5, the first tick that comes at least five
            // minutes after the last input locks the vault.
            if ((DateTime.UtcNow - _lastActivityUtc).TotalMinutes >= _session.Data.Settings.AutoLockMinutes) Lock();
        };
        _inactivity.Start();
        Application.AddMessageFilter(_activityFilter);
        // This static event keeps a reference to the form until ReleaseSensitiveState unsubscribes
        // it.
        Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
        // The saved sidebar width is applied only after the form is shown and clamped to the split
        // container's current limits.
        Shown += (_, _) => _split.SplitterDistance = DesktopPreferencesStore.ClampSidebarWidth(_desktopPreferences.SidebarWidth, _split);
        FormClosing += (_, _) => PrepareForClose();
        FormClosed += (_, _) => ReleaseSensitiveState();
    }

    private void BuildLayout()
    {
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(8), BackColor = Theme.Navy, WrapContents = false };
        top.Controls.AddRange(new Control[] {
            Theme.Button("+ Record", async (_, _) => await AddRecordAsync()), Theme.Button("Edit", (_, _) => EditSelected()),
            Theme.Button("Delete", async (_, _) => await DeleteSelectedAsync()), Theme.Button("Copy username", (_, _) => CopySelected(false)),
            Theme.Button("Copy password", (_, _) => CopySelected(true)), Theme.Button("Copy Custom Field", (_, _) => CopyCustom()),
            Theme.Button("Lock", (_, _) => Lock()) });
        var leftBottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 140, Padding = new Padding(5) };
        leftBottom.Controls.AddRange(new Control[] {
            Theme.Button("Categories", async (_, _) => await ManageCategoriesAsync(this)), Theme.Button("Generator", (_, _) => ShowGenerator()), Theme.Button("Compromised", async (_, _) => await ManageCompromisedAsync()), Theme.Button("Security Review", (_, _) => ShowSecurityReview()),
            Theme.Button("Backup / Restore", (_, _) => BackupRestore()), Theme.Button("Settings", async (_, _) => await SettingsAsync()), Theme.Button("About / License", (_, _) => ShowAbout()) });
        var left = new Panel { Dock = DockStyle.Fill, Padding = new Padding(7), BackColor = Color.White };
        left.Controls.Add(_categories); left.Controls.Add(leftBottom);
        var right = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(10) };
        right.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); right.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); right.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        right.Controls.Add(_search, 0, 0); right.Controls.Add(_records, 0, 1); right.Controls.Add(_status, 0, 2);
        _split.Panel1.Controls.Add(left); _split.Panel2.Controls.Add(right);
        // Minimum panel sizes are set before the splitter distance so the clamp of the default 260
        // takes them into account.
        Controls.Add(_split); Controls.Add(top); _split.Panel1MinSize = 180; _split.Panel2MinSize = 420; _split.SplitterDistance = DesktopPreferencesStore.ClampSidebarWidth(260, _split);
    }

    private async Task AddRecordAsync()
    {
        // EnsureCanCreate throws FreeTierLimitException when the current count is not allowed
        // under the entitlement. The user may then open the license view, and no record is
        // created.
        try { RecordLimitPolicy.EnsureCanCreate(_session.Data.Records.Count, _license.GetEntitlement()); }
        catch (FreeTierLimitException ex)
        {
            if (MessageBox.Show(this, $"{ex.Message}\n\nThe paid edition removes this limit. Planned one-time price: $5.95.\n\nOpen license and upgrade options?", "Free edition limit", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) ShowAbout();
            return;
        }
        var rec = new SecretRecord();
        using var dialog = new RecordDialog(rec, _session, CopySecureValue, ManageCategoriesAsync);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The new record joins the session only after the dialog returns OK.
        _session.Data.Records.Add(rec);
        // When saving fails, SaveAsync has already locked and hidden the window, so refreshing is
        // skipped.
        if (!await SaveAsync())
            return;
        RefreshAll();
    }

    private async void EditSelected()
    {
        var rec = SelectedRecord(); if (rec is null) return;
        // The dialog works on the stored record itself, and the modified time is stamped only when
        // it returns OK.
        using var dialog = new RecordDialog(rec, _session, CopySecureValue, ManageCategoriesAsync);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        rec.ModifiedUtc = DateTimeOffset.UtcNow;
        if (!await SaveAsync())
            return;
        RefreshAll();
    }

    private async Task DeleteSelectedAsync()
    {
        var rec = SelectedRecord(); if (rec is null) return;
        if (MessageBox.Show(this, $"Delete '{rec.Title}'?\n\nAn encrypted recovery snapshot is retained according to Settings.", "Confirm deletion", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The record leaves the in-memory list before the save. A failed save locks, so the
        // session is not used again.
        _session.Data.Records.Remove(rec);
        if (!await SaveAsync())
            return;
        RefreshAll();
    }

    private void CopySelected(bool password)
    {
        var rec = SelectedRecord(); if (rec is null) return;
        // Falls back to the email when the username is empty, matching the list's second column.
        CopySecureValue(password ? rec.Password : (string.IsNullOrEmpty(rec.Username) ? rec.Email : rec.Username));
    }

    private void CopyCustom()
    {
        var rec = SelectedRecord();
        if (rec is null || rec.CustomFields.Count == 0) { MessageBox.Show(this, "The selected record has no custom fields."); return; }
        var menu = new ContextMenuStrip();
        foreach (var field in rec.CustomFields)
        {
            // Each handler captures its own loop variable, so every item copies its own field's
            // value.
            menu.Items.Add(field.IsSensitive ? $"🔒 {field.Label}" : field.Label, null, (_, _) => CopySecureValue(field.Value));
        }
        // The menu is built anew on each click, so it is disposed once it closes; the dispose is
        // posted so that the clicked item's handler still runs first, and through the menu itself
        // because this window may already be disposed by a lock.
        menu.Closed += (_, _) => menu.BeginInvoke(menu.Dispose);
        menu.Show(Cursor.Position);
    }

    private void CopySecureValue(string value)
    {
        // An empty value copies nothing and leaves any pending clear running.
        if (string.IsNullOrEmpty(value)) return;
        // Clipboard.SetText throws ExternalException while another process holds the clipboard.
        // Nothing is tracked then.
        try { Clipboard.SetText(value); }
        catch (System.Runtime.InteropServices.ExternalException) { _status.Text = "The clipboard is currently unavailable."; return; }
        // Cancel the previous copy's timer before taking ownership of the new value.
        _clipboardClearCancellation?.Cancel();
        _clipboardClearCancellation?.Dispose();
        _clipboardOwnedValue = value;
        _clipboardClearCancellation = new CancellationTokenSource();
        _status.Text = $"Copied; clipboard will clear in {_session.Data.Settings.ClipboardClearSeconds} seconds if unchanged.";
        // Started without awaiting; cancellation ends it quietly.
        _ = ClearClipboardAfterDelayAsync(_session.Data.Settings.ClipboardClearSeconds, _clipboardClearCancellation.Token);
    }

    private async Task ClearClipboardAfterDelayAsync(int seconds, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(seconds), cancellationToken);
            // The clear is posted to the form's message loop. It is skipped once the form is
            // disposed.
            if (!IsDisposed) BeginInvoke(ClearOwnedClipboard);
        }
        catch (OperationCanceledException) { }
    }

    private void ClearOwnedClipboard()
    {
        // Taking and nulling the value first makes a second call, from the timer or from release,
        // do nothing.
        var owned = _clipboardOwnedValue;
        _clipboardOwnedValue = null;
        if (owned is null) return;
        try
        {
            // Clears only when the clipboard still holds exactly the copied text. If the user has
            // copied something else meanwhile, e.g. a URL, it stays.
            if (Clipboard.ContainsText() && string.Equals(Clipboard.GetText(), owned, StringComparison.Ordinal))
                Clipboard.Clear();
        }
        catch (System.Runtime.InteropServices.ExternalException) { }
    }

    private void RefreshAll()
    {
        RefreshCategories();
        RefreshRecords();
    }

    private void RefreshCategories()
    {
        _categories.BeginUpdate();
        _categories.Nodes.Clear();
        // Each node's Tag carries the VaultFilter that AfterSelect applies.
        var all = new TreeNode($"All Records ({_session.Data.Records.Count})") { Tag = new VaultFilter(FilterKind.All) };
        _categories.Nodes.Add(all);
        _categories.Nodes.Add(new TreeNode($"★ Favorites ({_session.Data.Records.Count(r => r.IsFavorite)})") { Tag = new VaultFilter(FilterKind.Favorites) });
        // Top-level categories are those whose ParentId is null, and each level is sorted by name.
        AddCategoryNodes(_categories.Nodes, null, BuildCategoryCounts());
        all.Expand();
        _categories.SelectedNode = all;
        _categories.EndUpdate();
    }

    private void AddCategoryNodes(TreeNodeCollection nodes, Guid? parent, IReadOnlyDictionary<Guid, int> counts)
    {
        foreach (var category in _session.Data.Categories.Where(c => c.ParentId == parent).OrderBy(c => c.Name))
        {
            int count = counts.GetValueOrDefault(category.Id);
            var node = new TreeNode($"{category.Name} ({count})") { Tag = new VaultFilter(FilterKind.Category, category.Id) };
            nodes.Add(node); AddCategoryNodes(node.Nodes, category.Id, counts);
        }
    }

    private Dictionary<Guid, int> BuildCategoryCounts()
    {
        // Every category starts at zero, so empty categories still show "(0)".
        var counts = _session.Data.Categories.ToDictionary(c => c.Id, _ => 0);
        var byId = _session.Data.Categories.ToDictionary(c => c.Id);
        // Each record counts toward its category and every ancestor. A record in Work > Email adds
        // one to Email and one to Work.
        foreach (var record in _session.Data.Records)
        {
            Guid? current = record.CategoryId;
            var seen = new HashSet<Guid>();
            // The walk stops at an unknown category id, at a null parent, or when an id repeats,
            // so a cycle in ParentId ends the walk instead of looping.
            while (current is Guid id && byId.TryGetValue(id, out var category) && seen.Add(id))
            {
                counts[id]++;
                current = category.ParentId;
            }
        }

        return counts;
    }

    private void RefreshRecords()
    {
        _records.BeginUpdate(); _records.Items.Clear();
        // The category id is passed only for a Category filter. Favorites is applied to the search
        // results afterwards.
        var records = VaultSearch.Find(_session.Data, _search.Text, _filter.Kind == FilterKind.Category ? _filter.CategoryId : null);
        if (_filter.Kind == FilterKind.Favorites) records = records.Where(r => r.IsFavorite);
        foreach (var rec in records)
        {
            // The tag holds the record's id, not the record, and SelectedRecord looks the record
            // up again by that id.
            var item = new ListViewItem(rec.IsFavorite ? $"★ {rec.Title}" : rec.Title) { Tag = rec.Id };
            item.SubItems.Add(string.IsNullOrEmpty(rec.Username) ? rec.Email : rec.Username);
            item.SubItems.Add(DisplayUrl(rec.WebsiteUrl));
            item.SubItems.Add(rec.CategoryId is Guid id ? VaultSearch.CategoryPath(_session.Data.Categories, id) : "Uncategorized");
            // Shown in local time in the culture's short "g" date and time format.
            item.SubItems.Add(rec.ModifiedUtc.ToLocalTime().ToString("g"));
            _records.Items.Add(item);
        }
        _records.EndUpdate();
        var entitlement = _license.GetEntitlement();
        // The free-tier count is capped by Math.Min, so 12 records with a limit of 10 shows
        // "10/10".
        _status.Text = _records.Items.Count == 0 ? "No records match this view." :
            $"{_records.Items.Count} shown • {_session.Data.Records.Count} total • {(entitlement.IsPaid ? (entitlement.Environment == "Development" ? "Paid development entitlement" : "Paid") : $"Free tier: {Math.Min(_session.Data.Records.Count, RecordLimitPolicy.FreeTierRecordLimit)}/{RecordLimitPolicy.FreeTierRecordLimit}")} • {_path}";
    }

    /// <summary>
    /// Returns null when nothing is selected or the selected id is no longer in the session.
    /// </summary>
    private SecretRecord? SelectedRecord() => _records.SelectedItems.Count == 0 ? null : _session.Data.Records.FirstOrDefault(r => r.Id.Equals(_records.SelectedItems[0].Tag));

    private async Task<bool> SaveAsync()
    {
        try
        {
            // Returns false only after locking. Callers must then stop using the form and the
            // session.
            await _store.SaveAsync(_path, _session);
            return true;
        }
        catch (Exception ex) when (ex is VaultException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(
                this,
                "The encrypted vault could not be safely saved. The prior on-disk vault was left in place. Secrets Manager will lock so the persisted state can be reloaded.",
                "Save failed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            Lock();
            return false;
        }
    }

    /// <summary>
    /// Also passed to RecordDialog, so category management can open over that dialog with it as
    /// owner.
    /// </summary>
    private async Task<bool> ManageCategoriesAsync(IWin32Window owner)
    {
        using var dialog = new CategoryDialog(_session.Data);
        if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
        if (!await SaveAsync()) return false;
        RefreshAll();
        return true;
    }

    private void ShowGenerator() { using var dialog = new PasswordGeneratorForm(_session.Data.Settings, false, CopySecureValue); dialog.ShowDialog(this); }
    private void ShowSecurityReview() { using var dialog = new SecurityReviewForm(_session); dialog.ShowDialog(this); }
    /// <summary>
    /// A failed save already locks inside SaveAsync, so its result is not needed here.
    /// </summary>
    private async Task ManageCompromisedAsync() { using var dialog = new CompromisedDialog(_session); if (dialog.ShowDialog(this) == DialogResult.OK) await SaveAsync(); }
    private void BackupRestore()
    {
        using var dialog = new BackupDialog(_store, _session, _path);
        dialog.ShowDialog(this);
        // A completed restore ends this session through Lock.
        if (dialog.Restored) Lock();
    }

    private async Task SettingsAsync() { using var dialog = new SettingsDialog(_session.Data.Settings); if (dialog.ShowDialog(this) == DialogResult.OK) await SaveAsync(); }
    private void ShowAbout()
    {
        if (_licenseService is not null)
        {
            using var form = new LicenseStatusForm(_licenseService);
            form.ShowDialog(this);
            // Refreshes the status line in case the entitlement changed in the license form.
            RefreshRecords();
            return;
        }

        var entitlement = _license.GetEntitlement();
        MessageBox.Show(this,
            "Secrets Manager\nBralavo.com LLC\nVersion " + ApplicationVersion.Current + "\n\nLicense status: " + (entitlement.IsPaid ? "Paid" : "Free") + "\nFree tier: up to 10 records\nPaid tier: unlimited records\nPlanned price: $5.95 one-time\n\nVault contents are never sent to Bralavo.com.",
            "About / License", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
    private void Lock()
    {
        // A second request, such as a timer tick while already locking, does nothing.
        if (LockRequested)
            return;

        LockRequested = true;
        PrepareForClose();
        // Close raises FormClosing, whose PrepareForClose call is then a no-op because of the
        // flag.
        Close();
    }

    private void PrepareForClose()
    {
        if (_closePrepared)
            return;
        _closePrepared = true;
        // Window preferences are saved while the form still has its current size and splitter
        // position.
        DesktopPreferencesStore.Save(this, _split.SplitterDistance);
        // Hide first so no form-local controls remain visible or focused while the vault is locked.
        Hide();
        // A snapshot is taken because closing an owned form changes the OwnedForms collection.
        foreach (var owned in OwnedForms.ToArray())
            owned.Close();
        _records.Items.Clear();
        _categories.Nodes.Clear();
        _search.Clear();
        _status.Text = string.Empty;
        ReleaseSensitiveState();
    }

    private void ReleaseSensitiveState()
    {
        if (_sensitiveStateReleased)
            return;

        _sensitiveStateReleased = true;
        _inactivity.Stop();
        Application.RemoveMessageFilter(_activityFilter);
        // The owned clipboard value is cleared before the session is disposed.
        Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch; _clipboardClearCancellation?.Cancel(); _clipboardClearCancellation?.Dispose(); _clipboardClearCancellation = null; ClearOwnedClipboard(); _session.Dispose();
    }
    protected override void Dispose(bool disposing)
    {
        // Covers a form disposed without ever closing, so the filter, the event subscription and
        // the session are still released.
        if (disposing)
        {
            ReleaseSensitiveState();
        }

        base.Dispose(disposing);
    }

    private void OnSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        if (e.Reason is Microsoft.Win32.SessionSwitchReason.SessionLock
            or Microsoft.Win32.SessionSwitchReason.RemoteDisconnect)
        {
            // SystemEvents may raise this off the UI thread, so Lock is marshalled to the form's
            // thread.
            BeginInvoke(Lock);
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Handled before the focused control sees the keys, so these shortcuts work from the
        // search box and the list too.
        if (keyData == (Keys.Control | Keys.N)) { _ = AddRecordAsync(); return true; }
        if (keyData == (Keys.Control | Keys.F)) { _search.Focus(); _search.SelectAll(); return true; }
        if (keyData == (Keys.Control | Keys.G)) { ShowGenerator(); return true; }
        if (keyData == (Keys.Control | Keys.L)) { Lock(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private static string DisplayUrl(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host) ? uri.Host : value;
    private enum FilterKind { All, Favorites, Category }
    /// <summary>
    /// A record type, so filters compare by value. CategoryId is set only for the Category kind.
    /// </summary>
    private sealed record VaultFilter(FilterKind Kind, Guid? CategoryId = null);
}
