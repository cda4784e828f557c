namespace RssCafe;

/// <summary>What the theme preview shows; Overview (the default) shows a bit of everything.</summary>
internal enum PreviewMode
{
    Overview,
    Tree,
    List,
    Reading,
    Bars,
    BarsFilters,
    Popup,
    Menu,
}
