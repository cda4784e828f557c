/*
 * Loads language packs from the Data/Lang test folder and from a folder that does not exist. It
 * expects one good German pack whose header keys stay out of the string table, a value holding a
 * real line break, and one problem entry naming the broken file.
 */
using RssCafe.Core;
using Xunit;

namespace RssCafe.Tests;

public class LanguagePackTests
{
    [Fact]
    public void LoadFolders_ReadsGoodPackAndNamesBadFile()
    {
        var problems = new List<string>();
        var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Lang");

        // The missing folder adds no problem entry; only the bad file does, as the Single check
        // below requires.
        var packs = LanguagePack.LoadFolders([folder, Path.Combine(folder, "missing")], problems).ToList();

        var pack = Assert.Single(packs);
        Assert.Equal(("de", "Deutsch"), (pack.Code, pack.Name));
        Assert.Equal("&Datei", pack.Strings["Menu.File"]);
        Assert.Equal("Eine neue Version ist da.\nJetzt herunterladen?", pack.Strings["Update.PopupDefault"]);
        Assert.False(pack.Strings.ContainsKey("code"));
        Assert.Contains("kapot.lang", Assert.Single(problems));
    }
}
