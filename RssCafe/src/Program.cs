namespace RssCafe;

/// <summary>Entry point: finds the settings folder, loads settings, language and theme, and runs the main window.</summary>
internal static class Program
{
    /// <summary>The folder the program runs from.</summary>
    public static string ExeDir { get; } = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>A portable copy keeps its settings beside the program: marked by a file "portable" or a folder "Settings" there.</summary>
    public static bool IsPortable { get; } =
        File.Exists(Path.Combine(ExeDir, "portable")) || Directory.Exists(Path.Combine(ExeDir, "Settings"));

    /// <summary>Settings, database, themes and logs. The environment variable RSSCAFE_DATA overrides it (tests, CI).</summary>
    public static string DataDir { get; } =
        Environment.GetEnvironmentVariable("RSSCAFE_DATA") is { Length: > 0 } custom ? Path.GetFullPath(custom)
        : IsPortable ? Path.Combine(ExeDir, "Settings")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppInfo.Name);

    public static string SettingsPath => Path.Combine(DataDir, "settings.json");

    /// <summary>The settings loaded at start; the main window edits this same instance.</summary>
    internal static AppSettings Settings { get; private set; } = new();

    [STAThread]
    private static void Main()
    {
        Directory.CreateDirectory(DataDir);
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => ErrorLog.WriteText("Onverwachte fout: " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => ErrorLog.WriteText("Onverwachte fout (programma stopt): " + e.ExceptionObject);

        Settings = SettingsStore.Load(SettingsPath);
        Loc.LoadLanguageFiles(new[] { Path.Combine(DataDir, "Languages"), Path.Combine(ExeDir, "Languages") });
        Loc.Apply(Settings.Language);
        ThemeManager.Load(Settings.ThemeId);

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(Settings));
    }
}
