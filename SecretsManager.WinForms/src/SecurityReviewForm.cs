/*
 * Builds a read-only findings window from a single SecurityReviewService.Analyze call over the
 * open vault session. The constructor turns the summary into an intro label of counts and a
 * two-column list with one row per finding. Rows are grouped by check type in a fixed order.
 * Escape closes the form.
 */
namespace SecretsManager.WinForms;

using SecretsManager.Core;

internal sealed class SecurityReviewForm : Form
{
    public SecurityReviewForm(VaultSession session)
    {
        Text = "Local Security Review";
        Width = 850; Height = 600; MinimumSize = new Size(680, 480);
        StartPosition = FormStartPosition.CenterParent;
        AppIcon.Apply(this);
        // The analysis runs once, against the current UTC time, so the list does not refresh while
        // the form stays open.
        var summary = SecurityReviewService.Analyze(session.Data, session.PasswordReuseKey, session.FingerprintKey, DateTimeOffset.UtcNow);
        var intro = new Label { Dock = DockStyle.Top, Height = 65, Padding = new Padding(12), Text = $"Local-only review • {summary.ReusedPasswords.Count} reused-password group(s) • {summary.CompromisedPasswords.Count} record(s) using a marked-compromised password • TOTP: {summary.RecordsWithTotp} configured / {summary.RecordsWithoutTotp} not configured\nA missing finding does not prove a password is safe." };
        var results = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
        results.Columns.Add("Finding", 230);
        results.Columns.Add("Affected records / details", 570);
        // Each reuse group becomes one row, with its record titles joined by commas, rather than
        // one row per record.
        foreach (var group in summary.ReusedPasswords) Add(results, $"{group.Records.Count} records share one password", string.Join(", ", group.Records.Select(r => r.Title)));
        foreach (var record in summary.CompromisedPasswords) Add(results, "Uses a marked-compromised password", record.Title);
        foreach (var record in summary.MissingPasswords) Add(results, "No password stored (informational)", record.Title);
        foreach (var record in summary.ShortPasswords) Add(results, "Password shorter than 12 characters", record.Title);
        foreach (var record in summary.StaleRecords) Add(results, "Not modified in over one year", record.Title);
        foreach (var record in summary.ReviewDueSoon) Add(results, "Review date due or within 30 days", record.Title);
        // This placeholder row keeps an empty result from showing as a blank list.
        if (results.Items.Count == 0) Add(results, "No review findings", "This local review found no configured checks to report. This is not a guarantee that credentials are safe.");
        // WinForms docks the control added last first, so the top label claims its strip before
        // the filling list takes the remaining space.
        Controls.Add(results); Controls.Add(intro);
    }
    /// <summary>
    /// The SubItems initializer appends the detail as the second column next to the finding text.
    /// </summary>
    private static void Add(ListView list, string finding, string detail) => list.Items.Add(new ListViewItem(finding) { SubItems = { detail } });
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Returning true marks the key as handled, so it is not processed further.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
