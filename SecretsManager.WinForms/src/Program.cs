/*
 * Starts the desktop app by installing a single fault dialog for unhandled UI-thread exceptions
 * and startup failures, then cycling between the startup/unlock dialog and the main window. One
 * cryptography object and one file store are built up front and handed to each dialog and window,
 * and the license status is fetched once before the first dialog opens. The cycle repeats only
 * when the main window closes because a lock was requested. Cancelling the startup dialog, or
 * closing the main window without locking, ends the process.
 */
namespace SecretsManager.WinForms;

static class Program
{
    /// <summary>
    /// Holds 0 until the first fault report swaps in 1, so later faults from any thread show no
    /// second dialog.
    /// </summary>
    private static int _faultBeingReported;

    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        // CatchException sends UI-thread exceptions to ThreadException, where they are reported
        // and the app exits, instead of ending the process unreported.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            ShowUnexpectedFault(e.Exception, "UI event");
            Application.Exit();
        };

        try
        {
            RunApplication();
        }
        catch (Exception ex)
        {
            ShowUnexpectedFault(ex, "application startup");
        }
    }

    private static void RunApplication()
    {
        var crypto = new SecretsManager.Infrastructure.VaultCryptography();
        var store = new SecretsManager.Infrastructure.VaultFileStore(crypto);
        SecretsManager.Core.ISecretsManagerLicenseService licenseService = LicenseServiceFactory.Create();
        licenseService.GetStatusAsync(default).GetAwaiter().GetResult();
        while (true)
        {
            using var login = new VaultStartupForm(store, crypto, SecretsManager.Infrastructure.VaultFileStore.DefaultVaultPath);
            if (login.ShowDialog() != DialogResult.OK || login.Session is null) return;
            // Each pass gets a fresh session, disposed when the pass ends after the main window
            // has closed.
            using var session = login.Session;
            using var main = new MainForm(session, store, SecretsManager.Infrastructure.VaultFileStore.DefaultVaultPath, licenseService, null);
            Application.Run(main);
            // LockRequested set means the user locked the vault, so the startup dialog is shown
            // again for a new unlock.
            if (!main.LockRequested) break;
        }
    }

    private static void ShowUnexpectedFault(Exception exception, string phase)
    {
        if (Interlocked.Exchange(ref _faultBeingReported, 1) != 0) return;
        const string message =
            "Secrets Manager encountered an unexpected application fault and must close. " +
            "The encrypted vault was not intentionally modified. " +
            "No passwords, PINs, API keys, TOTP seeds, or decrypted vault contents were logged.\n\n" +
            "Diagnostic code: SM-UI-001";
        // Swallowing errors from MessageBox stops a failing report from raising a further
        // unhandled exception.
        try { MessageBox.Show(message, "Unexpected application fault", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
    }
}
