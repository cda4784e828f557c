using System.Text.Json;

namespace RssCafe;

/// <summary>Reads and writes <see cref="AppSettings"/> as a JSON file.</summary>
internal static class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>The settings in the file; a missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load(string path)
    {
        if (!File.Exists(path)) return new AppSettings();
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            ErrorLog.WriteText("Instellingen niet gelezen (" + path + "): " + ex.Message);
            return new AppSettings();
        }
    }

    /// <summary>Writes a temporary file first and then puts it in place, so a failed write never leaves half a file.
    /// Creates the folder; a failure is logged, not thrown.</summary>
    public static void Save(string path, AppSettings settings)
    {
        var temp = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, Options));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.WriteText("Instellingen niet opgeslagen (" + path + "): " + ex.Message);
        }
    }
}
