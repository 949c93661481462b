using System.Text.Json;

namespace SecretsManager.WinForms;

/// <summary>
/// Window placement kept between unlocks and runs. It holds no vault data.
/// </summary>
internal sealed class DesktopPreferences
{
    public int SidebarWidth { get; set; } = 260;
    public Rectangle? WindowBounds { get; set; }
    public FormWindowState WindowState { get; set; } = FormWindowState.Normal;
}

/// <summary>
/// Keeps DesktopPreferences as JSON under the user's local application data. A missing or
/// unreadable file gives the defaults, and a failed write is ignored, since placement is a comfort.
/// </summary>
internal static class DesktopPreferencesStore
{
    internal static string PreferencesPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SecretsManager", "desktop.json");

    public static DesktopPreferences Load()
    {
        try { return File.Exists(PreferencesPath) ? JsonSerializer.Deserialize<DesktopPreferences>(File.ReadAllText(PreferencesPath)) ?? new() : new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    /// <summary>
    /// Saved bounds are used only while they still lie on a screen, so an unplugged monitor does
    /// not leave the window out of sight.
    /// </summary>
    public static void ApplyMainWindow(Form form, DesktopPreferences preferences)
    {
        if (preferences.WindowBounds is Rectangle bounds && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(bounds)))
        {
            form.StartPosition = FormStartPosition.Manual;
            form.Bounds = bounds;
        }
        if (preferences.WindowState == FormWindowState.Maximized) form.WindowState = FormWindowState.Maximized;
    }

    /// <summary>
    /// Keeps the sidebar within the split container's minimum panel sizes.
    /// </summary>
    public static int ClampSidebarWidth(int width, SplitContainer split)
    {
        var max = split.Width - split.Panel2MinSize - split.SplitterWidth;
        return Math.Max(split.Panel1MinSize, Math.Min(width, max));
    }

    public static void Save(Form form, int sidebarWidth)
    {
        var preferences = new DesktopPreferences
        {
            SidebarWidth = sidebarWidth,
            // RestoreBounds holds the normal-state bounds while the window is maximized.
            WindowBounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds,
            WindowState = form.WindowState == FormWindowState.Maximized ? FormWindowState.Maximized : FormWindowState.Normal
        };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencesPath)!);
            File.WriteAllText(PreferencesPath, JsonSerializer.Serialize(preferences));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
