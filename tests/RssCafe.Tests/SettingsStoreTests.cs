/*
 * Exercises SettingsStore on a fresh temporary path for each test, whose parent folders do not
 * exist yet. It covers a save and load round trip, and the fallback to default AppSettings when
 * the file is missing or holds broken JSON.
 */
using System.IO;
using Xunit;

namespace RssCafe.Tests;

public class SettingsStoreTests
{
    /// <summary>
    /// Each call gives a new GUID-named folder with a nested sub folder, so tests never share a
    /// file and Save has to create the whole folder chain.
    /// </summary>
    static string TempPath() => Path.Combine(Path.GetTempPath(), "rsscafe-settings-" + Guid.NewGuid().ToString("N"), "sub", "settings.json");

    [Fact]
    public void SaveThenLoadKeepsValuesAndCreatesFolder()
    {
        var path = TempPath();
        var s = new AppSettings { Language = "en", RefreshMinutes = 5, ColumnWidths = new[] { 10, 0 }, UpdateBaseUrl = "http://127.0.0.1/u" };
        s.FaviconTriedUtc[7] = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        SettingsStore.Save(path, s);
        SettingsStore.Save(path, s); // over an existing file
        var loaded = SettingsStore.Load(path);
        Assert.Equal("en", loaded.Language);
        Assert.Equal(5, loaded.RefreshMinutes);
        Assert.Equal(new[] { 10, 0 }, loaded.ColumnWidths);
        Assert.Equal("http://127.0.0.1/u", loaded.UpdateBaseUrl);
        // The loaded time is compared after ToUniversalTime, so the check holds whether Load gives
        // back UTC or local kind.
        Assert.Equal(s.FaviconTriedUtc[7], loaded.FaviconTriedUtc[7].ToUniversalTime());
        // Only settings.json may remain, so the second Save must leave no leftover temporary or
        // backup file beside it.
        Assert.Equal(new[] { "settings.json" }, Directory.GetFiles(Path.GetDirectoryName(path)!).Select(Path.GetFileName));
    }

    [Fact]
    public void MissingFileGivesDefaults()
    {
        var loaded = SettingsStore.Load(TempPath());
        Assert.Equal(new AppSettings().Language, loaded.Language);
        Assert.Equal(new AppSettings().RefreshMinutes, loaded.RefreshMinutes);
    }

    [Fact]
    public void UnreadableFileGivesDefaults()
    {
        var path = TempPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // JSON cut off right after a property name, so it cannot be parsed.
        File.WriteAllText(path, "{ \"Language\": \"en\", \"RefreshMinutes\": ");
        Assert.Equal(new AppSettings().Language, SettingsStore.Load(path).Language);
    }
}
