namespace SecretsManager.WinForms;

/// <summary>
/// What the .NET 6+ Windows Forms template generates, written out for net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>
/// The shared colours and the button and label every form builds with.
/// </summary>
internal static class Theme
{
    public static readonly Color Surface = Color.FromArgb(244, 246, 250);
    public static readonly Color Navy = Color.FromArgb(24, 39, 71);

    public static Button Button(string text, EventHandler onClick)
    {
        var button = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Navy, Padding = new Padding(4, 0, 4, 0), Margin = new Padding(3) };
        button.FlatAppearance.BorderColor = Navy;
        button.Click += onClick;
        return button;
    }

    public static Label Label(string text, bool heading) => new()
    {
        Text = text, AutoSize = true, ForeColor = Navy, Margin = new Padding(3, heading ? 6 : 8, 3, heading ? 10 : 3),
        Font = heading ? new Font(SystemFonts.MessageBoxFont.FontFamily, 14F, FontStyle.Bold) : SystemFonts.MessageBoxFont
    };
}

/// <summary>
/// No icon art ships with this build, so every window keeps the default icon.
/// </summary>
internal static class AppIcon
{
    public static void Apply(Form form) => form.ShowIcon = true;
}

internal static class ApplicationVersion
{
    public static string Current { get; } = typeof(ApplicationVersion).Assembly.GetName().Version!.ToString(3);
}
