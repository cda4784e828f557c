/*
 * Paints a static mock-up of parts of the application window using the colours, fonts and icons of
 * the theme being edited. Assigning Theme, HighlightKey or Mode invalidates the control. OnPaint
 * then stores the Graphics and a set of per-paint fonts in fields and dispatches on Mode to one
 * Draw method. Every Draw helper reads those fields and Col, so they only work inside OnPaint. The
 * overview scene combines the menu bar, toolbar, status bar, tree, list and reading pane. Menu
 * mode picks a layout from MenuLayouts that contains the highlighted key.
 */
using System.ComponentModel;
#pragma warning disable CA1416 // GDI drawing is Windows-only; this control only draws there (and compiles anywhere)

namespace RssCafe;

/// <summary>Draws a small, static preview of the main window, the reading view, the popup or a menu, using the theme
/// that is currently being edited. When the controller sets <see cref="HighlightKey"/>, the matching menu item is drawn
/// in its hover colours.</summary>
sealed class ThemePreview : Control
{
    /// <summary>
    /// Every Txt call uses these flags: one vertically centred line, an ellipsis when the text is
    /// too wide, and '&amp;' drawn literally instead of as a mnemonic underline.
    /// </summary>
    const TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
        TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

    public ThemePreview()
    {
        // All geometry is computed from Width and Height, so the whole control must repaint on
        // resize. Double buffering keeps those full repaints from flickering.
        DoubleBuffered = true;
        ResizeRedraw = true;
        // With UserPaint and AllPaintingInWmPaint, the background is not erased separately.
        // OnPaint's Clear does that job.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public RssCafe.Core.Theme Theme
    {
        get => _theme;
        // Unlike the other two properties, this setter invalidates even when the same instance is
        // assigned again. Reassigning the theme being edited therefore always triggers a repaint.
        set { _theme = value; Invalidate(); }
    }

    /// <summary>Theme key of the menu item to draw in its hover colours, or <c>null</c>.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string HighlightKey
    {
        get => _highlightKey;
        // Repaints only when the key actually changes. Setting the same key again does nothing.
        set { if (_highlightKey != value) { _highlightKey = value; Invalidate(); } }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public PreviewMode Mode
    {
        get => _mode;
        set { if (_mode != value) { _mode = value; Invalidate(); } }
    }

    /// <summary>
    /// Starts with a fresh theme that has only a name, so Col has a theme to look up before Theme
    /// is ever assigned.
    /// </summary>
    RssCafe.Core.Theme _theme = new() { Name = "Licht" };
    PreviewMode _mode;
    string? _highlightKey;

    /// <summary>
    /// Every colour in the preview goes through ThemeDefaults.Effective with a theme key. Unset
    /// keys therefore appear with whatever that method resolves.
    /// </summary>
    Color Col(string key) => ThemeDefaults.Effective(_theme, key);

    /// <summary>
    /// These fields are assigned at the start of each OnPaint. All fonts except _base are disposed
    /// by the using declarations when OnPaint returns, so the fields are only meaningful during a
    /// paint.
    /// </summary>
    Graphics _g = null!;
    Font _base = null!, _tree = null!, _list = null!, _bold = null!, _small = null!;

    void Txt(string text, Font font, Rectangle r, Color color, TextFormatFlags extra = TextFormatFlags.Default)
    {
        // Widths are often derived by subtraction, for example row.Width - 16. On a small control
        // they can reach zero or go negative, and such calls are skipped.
        if (r.Width <= 0 || r.Height <= 0) return;
        TextRenderer.DrawText(_g, text, font, r, color, Flags | extra);
    }

    void Fill(Rectangle r, Color c)
    {
        using var brush = new SolidBrush(c);
        _g.FillRectangle(brush, r);
    }

    void Line(int x1, int y1, int x2, int y2, Color c)
    {
        using var pen = new Pen(c);
        _g.DrawLine(pen, x1, y1, x2, y2);
    }

    void Frame(Rectangle r, Color c)
    {
        using var pen = new Pen(c);
        // DrawRectangle outlines a box one pixel wider and taller than its size, so subtracting 1
        // keeps the frame inside r.
        _g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
    }

    void Icon(string key, Rectangle r)
    {
        // The icon is requested at the smaller side of r, but never below 8 pixels. When the theme
        // yields no bitmap, an outlined box in the bar text colour stands in for it.
        using var bmp = ThemeManager.Icon(_theme, key, Math.Max(8, Math.Min(r.Width, r.Height)));
        if (bmp is not null) _g.DrawImage(bmp, r);
        else Frame(r, Col("Bar.Text"));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        _g = e.Graphics;
        _g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        _base = Font;
        // Cloning when the theme has no font gives the using declaration a copy to dispose, so the
        // control's own Font is never disposed.
        using var tree = ThemeManager.FontFor(_theme, "Tree.Item", Font) ?? (Font)Font.Clone();
        using var list = ThemeManager.FontFor(_theme, "List.Item", Font) ?? (Font)Font.Clone();
        using var bold = new Font(Font, FontStyle.Bold);
        // The small font is 85% of the control font's point size, so a 9 pt font gives about 7.65
        // pt.
        using var small = new Font(Font.FontFamily, Font.SizeInPoints * 0.85f);
        _tree = tree; _list = list; _bold = bold; _small = small;

        _g.Clear(SystemColors.Control);
        var area = new Rectangle(0, 0, Width, Height);
        _g.SetClip(area);

        switch (_mode)
        {
            case PreviewMode.Tree: DrawTree(area); break;
            case PreviewMode.List: DrawList(area); break;
            case PreviewMode.Reading: DrawReading(area); break;
            case PreviewMode.Bars:
            // Both modes share DrawBars, which reads _mode itself to decide whether the filter
            // popup or the Extra menu is open.
            case PreviewMode.BarsFilters: DrawBars(area); break;
            case PreviewMode.Popup: DrawPopup(area); break;
            case PreviewMode.Menu: DrawMenuPreview(area); break;
            // Covers PreviewMode values not listed above, which get the full window overview.
            default: DrawOverview(area); break;
        }

        // The outer border is drawn last, so no scene can paint over it.
        Frame(area, SystemColors.ControlDark);
    }

    /// <summary>
    /// Titles are laid out left to right. Each cell is the text width plus 12 pixels, and the text
    /// is inset by 6. When extraOpen is set, the fourth title (index 3) is drawn as the open one.
    /// </summary>
    void DrawMenuBar(Rectangle r, bool extraOpen = true)
    {
        Fill(r, Col("Bar.Back"));
        int x = r.X + 6;
        string[] titles = { "Bestand", "Bewerken", "Beeld", "Extra", "Help" };
        for (int i = 0; i < titles.Length; i++)
        {
            int w = TextRenderer.MeasureText(titles[i], _base).Width + 12;
            var t = new Rectangle(x, r.Y + 1, w, r.Height - 2);
            if (i == 3 && extraOpen) { Fill(t, Col("Bar.Hover")); Frame(t, Col("Bar.Border")); }
            Txt(titles[i], _base, new Rectangle(t.X + 6, t.Y, t.Width - 6, t.Height), Col("Bar.Text"));
            x += w;
        }
    }

    /// <summary>
    /// Draws five tool icons, a highlighted Filters button and a search box that takes the
    /// remaining width. It returns the Filters rectangle so the caller can hang a popup from it. At
    /// a height of 34, the icons are 22 pixels with 10-pixel gaps, so the button starts at x + 8 +
    /// 5 × 32 = 168.
    /// </summary>
    Rectangle DrawToolbar(Rectangle r)
    {
        Fill(r, Col("Bar.Back"));
        int iconSize = Math.Max(12, r.Height - 12);
        int x = r.X + 8;
        foreach (var key in new[] { "Tool.NewFolder", "Tool.NewFeed", "Tool.MarkRead", "Tool.Refresh", "Tool.Stop" })
        {
            Icon(key, new Rectangle(x, r.Y + (r.Height - iconSize) / 2, iconSize, iconSize)); x += iconSize + 10;
        }
        var filter = new Rectangle(x, r.Y + 3, iconSize + TextRenderer.MeasureText("Filters", _base).Width + 18, r.Height - 6);
        Fill(filter, Col("Bar.Hover")); Frame(filter, Col("Bar.Border"));
        Icon("Tool.FiltersActive", new Rectangle(filter.X + 6, r.Y + (r.Height - iconSize) / 2, iconSize, iconSize));
        Txt("Filters", _base, new Rectangle(filter.X + iconSize + 10, filter.Y, filter.Width - iconSize - 12, filter.Height), Col("Bar.Text"));
        x = filter.Right + 10;
        var searchBox = new Rectangle(x, r.Y + 4, Math.Max(40, r.Right - x - 8), r.Height - 8);
        // The width is clamped to at least 40, but the box is drawn only when it is wider than 40.
        // When 40 pixels or less remain after the button, the search box is left out entirely.
        if (searchBox.Width > 40)
        {
            Fill(searchBox, Col("Window.Back")); Frame(searchBox, Col("Window.Rule"));
            Txt("Zoeken…", _base, new Rectangle(searchBox.X + 6, searchBox.Y, searchBox.Width - 8, searchBox.Height), Blend(Col("Window.Text"), Col("Window.Back")));
        }
        return filter;
    }

    /// <summary>
    /// Averages each RGB channel and drops alpha, giving an opaque colour halfway between the two.
    /// Black and white give (127, 127, 127). It is used for muted and disabled text.
    /// </summary>
    static Color Blend(Color a, Color b) => Color.FromArgb((a.R + b.R) / 2, (a.G + b.G) / 2, (a.B + b.B) / 2);

    void DrawMenuPreview(Rectangle r)
    {
        Fill(r, Col("Window.Back"));
        // The highlight arrives as a theme key and is mapped to a menu key. The enable-feed item
        // is searched under its disable-feed key, because the layouts list only that one.
        var highlight = _highlightKey is null ? null : RssCafe.Core.MenuIconCatalog.MenuKeyFromThemeKey(_highlightKey);
        var lookup = highlight == "Menu.EnableFeed" ? "Menu.DisableFeed" : highlight ?? string.Empty;
        int index = Array.FindIndex(MenuLayouts, l => l.Items.Contains(lookup));
        // With no highlight, or a key that no layout contains, the Menu.Feeds layout at index 1 is
        // shown.
        if (index < 0) index = 1;
        var layout = MenuLayouts[index];

        var bar = new Rectangle(r.X, r.Y, r.Width, _base.Height + 8);
        Fill(bar, Col("Bar.Back"));
        int x = bar.X + 6, hoverX = bar.X + 6;
        for (int i = 0; i < BarTitles.Length; i++)
        {
            // Titles are translated from their keys, with '&' mnemonic markers removed. hoverX
            // records where the open title starts so the menu can drop beneath it.
            string title = Loc.T(BarTitles[i]).Replace("&", "");
            int w = TextRenderer.MeasureText(title, _base).Width + 12;
            var cell = new Rectangle(x, bar.Y + 1, w, bar.Height - 2);
            // Context and tray layouts have a null Title, which matches none of BarTitles. For
            // them no bar title is highlighted and hoverX keeps its starting value.
            if (BarTitles[i] == layout.Title) { Fill(cell, Col("Bar.Hover")); Frame(cell, Col("Bar.Border")); hoverX = cell.X; }
            Txt(title, _base, new Rectangle(cell.X + 6, cell.Y, cell.Width - 6, cell.Height), Col("Bar.Text"));
            x += w;
        }

        // Rows are at least 24 pixels tall and separators 9. The icon is at most 16 pixels and
        // leaves at least 4 pixels above and below.
        int rowH = Math.Max(_base.Height + 10, 24), sepH = 9;
        int icon = Math.Min(16, rowH - 8);
        int labelW = 0;
        // Measures the widest translated label. It swaps in the enable-feed text exactly as the
        // drawing loop does, so the width fits the label actually shown.
        foreach (var key in layout.Items.Where(k => k != "-"))
            labelW = Math.Max(labelW, TextRenderer.MeasureText(Loc.T(key == "Menu.DisableFeed" && highlight == "Menu.EnableFeed" ? "Menu.EnableFeed" : key).Replace("&", ""), _base).Width);
        int menuWidth = Math.Min(r.Width - 12, labelW + icon + 48);
        // With rows of 24, the File layout of three items and one separator is 3 × 24 + 9 + 6 = 87
        // pixels tall.
        int menuHeight = layout.Items.Sum(k => k == "-" ? sepH : rowH) + 6;

        var anchor = new Point(hoverX, bar.Bottom);
        bool above = false;
        // For context and tray layouts, the surrounding scene is drawn first and supplies the
        // anchor. When above is true, the menu's bottom edge sits at the anchor.
        if (layout.Title is null) anchor = DrawMenuEnvironment(r, bar, layout.Environment, menuWidth, menuHeight, out above);
        // The left edge is pulled back so the menu ends 4 pixels inside the right edge, but never
        // moved left of r.X. With r.Right 400, a width of 200 and anchor X 300, the menu starts at
        // 196.
        var menu = new Rectangle(Math.Min(anchor.X, Math.Max(r.X, r.Right - menuWidth - 4)), above ? anchor.Y - menuHeight : anchor.Y,
            menuWidth, menuHeight);
        Fill(menu, Col("Bar.Back")); Frame(menu, Col("Bar.Border"));

        // Items that have no catalogue glyph are drawn in the blended, disabled-looking colour.
        Color enabled = Col("Bar.Text"), disabled = Blend(Col("Bar.Text"), Col("Bar.Back"));
        int y = menu.Y + 3;
        foreach (var key in layout.Items)
        {
            // A separator is a one-pixel line across the middle of its 9-pixel slot, inset by 8 on
            // both sides.
            if (key == "-") { Line(menu.X + 8, y + sepH / 2, menu.Right - 8, y + sepH / 2, Col("Bar.Border")); y += sepH; continue; }
            string itemKey = key == "Menu.DisableFeed" && highlight == "Menu.EnableFeed" ? "Menu.EnableFeed" : key;
            bool hasIcon = RssCafe.Core.MenuIconCatalog.TryGetGlyph(itemKey, out var glyph);
            var item = new Rectangle(menu.X + 2, y, menu.Width - 4, rowH);
            if (itemKey == highlight) { Fill(item, Col("Bar.Hover")); Frame(item, Col("Bar.Border")); }
            if (hasIcon)
            {
                var ir = new Rectangle(item.X + 8, item.Y + (item.Height - icon) / 2, icon, icon);
                // A theme icon is used when the theme supplies one. Otherwise a glyph is generated
                // in the enabled text colour, and whichever bitmap results is disposed after
                // drawing.
                using var bmp = ThemeManager.Icon(_theme, RssCafe.Core.MenuIconCatalog.ThemeKey(itemKey), icon) ?? IconFactory.Glyph(icon, glyph, enabled);
                if (bmp is not null) _g.DrawImage(bmp, ir);
            }
            Txt(Loc.T(itemKey).Replace("&", ""), _base, new Rectangle(item.X + icon + 18, item.Y, item.Width - icon - 22, item.Height),
                hasIcon ? enabled : disabled);
            y += rowH;
        }
    }

    /// <summary>
    /// Draws the scene around a context menu and returns the point the menu hangs from. "Item"
    /// draws article rows, "Tool.MarkRead" draws a toolbar with a split button, and any other kind
    /// draws a taskbar strip with the menu opening upward.
    /// </summary>
    Point DrawMenuEnvironment(Rectangle r, Rectangle bar, string? kind, int menuWidth, int menuHeight, out bool above)
    {
        above = false;
        var listText = Col("List.Text");
        var muted = Blend(Col("Window.Text"), Col("Window.Back"));
        if (kind == "Item")
        {
            string[] titles = ["Bilal Wahib en Sophie Keizer in het geheim getrouwd", "Suzan & Freek te gast bij uitblinkerslunch",
                "Star Trek-acteur Walter Koenig overleden", "Schrijver Herman Koch heeft ziekte van Parkinson",
                "Chris Brown ontloopt directe gevangenisstraf"];
            int rh = _list.Height + 6, yy = bar.Bottom + 6;
            var highlighted = Rectangle.Empty;
            for (int i = 0; i < titles.Length; i++)
            {
                var row = new Rectangle(r.X + 4, yy, r.Width - 8, rh);
                // The second row shows as selected, using the system highlight colour blended
                // halfway into the window background.
                if (i == 1) { Fill(row, Blend(Col("Window.Back"), SystemColors.Highlight)); highlighted = row; }
                Txt(titles[i], _list, new Rectangle(row.X + 8, row.Y, row.Width - 16, row.Height), i == 1 ? listText : Blend(listText, Col("Window.Back")));
                yy += rh;
            }
            // The anchor is a third of the width, capped at 220, and 4 pixels above the selected
            // row's bottom. The menu therefore overlaps that row.
            return new Point(r.X + Math.Min(r.Width / 3, 220), highlighted.Bottom - 4);
        }
        if (kind == "Tool.MarkRead")
        {
            var toolbar = new Rectangle(r.X, bar.Bottom, r.Width, Math.Max(34, _base.Height * 2 + 4));
            Fill(toolbar, Col("Bar.Back")); Line(toolbar.X, toolbar.Bottom - 1, toolbar.Right, toolbar.Bottom - 1, Col("Bar.Border"));
            string label = Loc.T("Tool.MarkRead").Replace("&", "");
            int size = Math.Max(12, toolbar.Height - 14);
            int width = size + TextRenderer.MeasureText(label, _base).Width + 40;
            var button = new Rectangle(toolbar.X + 8, toolbar.Y + 3, width, toolbar.Height - 6);
            Fill(button, Col("Bar.Hover")); Frame(button, Col("Bar.Border"));
            Icon("Tool.MarkRead", new Rectangle(button.X + 6, toolbar.Y + (toolbar.Height - size) / 2, size, size));
            Txt(label, _base, new Rectangle(button.X + size + 12, button.Y, button.Width - size - 30, button.Height), Col("Bar.Text"));
            Txt("▾", _base, new Rectangle(button.Right - 18, button.Y, 14, button.Height), Col("Bar.Text"));
            // Clears the area below the toolbar. The menu drawn afterwards then sits over plain
            // window background.
            Fill(new Rectangle(r.X, toolbar.Bottom, r.Width, r.Bottom - toolbar.Bottom), Col("Window.Back"));
            return new Point(button.X, toolbar.Bottom - 1);
        }
        int taskbar = Math.Max(30, _base.Height + 14);
        var strip = new Rectangle(r.X, r.Bottom - taskbar, r.Width, taskbar);
        Color back = Col("Bar.Back");
        // Darkens each Bar.Back channel to three quarters. A channel of 200 becomes 150.
        Color taskbarColour = Color.FromArgb(back.R * 3 / 4, back.G * 3 / 4, back.B * 3 / 4);
        Fill(strip, taskbarColour);
        Line(strip.X, strip.Y, strip.Right, strip.Y, Col("Bar.Border"));
        int iconSize = taskbar - 12;
        // The application icon sits at the right end. The loop below steps left by iconSize + 8 to
        // draw three outlined circles as other tray icons.
        int tx = strip.Right - 12 - iconSize;
        using (var ico = AppInfo.LoadIcon(32)) _g.DrawIcon(ico, new Rectangle(tx, strip.Y + 6, iconSize, iconSize));
        for (int i = 0; i < 3; i++)
        {
            tx -= iconSize + 8;
            int cx = tx + 3, cy = strip.Y + 9, cs = iconSize - 6;
            using var pen = new Pen(muted);
            _g.DrawEllipse(pen, cx, cy, cs, cs);
        }
        above = true;
        // Places the menu so its right edge is 8 pixels inside the strip and its bottom is 4
        // pixels above the strip.
        return new Point(strip.Right - menuWidth - 8, strip.Y - 4);
    }

    void DrawStatusBar(Rectangle r)
    {
        Fill(r, Col("Bar.Back")); Line(r.X, r.Y, r.Right, r.Y, Col("Bar.Border"));
        int iconSize = Math.Max(10, r.Height - 8);
        // The spinner and stop images come from the theme when available. Otherwise they are
        // generated in the Status.Spin and Status.Stop colours.
        using (var spin = ThemeManager.Icon(_theme, "Status.Spin", iconSize) ?? SpinnerIcons.Arrow(iconSize, 45, Col("Status.Spin")))
            _g.DrawImage(spin, r.X + 6, r.Y + (r.Height - iconSize) / 2, iconSize, iconSize);
        using (var stop = ThemeManager.Icon(_theme, "Status.Stop", iconSize) ?? SpinnerIcons.Stop(iconSize, Col("Status.Stop")))
            _g.DrawImage(stop, r.X + 8 + iconSize, r.Y + (r.Height - iconSize) / 2, iconSize, iconSize);
        Txt("Ververst om 09:41", _small, new Rectangle(r.X + 16 + iconSize * 2, r.Y, r.Width / 2, r.Height), Col("Bar.Text"));
        var msg = "2 feeds met fout";
        int warnW = TextRenderer.MeasureText(msg, _small).Width;
        int warnX = r.Right - warnW - iconSize - 16;
        // The warning is shown only when it can start right of the bar's midpoint. On narrow bars
        // it is dropped rather than overlapping the refresh text.
        if (warnX > r.X + r.Width / 2)
        {
            Icon("Status.Warning", new Rectangle(warnX, r.Y + (r.Height - iconSize) / 2, iconSize, iconSize));
            Txt(msg, _small, new Rectangle(warnX + iconSize + 4, r.Y, warnW + 6, r.Height), Col("Bar.Text"));
        }
    }

    /// <summary>
    /// Rows stop as soon as the next one would pass the bottom. Each level indents by icon + 8,
    /// folders get the theme folder icon, and feeds get a filled square. Because DrawOverview
    /// passes a sub-rectangle, the clip is reset to the whole control at the end.
    /// </summary>
    void DrawTree(Rectangle r)
    {
        Fill(r, Col("Window.Back"));
        _g.SetClip(r);
        int rowH = _tree.Height + 8;
        Color text = Col("Tree.Text");
        (string Name, int Level, bool Folder, bool Unread, bool Selected)[] rows =
        {
            ("Nieuws", 0, true, false, false), ("NU.nl (3)", 1, false, true, false), ("Tweakers", 1, false, false, true),
            ("Technologie", 0, true, false, false), ("Ars Technica (12)", 1, false, true, false), ("The Verge", 1, false, false, false),
            ("Hobby", 0, true, false, false)
        };
        int y = r.Y + 4, icon = Math.Max(12, _tree.Height);
        foreach (var row in rows)
        {
            if (y + rowH > r.Bottom) break;
            var rowRect = new Rectangle(r.X + 2, y, r.Width - 4, rowH);
            Color rowText = text;
            if (row.Selected) { Fill(rowRect, SystemColors.Highlight); rowText = SystemColors.HighlightText; }
            int indent = r.X + 8 + row.Level * (icon + 8);
            if (row.Folder) Icon("Tree.Folder", new Rectangle(indent, y + (rowH - icon) / 2, icon, icon));
            else Fill(new Rectangle(indent + 1, y + (rowH - icon) / 2 + 1, icon - 2, icon - 2), Blend(rowText, Col("Window.Back")));
            // A new font is created per row and disposed at the end of the iteration. Non-bold
            // rows use a clone so that _tree itself is not disposed.
            using var rowFont = row.Unread ? new Font(_tree, FontStyle.Bold) : (Font)_tree.Clone();
            Txt(row.Name, rowFont, new Rectangle(indent + icon + 6, y, rowRect.Right - indent - icon - 8, rowH), rowText);
            y += rowH;
        }
        _g.SetClip(new Rectangle(0, 0, Width, Height));
    }

    void DrawList(Rectangle r)
    {
        Fill(r, Col("Window.Back"));
        _g.SetClip(r);
        int headerH = _base.Height + 8;
        var header = new Rectangle(r.X, r.Y, r.Width, headerH);
        Fill(header, Col("Bar.Back"));
        Line(header.X, header.Bottom - 1, header.Right, header.Bottom - 1, Col("Window.Rule"));
        // The title column takes 56% of the width, the feed column 22%, and the date the rest. A
        // width of 500 gives 280, 110 and 110.
        int c1 = (int)(r.Width * 0.56), c2 = (int)(r.Width * 0.22);
        Txt("Titel", _base, new Rectangle(r.X + 8, r.Y, c1 - 8, headerH), Col("Bar.Text"));
        Txt("Feed", _base, new Rectangle(r.X + c1 + 8, r.Y, c2 - 8, headerH), Col("Bar.Text"));
        Txt("Datum", _base, new Rectangle(r.X + c1 + c2 + 8, r.Y, r.Width - c1 - c2 - 8, headerH), Col("Bar.Text"));

        int rowH = _list.Height + 8, rowTop = r.Y + headerH;
        (string Title, string Feed, string Date, bool Unread, bool Selected)[] rows =
        {
            ("Nieuwe versie van de browser uitgebracht", "Tweakers", "09:41", true, false),
            ("Gemeente past parkeerbeleid aan", "NU.nl", "09:30", true, true),
            ("Review: de nieuwste zuinige telefoon", "Tweakers", "08:15", false, false),
            ("Weekoverzicht: wat je gemist hebt", "NU.nl", "gisteren", false, false),
            ("Zo bouw je zelf een kleine server", "Ars Technica", "gisteren", false, false),
            ("Kabinet presenteert nieuwe plannen", "NU.nl", "2 dagen", false, false)
        };
        int y = rowTop;
        Color textCol = Col("List.Text");
        foreach (var row in rows)
        {
            if (y + rowH > r.Bottom) break;
            var rowRect = new Rectangle(r.X, y, r.Width, rowH);
            Color tc = textCol, dc = textCol;
            if (row.Selected) { Fill(rowRect, SystemColors.Highlight); tc = dc = SystemColors.HighlightText; }
            using var rowFont = row.Unread ? new Font(_list, FontStyle.Bold) : (Font)_list.Clone();
            if (row.Unread)
            {
                // The dot is a third of the row height, at least 6 pixels. Anti-aliasing is
                // switched on just for this ellipse and back off afterwards, so other drawing
                // stays unsmoothed.
                int dot = Math.Max(6, rowH / 3);
                using (var dotBrush = new SolidBrush(Col("List.NewDot")))
                {
                    _g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    _g.FillEllipse(dotBrush, r.X + 8, y + (rowH - dot) / 2, dot, dot);
                    _g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                }
            }
            // The dot's width is reserved on every row, so titles line up whether a row is unread
            // or not.
            int titleX = r.X + 8 + Math.Max(6, rowH / 3) + 6;
            Txt(row.Title, rowFont, new Rectangle(titleX, y, c1 - 12 - Math.Max(6, rowH / 3) - 6, rowH), tc);
            Txt(row.Feed, _list, new Rectangle(r.X + c1 + 8, y, c2 - 12, rowH), dc);
            Txt(row.Date, _list, new Rectangle(r.X + c1 + c2 + 8, y, r.Width - c1 - c2 - 12, rowH), dc);
            if (row.Unread)
                Txt("★", _list, new Rectangle(r.Right - 24, y, 20, rowH), Col("List.Star"));
            y += rowH;
        }
        _g.SetClip(new Rectangle(0, 0, Width, Height));
    }

    void DrawReading(Rectangle r)
    {
        Fill(r, Col("Window.Back"));
        _g.SetClip(r);
        int m = 10, textW = r.Width - m * 2;
        int y = r.Y + 8;
        int titleH = _bold.Height + 4;
        Txt("Gemeente past parkeerbeleid aan", _bold, new Rectangle(r.X + m, y, textW, titleH), Col("View.Title"));
        y += titleH;
        Txt("NU.nl · vandaag 09:30", _small, new Rectangle(r.X + m, y, textW, _small.Height + 4), Col("Window.Muted"));
        y += _small.Height + 6;
        Line(r.X + m, y, r.X + m + textW, y, Col("View.Rule"));
        y += 6;
        int bodyH = r.Bottom - y - 4;
        // The body is drawn only when at least one line of the base font fits below the rule.
        // Unlike Txt, it wraps words over several lines.
        if (y < r.Bottom - _base.Height)
        {
            TextRenderer.DrawText(_g,
                "De gemeenteraad heeft besloten het parkeerbeleid in het centrum aan te passen. " +
                "Dit is een voorbeeldtekst om het thema te beoordelen. Zo zie je direct hoe de titel, " +
                "de gewone tekst, de metagegevens en de scheidingslijn eruitzien.",
                _base, new Rectangle(r.X + m, y, textW, bodyH), Col("Window.Text"),
                TextFormatFlags.NoPadding | TextFormatFlags.WordBreak);
        }
        _g.SetClip(new Rectangle(0, 0, Width, Height));
    }

    void DrawBars(Rectangle r)
    {
        // In filter mode the Extra title stays closed and the popup hangs from the Filters button.
        // Otherwise the Extra menu is open with two entries.
        bool filtersOpen = _mode == PreviewMode.BarsFilters;
        int barH = _base.Height + 8, toolH = Math.Max(34, _base.Height * 2 + 4), statH = _small.Height + 10;
        DrawMenuBar(new Rectangle(r.X, r.Y, r.Width, barH), filtersOpen is false);
        var filter = DrawToolbar(new Rectangle(r.X, r.Y + barH, r.Width, toolH));
        int body = r.Y + barH + toolH;
        Fill(new Rectangle(r.X, body, r.Width, r.Height - barH - toolH), Col("Window.Back"));
        string[] items = filtersOpen
            ? new[] { "Alles", "Ongelezen", "Gelezen", "Vandaag", "Laatste 7 dagen" }
            : new[] { "Thema's…", "Instellingen…" };
        // Without filters the popup hangs under the Extra title, found by measuring the three
        // titles before it with the menu bar's 12 pixels of padding each.
        int popW = _base.Height * 9, x = filtersOpen ? filter.X : r.X + 6 + new[] { "Bestand", "Bewerken", "Beeld" }.Sum(t => TextRenderer.MeasureText(t, _base).Width + 12);
        // The filter popup starts 2 pixels above the toolbar's bottom so it overlaps the button
        // edge. The Extra menu starts right under the menu bar.
        int y = filtersOpen ? r.Y + barH + toolH - 2 : r.Y + barH;
        // The popup is nine font heights wide and is pulled left to stay 4 pixels inside the right
        // edge. Its height is one row of font height + 10 per item, plus 6.
        var pop = new Rectangle(Math.Min(x, Math.Max(r.X, r.Right - popW - 4)), y, popW, items.Length * (_base.Height + 10) + 6);
        Fill(pop, Col("Bar.Back")); Frame(pop, Col("Bar.Border"));
        int yy = pop.Y + 3;
        for (int i = 0; i < items.Length; i++)
        {
            var row = new Rectangle(pop.X + 2, yy, pop.Width - 4, _base.Height + 10);
            // The second filter entry, or the first Extra entry, is shown hovered.
            if (i == (filtersOpen ? 1 : 0)) Fill(row, Col("Bar.Hover"));
            Txt(items[i], _base, new Rectangle(row.X + 10, row.Y, row.Width - 12, row.Height), Col("Bar.Text"));
            yy += row.Height;
        }
        // The body fill reaches the bottom, so the status bar is drawn last on top of it.
        DrawStatusBar(new Rectangle(r.X, r.Bottom - statH, r.Width, statH));
    }

    void DrawOverview(Rectangle r)
    {
        // The toolbar minimum here is 30 pixels, while DrawBars uses 34.
        int barH = _base.Height + 8, toolH = Math.Max(30, _base.Height * 2), statH = _small.Height + 10;
        DrawMenuBar(new Rectangle(r.X, r.Y, r.Width, barH));
        DrawToolbar(new Rectangle(r.X, r.Y + barH, r.Width, toolH));
        DrawStatusBar(new Rectangle(r.X, r.Bottom - statH, r.Width, statH));

        int body = r.Y + barH + toolH;
        // The body height excludes the status bar, so tree, list and reading pane end above it.
        // The tree takes 32% of the width, and the list takes the upper half of the remaining
        // column.
        int bodyH = r.Height - barH - toolH - statH;
        int treeW = (int)(r.Width * 0.32);
        DrawTree(new Rectangle(r.X, body, treeW, bodyH));
        Line(r.X + treeW, body, r.X + treeW, body + bodyH, Col("Window.Rule"));
        int listH = (int)(bodyH * 0.5);
        DrawList(new Rectangle(r.X + treeW + 1, body, r.Width - treeW - 1, listH));
        Line(r.X + treeW + 1, body + listH, r.Right, body + listH, Col("Window.Rule"));
        DrawReading(new Rectangle(r.X + treeW + 1, body + listH + 1, r.Width - treeW - 1, bodyH - listH - 1));
    }

    void DrawPopup(Rectangle r)
    {
        Fill(r, SystemColors.Control);
        // The popup is centred, 24 font heights wide, but no wider than the control minus 16.
        int popW = Math.Min(r.Width - 16, _base.Height * 24);
        var pop = new Rectangle(r.X + (r.Width - popW) / 2, r.Y + 8, popW, r.Height - 16);
        Fill(pop, Col("Popup.Back"));
        // Contents are clipped to the popup. Long text and the message loop therefore cannot spill
        // outside it.
        _g.SetClip(pop);
        int hdrH = (int)(_base.Height * 2.2);
        Fill(new Rectangle(pop.X, pop.Y, pop.Width, hdrH), Col("Popup.HeaderBack"));
        Txt(AppInfo.Name, _bold, new Rectangle(pop.X + 12, pop.Y, pop.Width / 2, hdrH), Col("Popup.Text"));
        int closeSize = Math.Max(14, _base.Height);
        Txt("✕", _base, new Rectangle(pop.Right - closeSize - 12, pop.Y, closeSize + 4, hdrH), Col("Popup.Muted"));
        int cy = pop.Y + hdrH + 6;
        int headerRowH = Math.Max(_small.Height + 4, closeSize + 4);
        Txt("3 nieuwe berichten", _small, new Rectangle(pop.X + 12, cy, pop.Width - 24 - closeSize - 16, headerRowH), Col("Popup.Muted"));
        Icon("Popup.MarkAll", new Rectangle(pop.Right - closeSize - 14, cy + (headerRowH - closeSize) / 2, closeSize, closeSize));
        cy += headerRowH + 4;
        int msgH = _small.Height + _base.Height + 16;
        (string Head, string Subject)[] messages =
        {
            ("NU.NL · 09:41", "Gemeente past parkeerbeleid aan"),
            ("TWEAKERS · 09:30", "Review: de nieuwste zuinige telefoon"),
            ("TWEAKERS · 08:15", "Nieuwe versie van de browser uitgebracht")
        };
        for (int i = 0; i < messages.Length; i++)
        {
            // Messages stop when the next one would reach the footer line's space. With a short
            // popup, fewer than three are shown.
            if (cy + msgH > pop.Bottom - _base.Height - 12) break;
            var rowRect = new Rectangle(pop.X + 1, cy, pop.Width - 2, msgH);
            if (i == 1) Fill(rowRect, Col("Popup.Hover"));
            Txt(messages[i].Head, _small, new Rectangle(rowRect.X + 12, rowRect.Y + 4, rowRect.Width - 24, _small.Height + 2), Col("Popup.Accent"));
            Txt(messages[i].Subject, _base, new Rectangle(rowRect.X + 12, rowRect.Y + 6 + _small.Height, rowRect.Width - 24, _base.Height + 2), Col("Popup.Text"));
            cy += msgH;
        }
        Txt("en nog 4 berichten", _base, new Rectangle(pop.X + 12, pop.Bottom - _base.Height - 10, pop.Width - 24, _base.Height + 4), Col("Popup.Accent"));
        _g.SetClip(new Rectangle(0, 0, Width, Height));
        // The border is drawn after the clip is reset, so all four edges are visible.
        Frame(pop, Col("Popup.Border"));
    }

    // Each layout: the menu bar title it hangs from (null for context and tray menus), the scene drawn around it, and its item keys ("-" is a separator).
    static readonly (string? Title, string? Environment, string[] Items)[] MenuLayouts =
    [
        ("Menu.File", "", ["Menu.ImportFeeds", "Menu.ExportFeeds", "-", "Menu.Exit"]),
        ("Menu.Feeds", "", ["Menu.NewFolder", "Menu.NewFeed", "-", "Menu.Rename", "Menu.Delete", "Menu.Properties", "Menu.DisableFeed",
            "-", "Menu.RefreshAll", "Menu.RefreshSelected", "-", "Menu.MarkAllRead"]),
        ("Menu.Tools", "", ["Menu.Themes", "Menu.Cleanup", "-", "Menu.Settings"]),
        ("Menu.Help", "", ["Menu.Documentation", "Menu.Website", "Menu.CheckUpdates", "-", "Menu.About"]),
        (null, "Item", ["Item.Open", "-", "Item.MarkRead", "Item.MarkUnread"]),
        (null, "Tool.MarkRead", ["Item.MarkRead", "Tool.MarkMenuUnread", "-", "Tool.SelectAll", "Menu.MarkAllRead"]),
        (null, "Tray", ["Tray.Open", "Tray.Latest", "Tray.MarkAllRead", "Menu.RefreshAll", "-", "Menu.Exit"])
    ];

    /// <summary>
    /// Titles appear on the menu preview bar in this order. Menu.View has no entry in MenuLayouts,
    /// so it is never drawn as the open title.
    /// </summary>
    static readonly string[] BarTitles = ["Menu.File", "Menu.Feeds", "Menu.View", "Menu.Tools", "Menu.Help"];
}
