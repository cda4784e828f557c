/*
 * Tests ThemeManager, which keeps the current theme in static state shared across the App
 * collection. For that reason Dispose deletes the user themes folder and reloads the default after
 * each test. The tests cover built-in lookup with fallback, custom theme files identified by a
 * file: id, problem reporting for broken files, and writing the example theme once.
 */
using Xunit;

namespace RssCafe.Tests;

[Collection("App")]
public class ThemeManagerTests : IDisposable
{
    public void Dispose()
    {
        if (Directory.Exists(ThemeManager.ThemesDir)) Directory.Delete(ThemeManager.ThemesDir, true);
        ThemeManager.Load(null);
    }

    [Fact]
    public void LoadSelectsABuiltInAndFallsBackToLicht()
    {
        ThemeManager.Load("donker");
        Assert.True(ThemeManager.Current.IsDark);
        Assert.Equal("donker", ThemeManager.Current.Id);

        // An unknown file id falls back to licht without being recorded as a problem, and
        // Find(null) gives the same default.
        ThemeManager.Load("file:weg");
        Assert.Equal("licht", ThemeManager.Current.Id);
        Assert.Equal("licht", ThemeManager.Find(null).Id);
        Assert.Empty(ThemeManager.Problems);
    }

    [Fact]
    public void CustomFileGetsAFileIdAndABadFileIsNamed()
    {
        Directory.CreateDirectory(ThemeManager.ThemesDir);
        var good = Path.Combine(ThemeManager.ThemesDir, "Mijn Zomer.json");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "theme-good.json"), good);
        File.WriteAllText(Path.Combine(ThemeManager.ThemesDir, "kapot.json"), "{ \"name\": ");

        // Ids ignore case, so FILE:mijn zomer finds Mijn Zomer.json. The id is stored lowercased
        // with the file: prefix, while Name comes from the JSON inside the file.
        ThemeManager.Load("FILE:mijn zomer");

        Assert.Equal(("file:mijn zomer", "Zomer", good), (ThemeManager.Current.Id, ThemeManager.Current.Name, ThemeManager.Current.FilePath));
        Assert.False(ThemeManager.Current.IsBuiltIn);
        // The broken file gives exactly one Problems entry, starting with its file name.
        Assert.StartsWith("kapot.json", Assert.Single(ThemeManager.Problems));
    }

    [Fact]
    public void EnsureExampleWritesTheExampleOnce()
    {
        var settings = new AppSettings();
        var example = Path.Combine(ThemeManager.ThemesDir, "Example theme.json");

        Assert.True(ThemeManager.EnsureExample(settings));
        Assert.True(settings.ExampleThemeWritten);
        ThemeManager.Load("file:example theme");
        Assert.Equal("file:example theme", ThemeManager.Current.Id);
        Assert.Empty(ThemeManager.Problems);

        File.Delete(example);
        // The settings flag blocks a second write, so a deleted example is not recreated.
        Assert.False(ThemeManager.EnsureExample(settings));
        Assert.False(File.Exists(example));
    }
}
