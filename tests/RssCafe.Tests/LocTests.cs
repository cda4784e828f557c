/*
 * Exercises the static Loc tables, which is why the class joins the App collection: xUnit then
 * keeps it from running in parallel with other members of that collection. Dispose resets Loc to
 * no extra language files and Dutch after each test. The tests switch between built-in tables,
 * pick plural forms and layer a pack written to a temp folder over English.
 */
using Xunit;

namespace RssCafe.Tests;

[Collection("App")]
public class LocTests : IDisposable
{
    public void Dispose()
    {
        Loc.LoadLanguageFiles([]);
        Loc.Apply("nl");
    }

    [Fact]
    public void ApplySwitchesBetweenTheBuiltInTables()
    {
        Loc.Apply("en");
        Assert.Equal("&File", Loc.T("Menu.File"));
        Loc.Apply("nl");
        Assert.Equal("&Bestand", Loc.T("Menu.File"));
        // An unknown code leaves the culture on Dutch.
        Loc.Apply("xx");
        Assert.Equal(("nl", "&Bestand"), (Loc.Culture.Name, Loc.T("Menu.File")));
    }

    [Fact]
    public void NPicksTheFormForTheCount()
    {
        // N chooses the singular or plural text according to the count.
        Assert.Equal("1 bericht wordt verwijderd.", Loc.N("Cleanup.Count", 1));
        Assert.Equal("2 berichten worden verwijderd.", Loc.N("Cleanup.Count", 2));
    }

    [Fact]
    public void LanguagePackWinsAndMissingKeysFallBackToEnglish()
    {
        var folder = Path.Combine(Path.GetTempPath(), "rsscafe-lang-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // A minimal pack: a comment line, the code and name header lines, and a single translated
        // key.
        File.WriteAllText(Path.Combine(folder, "fr.lang"), "# Français\ncode = fr\nname = Français\nMenu.File = &Fichier\n");

        Loc.LoadLanguageFiles([folder]);
        Loc.Apply("fr");

        Assert.Contains(("fr", "Français"), Loc.AvailableLanguages());
        Assert.Equal("fr", Loc.Culture.Name);
        Assert.Equal("&Fichier", Loc.T("Menu.File"));
        // A key the pack lacks falls back to the English text, not to the Dutch default.
        Assert.Equal("2 items will be deleted.", Loc.N("Cleanup.Count", 2));
    }
}
