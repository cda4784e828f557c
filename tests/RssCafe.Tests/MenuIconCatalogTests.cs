/*
 * Checks that MenuIconCatalog maps a menu key to a theme key under the Menu. prefix and back
 * again, and that such keys have a glyph found among GlyphCatalog's codes.
 */
using RssCafe.Core;
using Xunit;

namespace RssCafe.Tests;

public class MenuIconCatalogTests
{
    [Theory]
    [InlineData("Menu.NewFeed")]
    [InlineData("Item.Open")]
    public void ThemeKey_LeadsBackToTheMenuKeyAndItsGlyphIsInTheCatalogue(string menuKey)
    {
        Assert.True(MenuIconCatalog.TryGetGlyph(menuKey, out var cp));
        Assert.StartsWith("Menu.", MenuIconCatalog.ThemeKey(menuKey));
        Assert.Equal(menuKey, MenuIconCatalog.MenuKeyFromThemeKey(MenuIconCatalog.ThemeKey(menuKey)));
        Assert.Contains(cp, GlyphCatalog.Codes.Values);
    }

    [Fact]
    public void MenuKeyFromThemeKey_IsNullForOtherThemeKeys()
    {
        // A theme key outside the Menu. prefix maps to no menu key, and a menu key without a glyph
        // makes TryGetGlyph return false.
        Assert.Null(MenuIconCatalog.MenuKeyFromThemeKey("Tool.Refresh"));
        Assert.False(MenuIconCatalog.TryGetGlyph("Menu.ShowPreview", out _));
    }
}
