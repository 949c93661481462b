/*
 * Shows the licence status in a dialog, sends each button's request to the licence service, and
 * builds that service from configuration. Every service call goes through RunAsync, which disables
 * the button row until the call ends. Display then writes the result into the single status label,
 * and the first status load runs once the form is shown. LicenseServiceFactory reads appSettings
 * into the options record and wires the HTTP client and three file stores under one local
 * application data folder. Two of those stores share one protector.
 */
using System.Configuration;
using System.Diagnostics;
using SecretsManager.Core;
using SecretsManager.Infrastructure.Licensing;
using SecretsManager.Infrastructure.Security;

namespace SecretsManager.WinForms;

/// <summary>
/// About / License: shows the licence status and runs activate, refresh, deactivate and purchase
/// through the licence service. Vault contents never take part.
/// </summary>
internal sealed class LicenseStatusForm : Form
{
    private readonly ISecretsManagerLicenseService _service;
    /// <summary>
    /// One label holds the whole report, and each Display call replaces its text. Its width is
    /// fixed at 520 so that long messages wrap.
    /// </summary>
    private readonly Label _status = new() { AutoSize = true, MinimumSize = new Size(520, 80), MaximumSize = new Size(520, 0), Margin = new Padding(3, 6, 3, 12) };
    private readonly TextBox _key = new() { Width = 360, AccessibleName = "License key" };
    private readonly TextBox _email = new() { Width = 360, AccessibleName = "Customer email (optional)" };
    private readonly FlowLayoutPanel _buttons = new() { AutoSize = true, WrapContents = true, MaximumSize = new Size(540, 0) };

    public LicenseStatusForm(ISecretsManagerLicenseService service)
    {
        _service = service;
        Text = "About / License"; Width = 600; Height = 500; StartPosition = FormStartPosition.CenterParent; BackColor = Theme.Surface; AppIcon.Apply(this);
        var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(20) };
        stack.Controls.Add(Theme.Label("Secrets Manager " + ApplicationVersion.Current, true));
        stack.Controls.Add(new Label { Text = "Free tier: up to 10 records. A paid license removes the limit. Vault contents are never sent to the licensing service.", AutoSize = true, MaximumSize = new Size(520, 0) });
        stack.Controls.Add(_status);
        stack.Controls.Add(Theme.Label("License key", false)); stack.Controls.Add(_key);
        stack.Controls.Add(Theme.Label("Customer email (optional)", false)); stack.Controls.Add(_email);
        // Activate sends the key and email text as typed, with no check here. Purchase and Close
        // never call the service, so they bypass RunAsync.
        _buttons.Controls.AddRange(new Control[]
        {
            Theme.Button("Activate", async (_, _) => await RunAsync(async () => Display(await _service.ActivateAsync(_key.Text, _email.Text)))),
            Theme.Button("Refresh", async (_, _) => await RunAsync(async () => Display(await _service.RefreshAsync()))),
            Theme.Button("Deactivate", async (_, _) => await RunAsync(async () => Display(await _service.DeactivateAsync()))),
            Theme.Button("Purchase", (_, _) => Purchase()),
            Theme.Button("Close", (_, _) => Close())
        });
        stack.Controls.Add(_buttons);
        Controls.Add(stack);
        // The first status load waits for Shown, so it runs with the window already up and the
        // buttons disabled until it ends.
        Shown += async (_, _) => await RunAsync(async () => Display(await _service.GetStatusAsync()));
    }

    /// <summary>
    /// The buttons are off while an operation runs, so a second request cannot overlap it. Local
    /// licensing files that cannot be read are reported rather than closing the program.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        _buttons.Enabled = false;
        // Only file errors become a status line; other exceptions from the operation are not
        // caught here. The form can close while the call is awaited, so the panel is re-enabled
        // only if the form still exists.
        try { await operation(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _status.Text = "Local licensing data could not be read or written."; }
        finally { if (!IsDisposed) _buttons.Enabled = true; }
    }

    private void Display(SecretsManagerLicenseOperationResult result)
    {
        // The status comes first. On failure the code is appended below it, so a refused key ends
        // with "Result code: KEY_NOT_RECOGNIZED". On success the key box is emptied, and a failure
        // without a code adds nothing.
        Display(result.Status);
        if (!result.Succeeded && result.Code is not null) _status.Text += $"\nResult code: {result.Code}";
        else if (result.Succeeded) _key.Clear();
    }

    private void Display(SecretsManagerLicenseStatus status)
    {
        if (IsDisposed) return;
        // Absent values add no line. A paid active licence with no email or expiry shows "State:
        // Active (paid)", the message, the masked key and the device. Expiry is shown as a short
        // local date.
        _status.Text = $"State: {status.State}{(status.HasPaidEntitlement ? " (paid)" : "")}\n{status.Message}"
            + (status.MaskedLicenseKey is null ? "" : $"\nLicense key: {status.MaskedLicenseKey}")
            + (status.CustomerEmail is null ? "" : $"\nEmail: {status.CustomerEmail}")
            + (status.ExpiresUtc is DateTimeOffset expires ? $"\nExpires: {expires.ToLocalTime():d}" : "")
            + (status.DeviceId is Guid device ? $"\nDevice: {device}" : "");
    }

    private void Purchase()
    {
        // Setting UseShellExecute to true lets the system open the address in the default browser
        // instead of starting it as a program.
        try { Process.Start(new ProcessStartInfo(_service.PurchaseUri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            // With no browser to open, the address is shown so it can be visited by hand.
            MessageBox.Show(this, "Open this address to purchase a license:\n" + _service.PurchaseUri.AbsoluteUri, "Purchase", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}

/// <summary>
/// Joins ProductionLicenseService to the real Infrastructure classes, with options from App.config's
/// appSettings and local files under the user's application data.
/// </summary>
internal static class LicenseServiceFactory
{
    public static ISecretsManagerLicenseService Create()
    {
        var settings = ConfigurationManager.AppSettings;
        // A blank or missing service address is passed as null, and the tests show such a service
        // reporting ClientNotConfigured and staying on the free tier.
        var service = settings["Licensing.ServiceUri"];
        // Licensing.PurchaseUri must be present and absolute, or new Uri throws here. The
        // environment falls back to Production. VerificationKeys is a semicolon list with empty
        // entries dropped and each entry trimmed, so "k1; k2;" gives two keys.
        var options = new ProductionLicenseOptions(
            string.IsNullOrWhiteSpace(service) ? null : new Uri(service),
            new Uri(settings["Licensing.PurchaseUri"]!),
            string.IsNullOrWhiteSpace(settings["Licensing.Environment"]) ? "Production" : settings["Licensing.Environment"]!,
            ApplicationVersion.Current,
            (settings["Licensing.VerificationKeys"] ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(k => k.Trim()).ToList());
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SecretsManager");
        // The cache store and the presentation store get this same protector; the device id store
        // gets none.
        var protector = new LocalDataProtector();
        return new ProductionLicenseService(
            options,
            new HttpLicensingApiClient(new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) }, options),
            new FileDeviceIdentityStore(Path.Combine(folder, "device.id")),
            new FileLicenseCacheStore(Path.Combine(folder, "license.cache"), protector),
            new FileLicensePresentationStore(Path.Combine(folder, "license.presentation"), protector));
    }
}
