namespace RssCafe.Core;

/// <summary>
/// The icon of each menu item that has one, by the item's text key: a Segoe MDL2 Assets code point, which a theme can
/// replace under the item's theme key. Theme keys put every menu icon under "Menu.": a key that already starts with
/// "Menu." is its own theme key ("Menu.NewFeed"), any other gets the prefix ("Item.Open" → "Menu.Item.Open").
/// </summary>
public static class MenuIconCatalog
{
    private static readonly Dictionary<string, int> Glyphs = new(StringComparer.Ordinal)
    {
        ["Menu.ImportFeeds"] = 0xE8B5,      // Import
        ["Menu.ExportFeeds"] = 0xEDE1,      // Export
        ["Menu.Exit"] = 0xE7E8,             // PowerButton
        ["Menu.NewFolder"] = 0xE8F4,        // NewFolder
        ["Menu.NewFeed"] = 0xE710,          // Add
        ["Menu.Rename"] = 0xE8AC,           // Rename
        ["Menu.Delete"] = 0xE74D,           // Delete
        ["Menu.Properties"] = 0xE70F,       // Edit
        ["Menu.DisableFeed"] = 0xE769,      // Pause
        ["Menu.EnableFeed"] = 0xE768,       // Play
        ["Menu.RefreshAll"] = 0xE72C,       // Refresh
        ["Menu.RefreshSelected"] = 0xE895,  // Sync
        ["Menu.MarkAllRead"] = 0xE8FB,      // Accept
        ["Menu.Themes"] = 0xE790,           // Color
        ["Menu.Cleanup"] = 0xE81C,          // History
        ["Menu.Settings"] = 0xE713,         // Settings
        ["Menu.Documentation"] = 0xE897,    // Help
        ["Menu.Website"] = 0xE774,          // Globe
        ["Menu.CheckUpdates"] = 0xE896,     // Download
        ["Menu.Debug"] = 0xEBE8,            // Bug
        ["Menu.About"] = 0xE946,            // Info
        ["Item.Open"] = 0xE8A7,             // OpenInNewWindow
        ["Item.ToggleRead"] = 0xE73A,       // CheckboxComposite
        ["Item.MarkRead"] = 0xE73E,         // CheckMark
        ["Item.MarkUnread"] = 0xE715,       // Mail
        ["Item.ToggleStar"] = 0xE734,       // FavoriteStar
        ["Tool.MarkMenuUnread"] = 0xE715,   // Mail
        ["Tool.SelectAll"] = 0xE8B3,        // SelectAll
        ["Filter.Reset"] = 0xE711,          // Cancel
        ["Tray.Open"] = 0xE80F,             // Home
        ["Tray.Latest"] = 0xE823,           // Recent
        ["Tray.MarkAllRead"] = 0xE8FB,      // Accept
    };

    /// <summary>The text keys of the items that have an icon, in the order above.</summary>
    public static IEnumerable<string> Keys => Glyphs.Keys;

    private static readonly Dictionary<string, string> ByThemeKey = Glyphs.Keys.ToDictionary(ThemeKey, k => k, StringComparer.Ordinal);

    /// <summary>The theme icon key of a menu item's text key.</summary>
    public static string ThemeKey(string menuKey) =>
        menuKey.StartsWith("Menu.", StringComparison.Ordinal) ? menuKey : "Menu." + menuKey;

    /// <summary>The item's catalogue glyph; false for an item without an icon.</summary>
    public static bool TryGetGlyph(string menuKey, out int codePoint) => Glyphs.TryGetValue(menuKey, out codePoint);

    /// <summary>The menu item's text key for a theme icon key, or null when the key is no menu icon's.</summary>
    public static string? MenuKeyFromThemeKey(string themeKey) => ByThemeKey.TryGetValue(themeKey, out var key) ? key : null;
}
