/*
 * Provides modal dialogs for editing vault settings, generating passwords, prompting for a text
 * value and choosing a destination category. SettingsDialog loads clamped values from a
 * VaultSettings object and writes them back into that same object only when Save passes
 * validation, so callers see the edits through the instance they passed in. The generator form
 * seeds its controls from the same settings but never writes them back; it delegates to
 * PasswordGenerator and shows a warning for any ArgumentException. The prompt and generator forms
 * clear their text boxes when disposed.
 */
namespace SecretsManager.WinForms;

internal sealed class SettingsDialog : Form
{
    private readonly SecretsManager.Core.VaultSettings _settings;
    /// <summary>
    /// These bounds match the clamps in the constructor, because setting Value outside
    /// Minimum..Maximum throws; for example, a stored AutoLockMinutes of 0 appears as 1 and is
    /// saved as 1.
    /// </summary>
    private readonly NumericUpDown _lock = new() { Minimum = 1, Maximum = 240 };
    private readonly NumericUpDown _clipboard = new() { Minimum = 5, Maximum = 300 };
    private readonly NumericUpDown _length = new() { Minimum = 8, Maximum = 128 };
    private readonly NumericUpDown _snapshots = new() { Minimum = 0, Maximum = 10 };
    private readonly CheckBox _upper = new() { Text = "Uppercase", AutoSize = true };
    private readonly CheckBox _lower = new() { Text = "Lowercase", AutoSize = true };
    private readonly CheckBox _numbers = new() { Text = "Numbers", AutoSize = true };
    private readonly CheckBox _symbols = new() { Text = "Symbols", AutoSize = true };
    private readonly CheckBox _ambiguous = new() { Text = "Exclude ambiguous characters", AutoSize = true };

    public SettingsDialog(SecretsManager.Core.VaultSettings settings)
    {
        _settings = settings; Text = "Security Settings"; Width = 490; Height = 360; StartPosition = FormStartPosition.CenterParent; AppIcon.Apply(this);
        _lock.Value = Math.Clamp(settings.AutoLockMinutes, 1, 240);
        _clipboard.Value = Math.Clamp(settings.ClipboardClearSeconds, 5, 300);
        _length.Value = Math.Clamp(settings.DefaultPasswordLength, 8, 128);
        _snapshots.Value = Math.Clamp(settings.RecoverySnapshotCount, 0, 10);
        _upper.Checked = settings.GeneratorUppercase; _lower.Checked = settings.GeneratorLowercase; _numbers.Checked = settings.GeneratorNumbers; _symbols.Checked = settings.GeneratorSymbols; _ambiguous.Checked = settings.ExcludeAmbiguous;
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(18), AutoSize = true };
        Add(table, "Auto-lock after inactivity (minutes)", _lock);
        Add(table, "Clipboard clear delay (seconds)", _clipboard);
        Add(table, "Default generated password length", _length);
        Add(table, "Encrypted recovery snapshots", _snapshots);
        var groups = new FlowLayoutPanel { AutoSize = true }; groups.Controls.AddRange([_upper, _lower, _numbers, _symbols]);
        Add(table, "Generator character groups", groups);
        Add(table, "Generator transcription safety", _ambiguous);
        var save = Theme.Button("Save settings", (_, _) =>
        {
            // Requires at least one character group; on failure nothing is written to settings and
            // the dialog stays open.
            if (!_upper.Checked && !_lower.Checked && !_numbers.Checked && !_symbols.Checked) { MessageBox.Show(this, "Select at least one generator character group."); return; }
            // Writes go to the caller's settings object, the same instance held in _settings, so
            // the change is visible without returning a copy.
            settings.AutoLockMinutes = (int)_lock.Value; settings.ClipboardClearSeconds = (int)_clipboard.Value; settings.DefaultPasswordLength = (int)_length.Value; settings.RecoverySnapshotCount = (int)_snapshots.Value;
            settings.GeneratorUppercase = _upper.Checked; settings.GeneratorLowercase = _lower.Checked; settings.GeneratorNumbers = _numbers.Checked; settings.GeneratorSymbols = _symbols.Checked; settings.ExcludeAmbiguous = _ambiguous.Checked; DialogResult = DialogResult.OK; Close();
        });
        Add(table, "", save); Controls.Add(table);
    }
    /// <summary>
    /// RowCount++ yields the old count as the new row index, so each call appends one row with the
    /// label in column 0 and the control in column 1; an empty label leaves column 0 blank for the
    /// Save button.
    /// </summary>
    private static void Add(TableLayoutPanel table, string text, Control control) { var row = table.RowCount++; table.Controls.Add(Theme.Label(text, false), 0, row); table.Controls.Add(control, 1, row); }
}
internal sealed class TextPromptForm : Form
{
    private readonly TextBox _value = new() { Width = 350 };
    /// <summary>
    /// Reads the live text box, so callers must read it before ForgetValue or disposal, both of
    /// which empty it.
    /// </summary>
    public string Value => _value.Text;
    public void ForgetValue() => _value.Clear();
    public TextPromptForm(string title, string prompt, string initial = "", bool secret = false)
    {
        Text = title; Width = 440; Height = 190; StartPosition = FormStartPosition.CenterParent; _value.Text = initial; _value.UseSystemPasswordChar = secret; AppIcon.Apply(this);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(18), WrapContents = false };
        panel.Controls.Add(Theme.Label(prompt, false)); panel.Controls.Add(_value);
        // Empty input is ignored, so an OK result always carries non-empty text; closing the
        // window any other way leaves DialogResult not OK.
        var ok = Theme.Button("OK", (_, _) => { if (_value.Text.Length == 0) return; DialogResult = DialogResult.OK; Close(); });
        panel.Controls.Add(ok); Controls.Add(panel); AcceptButton = ok;
    }
    /// <summary>
    /// Empties the text box on disposal so a typed secret does not stay in the control.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) _value.Clear(); base.Dispose(disposing); }
}
internal sealed class CategoryTargetDialog : Form
{
    private readonly ComboBox _targets = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 };
    /// <summary>
    /// Returns null both when nothing is selected and when the root item is chosen; since Choose
    /// returns OK only with a selection, OK with null means root.
    /// </summary>
    public Guid? SelectedCategoryId => (_targets.SelectedItem as Item)?.Id;
    public CategoryTargetDialog(List<SecretsManager.Core.VaultCategory> categories, Guid excludedId, string title, bool includeUncategorized)
    {
        Text = title; Width = 480; Height = 190; StartPosition = FormStartPosition.CenterParent; AppIcon.Apply(this);
        if (includeUncategorized) _targets.Items.Add(new Item(null, "Uncategorized / root"));
        // Drops the excluded category and every target for which CategoryRules.CanReparent returns
        // false, then sorts the rest by full path string, which is also the text shown.
        foreach (var category in categories.Where(c => c.Id != excludedId && SecretsManager.Core.CategoryRules.CanReparent(categories, excludedId, c.Id)).OrderBy(c => SecretsManager.Core.VaultSearch.CategoryPath(categories, c.Id)))
            _targets.Items.Add(new Item(category.Id, SecretsManager.Core.VaultSearch.CategoryPath(categories, category.Id)));
        // Preselects the first entry; with an empty list nothing is selected and Choose does
        // nothing.
        if (_targets.Items.Count > 0) _targets.SelectedIndex = 0;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(18), WrapContents = false };
        panel.Controls.Add(Theme.Label("Destination", false)); panel.Controls.Add(_targets);
        panel.Controls.Add(Theme.Button("Choose", (_, _) => { if (_targets.SelectedIndex >= 0) { DialogResult = DialogResult.OK; Close(); } }));
        Controls.Add(panel);
    }
    /// <summary>
    /// ToString supplies the ComboBox display text, while Id carries the value read back through
    /// SelectedCategoryId.
    /// </summary>
    private sealed record Item(Guid? Id, string Name)
    {
        public override string ToString() => Name;
    }
}
internal sealed class PasswordGeneratorForm : Form
{
    private readonly NumericUpDown _length = new() { Minimum = 8, Maximum = 128, Width = 80 };
    private readonly CheckBox _upper = new() { Text = "Uppercase", AutoSize = true };
    private readonly CheckBox _lower = new() { Text = "Lowercase", AutoSize = true };
    private readonly CheckBox _numbers = new() { Text = "Numbers", AutoSize = true };
    private readonly CheckBox _symbols = new() { Text = "Symbols", AutoSize = true };
    private readonly CheckBox _ambiguous = new() { Text = "Exclude ambiguous characters", AutoSize = true };
    private readonly TextBox _output = new() { ReadOnly = true, Width = 430, Font = new Font("Consolas", 11F) };
    private readonly bool _selectMode; private readonly Action<string>? _copyAction;
    public string GeneratedPassword => _output.Text;
    public PasswordGeneratorForm(SecretsManager.Core.VaultSettings settings, bool selectMode = false, Action<string>? copyAction = null)
    {
        Text = "Strong Password Generator"; Width = 570; Height = 360; StartPosition = FormStartPosition.CenterParent; BackColor = Theme.Surface; AppIcon.Apply(this);
        _selectMode = selectMode; _copyAction = copyAction;
        // Seeds controls from settings with the same clamp as SettingsDialog; edits made here are
        // never written back to settings.
        _length.Value = Math.Clamp(settings.DefaultPasswordLength, 8, 128); _upper.Checked = settings.GeneratorUppercase; _lower.Checked = settings.GeneratorLowercase; _numbers.Checked = settings.GeneratorNumbers; _symbols.Checked = settings.GeneratorSymbols; _ambiguous.Checked = settings.ExcludeAmbiguous;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(20) };
        panel.Controls.Add(Theme.Label("Password generator", true)); var lengthRow = new FlowLayoutPanel { AutoSize = true }; lengthRow.Controls.Add(Theme.Label("Length (8-128)", false)); lengthRow.Controls.Add(_length); panel.Controls.Add(lengthRow);
        var groups = new FlowLayoutPanel { AutoSize = true }; groups.Controls.AddRange([_upper, _lower, _numbers, _symbols]); panel.Controls.Add(groups); panel.Controls.Add(_ambiguous); panel.Controls.Add(_output);
        panel.Controls.Add(new Label { Text = "Excluded when enabled: Il1Oo0B8G6S5Z2|`'\";,.:{}[]()<>\u00A0", AutoSize = true, ForeColor = Color.DimGray, MaximumSize = new Size(490, 0) });
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.Add(Theme.Button("Generate", (_, _) => Generate()));
        // The Copy button is added only when a copy action is supplied, and it skips empty output.
        if (_copyAction is not null) buttons.Controls.Add(Theme.Button("Copy", (_, _) => { if (_output.Text.Length > 0) _copyAction(_output.Text); }));
        // Returns OK only when a password is present, so callers can read GeneratedPassword after
        // an OK result.
        if (selectMode) buttons.Controls.Add(Theme.Button("Use password", (_, _) => { if (_output.Text.Length > 0) { DialogResult = DialogResult.OK; Close(); } }));
        // Generating at the end of construction shows a password on open; with invalid options,
        // the warning appears instead and the output stays empty.
        panel.Controls.Add(buttons); Controls.Add(panel); Generate();
    }
    /// <summary>
    /// Only ArgumentException is caught, and on that path the output keeps its previous text.
    /// </summary>
    private void Generate() { try { _output.Text = SecretsManager.Core.PasswordGenerator.Generate(new SecretsManager.Core.PasswordGeneratorOptions((int)_length.Value, _upper.Checked, _lower.Checked, _numbers.Checked, _symbols.Checked, _ambiguous.Checked)); } catch (ArgumentException ex) { MessageBox.Show(this, ex.Message, "Generator options", MessageBoxButtons.OK, MessageBoxIcon.Warning); } }
    /// <summary>
    /// Escape closes the form with Cancel, and returning true marks the key as handled.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) { if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; } return base.ProcessCmdKey(ref msg, keyData); }
    /// <summary>
    /// Clears the generated password from the text box on disposal, so GeneratedPassword reads
    /// empty afterwards.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) _output.Clear(); base.Dispose(disposing); }
}
