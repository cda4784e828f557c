/*
 * Keeps one static table of glyph names and code points, grouped by category, and offers two views
 * of it. Categories projects the table again on each read and keeps the declared order of
 * categories and of the names within each. Codes flattens every group into one case-sensitive
 * dictionary from name to code, built once when the class is first used. Both views read the same
 * array, so a glyph added there shows up in both. Looking up an unknown name through the Codes
 * indexer throws KeyNotFoundException, which TryGetValue avoids.
 */
namespace RssCafe.Core;

/// <summary>A modest, named set of Segoe MDL2 Assets glyphs to pick theme icons from, grouped in categories
/// (each category has a display text under the key "IconCat.&lt;category&gt;"). Holds every glyph the menus and the
/// built-in themes use.</summary>
public static class GlyphCatalog
{
    /// <summary>
    /// Static initializers run in text order, so this array must stay above Codes. If it were moved
    /// below, Codes would read null and the class would fail to initialize. Names must be unique
    /// across all categories, not only within one, because ToDictionary throws on a repeated key,
    /// and that also fails initialization. Keys compare ordinally, so "Mail" and "mail" would count
    /// as two different names. The order written here is the display order that Categories yields.
    /// </summary>
    private static readonly (string Category, (string Name, int Code)[] Glyphs)[] Groups =
    [
        ("Files",
        [
            ("Document", 0xE8A5), ("Page", 0xE7C3), ("Folder", 0xE8B7), ("FolderOpen", 0xE838), ("NewFolder", 0xE8F4),
            ("OpenFile", 0xE8E5), ("Save", 0xE74E), ("Copy", 0xE8C8), ("Cut", 0xE8C6), ("Paste", 0xE77F),
            ("Import", 0xE8B5), ("Export", 0xEDE1), ("Download", 0xE896), ("Upload", 0xE898), ("Library", 0xE8F1),
            ("ReadingList", 0xE7BC), ("Dictionary", 0xE82D), ("Attach", 0xE723), ("Link", 0xE71B),
        ]),
        ("Actions",
        [
            ("Add", 0xE710), ("Remove", 0xE738), ("Delete", 0xE74D), ("Edit", 0xE70F), ("Rename", 0xE8AC),
            ("Refresh", 0xE72C), ("Sync", 0xE895), ("Stop", 0xE71A), ("Cancel", 0xE711), ("Accept", 0xE8FB),
            ("CheckMark", 0xE73E), ("Checkbox", 0xE739), ("CheckboxComposite", 0xE73A), ("SelectAll", 0xE8B3),
            ("MultiSelect", 0xE762), ("Filter", 0xE71C), ("Search", 0xE721), ("Sort", 0xE8CB), ("Zoom", 0xE71E),
            ("ZoomIn", 0xE8A3), ("ZoomOut", 0xE71F), ("Undo", 0xE7A7), ("Redo", 0xE7A6), ("Share", 0xE72D),
            ("Send", 0xE724), ("Pin", 0xE718), ("Unpin", 0xE77A), ("OpenInNewWindow", 0xE8A7), ("Settings", 0xE713),
            ("Repair", 0xE90F), ("Lock", 0xE72E), ("Unlock", 0xE785), ("FullScreen", 0xE740), ("BackToWindow", 0xE73F),
            ("PowerButton", 0xE7E8),
        ]),
        ("Navigation",
        [
            ("Home", 0xE80F), ("Back", 0xE72B), ("Forward", 0xE72A), ("ChevronUp", 0xE70E), ("ChevronDown", 0xE70D),
            ("ChevronLeft", 0xE76B), ("ChevronRight", 0xE76C), ("GlobalNavigationButton", 0xE700), ("More", 0xE712),
            ("Globe", 0xE774), ("World", 0xE909),
        ]),
        ("Media",
        [
            ("Play", 0xE768), ("Pause", 0xE769), ("Previous", 0xE892), ("Next", 0xE893), ("Shuffle", 0xE8B1),
            ("RepeatAll", 0xE8EE), ("Volume", 0xE767), ("Mute", 0xE74F), ("Audio", 0xE8D6), ("Microphone", 0xE720),
            ("Video", 0xE714), ("Camera", 0xE722), ("Photo", 0xE91B), ("SlideShow", 0xE786),
        ]),
        ("Symbols",
        [
            ("FavoriteStar", 0xE734), ("FavoriteStarFill", 0xE735), ("Heart", 0xEB51), ("HeartFill", 0xEB52),
            ("Flag", 0xE7C1), ("Tag", 0xE8EC), ("Info", 0xE946), ("Help", 0xE897), ("Unknown", 0xE9CE),
            ("Warning", 0xE7BA), ("Error", 0xE783), ("Important", 0xE8C9), ("Mail", 0xE715), ("Read", 0xE8C3), ("People", 0xE716),
            ("Contact", 0xE77B), ("Calendar", 0xE787), ("Recent", 0xE823), ("History", 0xE81C), ("Ringer", 0xEA8F),
            ("Cloud", 0xE753), ("Brightness", 0xE706), ("QuietHours", 0xE708), ("Color", 0xE790), ("Personalize", 0xE771),
            ("ReadingMode", 0xE736), ("Bug", 0xEBE8), ("Diagnostic", 0xE9D9), ("Code", 0xE943), ("CommandPrompt", 0xE756),
            ("Shield", 0xEA18),
        ]),
    ];

    /// <summary>The categories in display order, each with its glyph names.</summary>
    public static IEnumerable<(string Category, IEnumerable<string> Names)> Categories =>
        Groups.Select(g => (g.Category, g.Glyphs.Select(x => x.Name)));

    /// <summary>Glyph name → code point.</summary>
    public static IReadOnlyDictionary<string, int> Codes { get; } =
        Groups.SelectMany(g => g.Glyphs).ToDictionary(x => x.Name, x => x.Code, StringComparer.Ordinal);
}
