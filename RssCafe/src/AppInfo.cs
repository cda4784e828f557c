namespace RssCafe;

/// <summary>The program's name, version, addresses and icon.</summary>
internal static class AppInfo
{
    public const string Name = "RSS Café";

    /// <summary>Product id sent to the update server.</summary>
    public const string ProgId = "rsscafe";

    public const string WebsiteUrl = "https://www.example.com/rsscafe";

    private const string DefaultUpdateBaseUrl = "https://www.example.com/rsscafe/update";

    private static readonly Version AssemblyVersion = typeof(AppInfo).Assembly.GetName().Version ?? new Version(1, 0, 0);

    /// <summary>"1.2.3", from the assembly version.</summary>
    public static string Version { get; } = AssemblyVersion.ToString(3);

    /// <summary>For people: "1.2" when the third part is 0, else "1.2.3".</summary>
    public static string VersionDisplay { get; } = AssemblyVersion.ToString(AssemblyVersion.Build > 0 ? 3 : 2);

    /// <summary>The version as digits for the update server: 1.2.3 gives "10203".</summary>
    public static string VersionId { get; } = $"{AssemblyVersion.Major}{AssemblyVersion.Minor:00}{Math.Max(0, AssemblyVersion.Build):00}";

    /// <summary>The update server: the address in the settings when one is set, else the built-in one.</summary>
    public static string UpdateBaseUrl =>
        string.IsNullOrWhiteSpace(Program.Settings.UpdateBaseUrl) ? DefaultUpdateBaseUrl : Program.Settings.UpdateBaseUrl!.Trim();

    /// <summary>The application icon at the given size; a new instance on every call (the caller owns it).</summary>
    public static Icon LoadIcon(int size)
    {
        using Stream stream = typeof(AppInfo).Assembly.GetManifestResourceStream("RssCafe.app.ico")!;
        return new Icon(stream, size, size);
    }
}
