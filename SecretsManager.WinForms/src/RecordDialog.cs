/*
 * Edits one secret record in a dialog. The constructor copies every value into the controls, and
 * SaveAndClose writes them back only after the name check passes. Categories come from the
 * session's vault data and are rebuilt after the category editor reports a change. Password
 * generation, copying and category editing are handed to the generator form and to the two
 * callbacks passed in. Sensitive custom values are masked only when painted, so the grid always
 * holds the real text.
 */
using SecretsManager.Core;

namespace SecretsManager.WinForms;

/// <summary>
/// Edits every field of one record. The controls hold a working copy; the record itself is written
/// only when Save closes the dialog with OK, so Cancel leaves it exactly as it was.
/// </summary>
internal sealed class RecordDialog : Form
{
    private readonly SecretRecord _record;
    private readonly VaultSession _session;
    /// <summary>
    /// Called with the text to copy; the dialog never touches the clipboard itself.
    /// </summary>
    private readonly Action<string> _copy;
    /// <summary>
    /// Opens the category editor over this dialog, and a true result makes the category list
    /// reload.
    /// </summary>
    private readonly Func<IWin32Window, Task<bool>> _manageCategories;
    private readonly TextBox _title = new() { Dock = DockStyle.Fill, AccessibleName = "Name" };
    private readonly TextBox _username = new() { Dock = DockStyle.Fill, AccessibleName = "Username" };
    private readonly TextBox _email = new() { Dock = DockStyle.Fill, AccessibleName = "Email" };
    private readonly TextBox _password = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true, AccessibleName = "Password" };
    private readonly TextBox _website = new() { Dock = DockStyle.Fill, AccessibleName = "Website" };
    private readonly ComboBox _category = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Category" };
    private readonly CheckBox _favorite = new() { Text = "Favorite", AutoSize = true };
    private readonly TextBox _totp = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true, AccessibleName = "TOTP seed" };
    private readonly DateTimePicker _review = new() { ShowCheckBox = true, Checked = false, Format = DateTimePickerFormat.Short, AccessibleName = "Review date" };
    private readonly DataGridView _fields = new() { Dock = DockStyle.Fill, AllowUserToAddRows = true, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AccessibleName = "Custom fields" };
    private readonly Label _status = new() { AutoSize = true, ForeColor = Color.Firebrick };

    public RecordDialog(SecretRecord record, VaultSession session, Action<string> copy, Func<IWin32Window, Task<bool>> manageCategories)
    {
        _record = record; _session = session; _copy = copy; _manageCategories = manageCategories;
        // An empty title is taken as a new record, which changes only the caption.
        Text = string.IsNullOrEmpty(record.Title) ? "New Record" : "Edit Record"; Width = 640; Height = 640; MinimumSize = new Size(560, 560);
        StartPosition = FormStartPosition.CenterParent; BackColor = Theme.Surface; AppIcon.Apply(this);
        _fields.Columns.Add("Label", "Label"); _fields.Columns.Add("Value", "Value");
        _fields.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Sensitive", HeaderText = "Sensitive", FillWeight = 35 });
        // A sensitive value is shown masked; its editor still shows the real text while it is edited.
        _fields.CellFormatting += (_, e) =>
        {
            // Column 2 is the Sensitive tick, and only a boxed true masks, so an unticked or empty
            // cell shows its text. The mask keeps the length, so "abc" is drawn as three dots.
            if (e.ColumnIndex == 1 && e.Value is string value && _fields.Rows[e.RowIndex].Cells[2].Value is true) { e.Value = new string('•', value.Length); e.FormattingApplied = true; }
        };
        // A tick is committed at once and the row repainted, so the value is masked as soon as it
        // is marked sensitive.
        _fields.CurrentCellDirtyStateChanged += (_, _) => { if (_fields.CurrentCell is DataGridViewCheckBoxCell) _fields.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // Repainting the row runs CellFormatting again for its value cell. RowIndex -1 is a header
        // cell, which has no row to repaint.
        _fields.CellValueChanged += (_, e) => { if (e.RowIndex >= 0) _fields.InvalidateRow(e.RowIndex); };

        _title.Text = record.Title; _username.Text = record.Username; _email.Text = record.Email; _password.Text = record.Password;
        _website.Text = record.WebsiteUrl; _favorite.Checked = record.IsFavorite; _totp.Text = record.TotpSeed;
        // A stored review date shows as its local calendar date and ticks the picker. Without one
        // the box stays unticked and the picker's date is ignored on save.
        if (record.ReviewDateUtc is DateTimeOffset review) { _review.Value = review.LocalDateTime.Date; _review.Checked = true; }
        foreach (var field in record.CustomFields) _fields.Rows.Add(field.Label, field.Value, field.IsSensitive);
        LoadCategories(record.CategoryId);

        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(14) };
        // The columns are a 110-pixel label column, a field column taking the remaining width, and
        // an auto-sized column for each row's buttons.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        AddRow(table, "Name", _title);
        AddRow(table, "Username", _username, Theme.Button("Copy", (_, _) => _copy(_username.Text)));
        AddRow(table, "Email", _email);
        var passwordButtons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        passwordButtons.Controls.AddRange(new Control[]
        {
            Theme.Button("Show", (_, _) => _password.UseSystemPasswordChar = !_password.UseSystemPasswordChar),
            Theme.Button("Generate…", (_, _) => GeneratePassword()), Theme.Button("Copy", (_, _) => _copy(_password.Text))
        });
        AddRow(table, "Password", _password, passwordButtons);
        AddRow(table, "Website", _website);
        AddRow(table, "Category", _category, Theme.Button("Categories…", async (_, _) => await ManageCategoriesAsync()));
        AddRow(table, "", _favorite);
        AddRow(table, "TOTP seed", _totp);
        AddRow(table, "Review date", _review);
        AddRow(table, "Custom fields", new Label { Text = "Tick Sensitive to mask a value.", AutoSize = true, ForeColor = Color.DimGray }, Theme.Button("Copy field", (_, _) => CopyField()));
        // The grid gets the only percentage row, so it takes whatever height the auto-sized rows
        // leave, and it spans all three columns.
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); table.Controls.Add(_fields, 0, table.RowCount); table.SetColumnSpan(_fields, 3); table.RowCount++;
        table.Controls.Add(_status, 1, table.RowCount++);

        var save = Theme.Button("Save", (_, _) => SaveAndClose());
        var cancel = Theme.Button("Cancel", (_, _) => { DialogResult = DialogResult.Cancel; Close(); });
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10) };
        // With right-to-left flow the first control added sits at the right edge, so Save ends up
        // to the right of Cancel.
        buttons.Controls.Add(save); buttons.Controls.Add(cancel);
        Controls.Add(table); Controls.Add(buttons);
        // Esc clicks Cancel, which closes without writing anything; the tests click it through
        // this property.
        CancelButton = cancel;
    }

    private static void AddRow(TableLayoutPanel table, string label, Control control, Control? extra = null)
    {
        // Each call appends one auto-sized row, with the label in column 0, the control in column
        // 1 and any extra in column 2.
        var row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.Controls.Add(Theme.Label(label, false), 0, row); table.Controls.Add(control, 1, row);
        if (extra is not null) table.Controls.Add(extra, 2, row);
    }

    private void LoadCategories(Guid? selected)
    {
        _category.Items.Clear();
        _category.Items.Add(new CategoryItem(null, "Uncategorized"));
        var categories = _session.Data.Categories;
        // Categories are sorted by the same path text that is displayed, and the Uncategorized
        // item with a null Id stays first.
        foreach (var category in categories.OrderBy(c => VaultSearch.CategoryPath(categories, c.Id)))
            _category.Items.Add(new CategoryItem(category.Id, VaultSearch.CategoryPath(categories, category.Id)));
        // A category that no longer exists falls back to Uncategorized.
        _category.SelectedItem = _category.Items.Cast<CategoryItem>().FirstOrDefault(i => i.Id == selected) ?? _category.Items[0];
    }

    private async Task ManageCategoriesAsync()
    {
        // The choice now in the box is kept across the reload, not the record's stored one, so an
        // unsaved pick survives.
        var selected = (_category.SelectedItem as CategoryItem)?.Id;
        // The dialog can be closed while the editor is open, so the list is rebuilt only if the
        // dialog still exists.
        if (await _manageCategories(this) && !IsDisposed) LoadCategories(selected);
    }

    private void GeneratePassword()
    {
        using var generator = new PasswordGeneratorForm(_session.Data.Settings, true, _copy);
        // Only an OK result replaces the password; cancelling the generator keeps the old text.
        if (generator.ShowDialog(this) == DialogResult.OK) _password.Text = generator.GeneratedPassword;
    }

    private void CopyField()
    {
        var row = _fields.CurrentRow;
        if (row is null || row.IsNewRow) { _status.Text = "Select a custom field to copy."; return; }
        // Copies the real value, since the mask exists only in formatting. An empty cell copies an
        // empty string.
        _copy(row.Cells[1].Value as string ?? "");
    }

    private void SaveAndClose()
    {
        // A blank or whitespace-only name keeps the dialog open and writes nothing to the record.
        if (string.IsNullOrWhiteSpace(_title.Text)) { _status.Text = "Enter a name for the record."; _title.Focus(); return; }
        // Commits a cell still being edited, so text typed in the grid without leaving the cell is
        // saved too.
        _fields.EndEdit();
        // Name, website and TOTP seed are trimmed; username, email and password are kept exactly
        // as typed.
        _record.Title = _title.Text.Trim(); _record.Username = _username.Text; _record.Email = _email.Text; _record.Password = _password.Text;
        _record.WebsiteUrl = _website.Text.Trim(); _record.CategoryId = (_category.SelectedItem as CategoryItem)?.Id; _record.IsFavorite = _favorite.Checked;
        // A ticked picker stores its date at local midnight with the local offset; an unticked one
        // clears the date.
        _record.TotpSeed = _totp.Text.Trim(); _record.ReviewDateUtc = _review.Checked ? new DateTimeOffset(_review.Value.Date) : null;
        // Rows left without a label are dropped, so the grid's empty new-row line never becomes a field.
        _record.CustomFields = _fields.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow && !string.IsNullOrWhiteSpace(r.Cells[0].Value as string))
            .Select(r => new CustomField { Label = ((string)r.Cells[0].Value).Trim(), Value = r.Cells[1].Value as string ?? "", IsSensitive = r.Cells[2].Value is true })
            .ToList();
        DialogResult = DialogResult.OK; Close();
    }

    /// <summary>
    /// The copies of the secrets in the controls are cleared when the dialog goes away.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { _password.Clear(); _totp.Clear(); _fields.Rows.Clear(); } base.Dispose(disposing); }

    /// <summary>
    /// ToString supplies the text the combo box displays.
    /// </summary>
    private sealed record CategoryItem(Guid? Id, string Name) { public override string ToString() => Name; }
}
