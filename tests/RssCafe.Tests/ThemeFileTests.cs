/*
 * Tests ThemeFile parsing of theme JSON from the Data folder copied beside the test binaries.
 * Colours, fonts and icon glyphs are read, ToJson output parses back to the same values, and bad
 * input gives null with an error text that names the problem. It also pins the text formats for
 * colours and glyphs.
 */
using RssCafe.Core;
using Xunit;

namespace RssCafe.Tests;

public class ThemeFileTests
{
    /// <summary>
    /// Theme files come from the Data folder under the test output directory.
    /// </summary>
    static string Read(string name) => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name));

    [Fact]
    public void Parse_ReadsColoursFontsAndIcons()
    {
        var theme = ThemeFile.Parse(Read("theme-good.json"), out var error);

        Assert.NotNull(theme);
        // A successful parse reports an empty error string, not null.
        Assert.Equal("", error);
        Assert.Equal(("Zomer", true), (theme!.Name, theme.IsDark));
        Assert.Equal(unchecked((int)0xFFFFFFFF), theme.GetColor("Window.Back"));
        Assert.Equal(unchecked((int)0xE62B1B12), theme.GetColor("Popup.Back"));
        // A colour key that is absent from the file gives null rather than a default.
        Assert.Null(theme.GetColor("Bar.Back"));
        Assert.Equal((9.5, true, false), (theme.Fonts["List.Item"].Size, theme.Fonts["List.Item"].Bold, theme.Fonts["List.Item"].Italic));
        Assert.True(ThemeFile.TryParseGlyph(theme.Icons["Tool.Refresh"].Glyph, out var cp));
        Assert.Equal(0xE72C, cp);
        Assert.Equal("folder.png", theme.Icons["Tree.Folder"].Image);
    }

    [Fact]
    public void ToJson_RoundTrips()
    {
        var theme = ThemeFile.Parse(Read("theme-good.json"), out _)!;

        var again = ThemeFile.Parse(ThemeFile.ToJson(theme), out var error);

        Assert.Equal("", error);
        Assert.Equal(theme.Colors, again!.Colors);
        Assert.Equal("2026-06-01 09:30", again.Created);
        Assert.Equal("Segoe UI", again.Fonts["List.Item"].Family);
        Assert.Equal("#202020", again.Icons["Tool.Refresh"].Color);
    }

    [Theory]
    [InlineData("theme-bad-color.json", "#GG0000")]
    [InlineData(null, "JSON")]
    public void Parse_GivesReadableErrorForBadFile(string? file, string mention)
    {
        // In the null case the input is JSON cut off mid-object, and the error must mention JSON.
        var theme = ThemeFile.Parse(file == null ? "{ \"name\": \"Half\", " : Read(file), out var error);

        Assert.Null(theme);
        Assert.Contains(mention, error);
    }

    [Fact]
    public void Parse_RequiresAName() => Assert.Null(ThemeFile.Parse("{ \"colors\": {} }", out _));

    [Theory]
    [InlineData("#102030", 0xFF102030u)]
    [InlineData("#80102030", 0x80102030u)]
    public void Colours_ParseAndFormat(string text, uint argb)
    {
        Assert.True(ThemeFile.TryParseColor(text, out var value));
        Assert.Equal(unchecked((int)argb), value);
        Assert.Equal(text, ThemeFile.FormatColor(value));
    }

    [Theory]
    [InlineData("E8A5", 0xE8A5)]
    [InlineData("U+E8A5", 0xE8A5)]
    [InlineData("E8G5", 0)]
    [InlineData("", 0)]
    public void TryParseGlyph_ReadsHexCodePoints(string text, int expected)
    {
        // A U+ prefix is optional. A failed parse, such as non-hex or empty text, leaves the
        // output at zero.
        Assert.Equal(expected != 0, ThemeFile.TryParseGlyph(text, out var cp));
        Assert.Equal(expected, cp);
    }
}
