/*
 * Draws a scrollable, filterable grid of glyph tiles grouped under category bars, and lets the
 * user pick one with the mouse or keyboard. Callers add groups with AddGroup and then call Build,
 * which runs ApplyFilter with empty text. ApplyFilter marks the matching items, and LayoutItems
 * gives each visible bar and tile a rectangle in content coordinates. Painting and hit testing
 * shift between content and view by the scroll bar's Value, which is the only scroll state.
 * Selection, activation, the current group and the set of visible groups are reported to the host
 * through events.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace RssCafe;

// Un quadrillage d'icones en grille reflowante, à la manière de l'interface du
// mappeur : chaque catégorie a sa barre de titre, les glyphes coulent à la suite
// sur autant de colonnes que la largeur le permet. Le contrôle gère ses propres
// barres de catégorie et son défilement, au lieu d'imbriquer une ListView.
internal sealed class GlyphGrid : Control
{
    /// <summary>
    /// One tile, whose Rect is in content coordinates. Rect only means something while Match is
    /// true, because LayoutItems skips non-matching items and leaves their old Rect in place.
    /// </summary>
    private sealed class Item
    {
        public string Name = "";
        public int Code;
        /// <summary>
        /// DrawItem fills this the first time the tile is painted, then reuses it until the control
        /// is disposed.
        /// </summary>
        public Bitmap Image = null!;
        public Rectangle Rect;
        public bool Match = true;
    }

    /// <summary>
    /// Visible is true exactly when MatchCount is above zero, so a group whose items are all
    /// filtered out also loses its bar.
    /// </summary>
    private sealed class Group
    {
        public string Name = "";
        public List<Item> Items = new();
        public Rectangle BarRect;
        public bool Visible;
        public int MatchCount;
    }

    public event EventHandler? SelectionChanged;
    public event EventHandler? ItemActivated;

    private readonly List<Group> _groups = new();
    /// <summary>
    /// Value is the vertical scroll offset in pixels.
    /// </summary>
    private readonly VScrollBar _bar = new() { Dock = DockStyle.Right };
    private readonly ToolTip _tip = new() { UseAnimation = false, UseFading = false };
    private Font _bold = null!;
    private Item? _selected;
    private Item? _hover;
    /// <summary>
    /// Total content height from LayoutItems, including the top padding and the padding after the
    /// last group; the scroll range comes from it.
    /// </summary>
    private int _contentH;
    private int _pad;
    private int _tileW;
    private int _tileH;
    private int _gap;
    private int _barH;
    private int _iconPx;
    private int _iconTop;
    /// <summary>
    /// Index of the current group among the visible groups. -1 means not yet computed, and it
    /// forces the next UpdateCurrentGroup to raise CurrentGroupChanged.
    /// </summary>
    private int _current = -1;
    private int _dpi;

    /// <summary>The DPI of this control's Graphics, read once: Mono has no Control.DeviceDpi.</summary>
    public new int DeviceDpi { get { if (_dpi == 0) { using var g = CreateGraphics(); _dpi = (int)Math.Round(g.DpiX); } return _dpi; } }
    public event EventHandler? CurrentGroupChanged;
    public event EventHandler? VisibleGroupsChanged;

    public GlyphGrid()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        TabStop = true;
        BackColor = SystemColors.Window;
        Controls.Add(_bar);
        // Every scroll, whether from the bar, the wheel, a key or a selection, passes through
        // Value, so this handler keeps painting and the current group in step.
        _bar.ValueChanged += (_, _) => { Invalidate(); UpdateCurrentGroup(); };
    }

    // name : (nom affiché, code UTF-16). L'ordre d'ajout fixe celui des barres.
    public void AddGroup(string name, IEnumerable<(string Name, int Code)> items)
    {
        var g = new Group { Name = name };
        foreach (var (n, c) in items)
            g.Items.Add(new Item { Name = n, Code = c });
        _groups.Add(g);
    }

    // Premiere mise en page une fois les donnees chargees.
    public void Build() => ApplyFilter("");

    public string? SelectedName => _selected?.Name;
    public int SelectedCode => _selected?.Code ?? 0;

    // Selectionne l'icone de ce code ; false s'il n'est pas representable ici.
    public bool SelectByCode(int code)
    {
        // Only items that pass the current filter are searched, in display order, so with
        // duplicate codes the first one shown wins.
        foreach (var g in _groups)
            foreach (var it in g.Items)
                if (it.Match && it.Code == code)
                {
                    Select(it);
                    return true;
                }
        return false;
    }

    // Barres de categorie encore visibles, dans l'ordre d'affichage, avec leur
    // compte.
    public List<(string Name, int Count)> VisibleGroups() =>
        _groups.Where(g => g.Visible).Select(g => (g.Name, g.MatchCount)).ToList();

    // Rang, parmi les barres encore visibles, de la categorie qui domine l'ecran
    // en ce moment -- la derniere a passer son haut au-dessus du bord haut.
    public int CurrentGroup => _current;

    // Filtre par texte (insensible a la casse, '-' et ' ' equivalents). Masque
    // ce qui ne correspond pas, sans jamais supprimer les icones.
    public void ApplyFilter(string text)
    {
        var f = text.Trim().Replace('-', ' ');
        foreach (var g in _groups)
        {
            g.MatchCount = 0;
            foreach (var it in g.Items)
            {
                // Both sides have '-' turned into a space, so the filter "arrow up" matches a name
                // "Arrow-Up". An empty or all-blank filter matches everything.
                it.Match = f.Length == 0
                    || it.Name.Replace('-', ' ').Contains(f, StringComparison.OrdinalIgnoreCase);
                if (it.Match) g.MatchCount++;
            }
            g.Visible = g.MatchCount > 0;
        }
        // A selected item that the filter hides is dropped, and SelectionChanged fires before the
        // layout is redone.
        if (_selected != null && !_selected.Match)
        {
            _selected = null;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
        _hover = null;
        LayoutItems();
        if (_bar.Value != 0) _bar.Value = 0;
        _current = -1;            // repart des barres visibles du filtre, pas de l'etat precedent
        // _current was just set to -1 and cur is never below 0, so CurrentGroupChanged always
        // fires after a filter.
        UpdateCurrentGroup();
        VisibleGroupsChanged?.Invoke(this, EventArgs.Empty);
    }

    // ----- mise en page -----------------------------------------------------

    private static int R(float v, float s) => (int)Math.Round(v * s);

    private void LayoutItems()
    {
        // All metrics are given at 96 DPI and scaled. At 144 DPI, s is 1.5, so a tile is 168 by
        // 138 pixels.
        float s = DeviceDpi / 96f;
        _pad = R(10, s); _tileW = R(112, s); _tileH = R(92, s); _gap = R(4, s); _barH = R(28, s);
        _iconPx = R(40, s); _iconTop = R(10, s);

        _bold?.Dispose();
        _bold = new Font(Font, FontStyle.Bold);

        // avail is the width left of the scroll bar minus the side padding, but never less than
        // one tile.
        int avail = Math.Max(_tileW, ClientSize.Width - _bar.Width - 2 * _pad);
        // Each column takes a tile plus a gap except the last one, so one gap is added back. At 96
        // DPI with avail 500, (500 + 4) / 116 gives 4 columns.
        int cols = Math.Max(1, (avail + _gap) / (_tileW + _gap));

        int y = _pad;
        foreach (var g in _groups)
        {
            if (!g.Visible) continue;
            g.BarRect = new Rectangle(_pad, y, avail, _barH);
            y += _barH + _gap;

            // i counts only matching items, so tiles close up with no holes where filtered items
            // were.
            int i = 0;
            foreach (var it in g.Items)
            {
                if (!it.Match) continue;
                int row = i / cols, col = i % cols;
                it.Rect = new Rectangle(_pad + col * (_tileW + _gap),
                                        y + row * (_tileH + _gap), _tileW, _tileH);
                i++;
            }
            // This is ceiling division: 9 tiles in 4 columns give (9 + 3) / 4 = 3 rows.
            int rows = (i + cols - 1) / cols;    // une categorie peut prendre plusieurs rangees
            y += rows * (_tileH + _gap) + _pad;
        }

        _contentH = y;
        int vis = Math.Max(1, ClientSize.Height);
        _bar.SmallChange = Math.Max(1, _tileH / 2);
        // Maximum is contentH - 1 and LargeChange is the view height, so the highest Value the bar
        // allows is contentH - view. SetScroll and maxScroll use the same bound.
        _bar.Maximum = Math.Max(0, _contentH - 1);
        _bar.LargeChange = vis;
        _bar.Enabled = _contentH > vis;
        int maxScroll = Math.Max(0, _contentH - vis);
        _bar.Value = Math.Clamp(_bar.Value, 0, maxScroll);
        Invalidate();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Layout reads the DPI from a Graphics. Until the handle exists, OnHandleCreated does the
        // first pass.
        if (IsHandleCreated) LayoutItems();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        LayoutItems();
    }

    // ----- navigation -------------------------------------------------------

    private int ScrollY => _bar.Value;

    private void SetScroll(int value)
    {
        // Clamps to 0 through content height minus view height, the range LayoutItems gives the
        // bar, so a request past either end stops there.
        int max = Math.Max(0, _contentH - Math.Max(1, ClientSize.Height));
        _bar.Value = Math.Clamp(value, 0, max);
    }

    // met le groupe visible n°index en tête (au bord du haut)
    public void ScrollToGroup(int visibleIndex)
    {
        var vis = _groups.Where(g => g.Visible).ToList();
        // The index counts visible bars only, the same way as VisibleGroups and CurrentGroup. An
        // index out of range is ignored.
        if (visibleIndex < 0 || visibleIndex >= vis.Count) return;
        // Backs off by one gap so the bar is not flush against the top edge.
        SetScroll(vis[visibleIndex].BarRect.Top - _gap);
    }

    // met a jour quel groupe visible domine en ce moment, et previent ; on
    // re-calcule depuis le haut a chaque changement de defilement, ce n'est que
    // quelques barres, rien a optimiser
    private void UpdateCurrentGroup()
    {
        int cur = 0, i = 0;
        foreach (var g in _groups.Where(g => g.Visible))
        {
            // A group qualifies once its bar top is no more than one bar height below the scroll
            // offset, and the last one that qualifies wins. At scroll 0 with 28-pixel bars, a
            // first bar at top 10 qualifies. With no visible group, cur stays 0.
            if (g.BarRect.Top <= ScrollY + _barH) cur = i;
            i++;
        }
        if (cur == _current) return;
        _current = cur;
        CurrentGroupChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // One notch (Delta 120) moves three small changes. At 96 DPI SmallChange is 92 / 2 = 46,
        // so a notch moves 138 pixels, upward for a positive Delta.
        SetScroll(ScrollY - (int)(e.Delta / 120.0 * 3 * _bar.SmallChange));
    }

    private void EnsureVisible(Item it)
    {
        int view = ClientSize.Height;
        // Scrolling up leaves one bar height and two gaps above the tile. Scrolling down lines up
        // the tile's bottom with the view's bottom, plus one gap.
        if (it.Rect.Top - ScrollY < 0) SetScroll(it.Rect.Top - _barH - 2 * _gap);
        else if (it.Rect.Bottom - ScrollY > view) SetScroll(it.Rect.Bottom - view + _gap);
    }

    public bool SelectByName(string name)
    {
        // Same search as SelectByCode, but matches the name without regard to case.
        foreach (var g in _groups)
            foreach (var it in g.Items)
                if (it.Match && it.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                { Select(it); return true; }
        return false;
    }

    private void Select(Item? it)
    {
        // Selecting the item already selected, or null when nothing is selected, does nothing and
        // raises no event.
        if (ReferenceEquals(_selected, it)) return;
        _selected = it;
        if (it != null) EnsureVisible(it);
        Invalidate();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The visible tiles in display order, which the keyboard walks as one sequence across groups.
    /// </summary>
    private List<Item> VisibleItems() =>
        _groups.Where(g => g.Visible).SelectMany(g => g.Items.Where(i => i.Match)).ToList();

    // Selectionne la premiere icone visible si aucune ne l'est -- permet, une
    // fois le filtre affiche, de directement le refermer (Entree) pour choisir.
    public void SelectFirstIfNone()
    {
        // An existing selection is kept. If no tile is visible, nothing is selected.
        if (_selected != null) return;
        var vis = VisibleItems();
        if (vis.Count > 0) Select(vis[0]);
    }

    private Item? HitTest(Point p)
    {
        // Turns the view point into content coordinates before comparing it with tile rectangles.
        int y = p.Y + ScrollY;
        foreach (var g in _groups)
        {
            if (!g.Visible) continue;
            foreach (var it in g.Items)
                if (it.Match && it.Rect.Contains(p.X, y)) return it;
        }
        return null;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        // A click on empty space or on a bar passes the current selection back to Select, which
        // ignores it, so the selection stays.
        if (e.Button == MouseButtons.Left)
            Select(HitTest(e.Location) ?? _selected);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button == MouseButtons.Left && HitTest(e.Location) != null)
            ItemActivated?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var h = HitTest(e.Location);
        if (ReferenceEquals(h, _hover)) return;
        _hover = h;
        // The code is shown as at least four uppercase hexadecimal digits, so code 65 appears as
        // 0041.
        _tip.SetToolTip(this, h == null ? "" : $"{h.Name} ({h.Code:X4})");
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover != null) { _hover = null; Invalidate(); }
    }

    protected override bool IsInputKey(Keys keyData)
    {
        Keys k = keyData & Keys.KeyCode;
        // Returning true sends these keys to OnKeyDown instead of letting the form use them for
        // focus navigation.
        if (k is Keys.Left or Keys.Right or Keys.Up or Keys.Down
                 or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End)
            return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var vis = VisibleItems();
        if (vis.Count == 0) return;
        // The page keys scroll by one view height and leave the selection unchanged.
        if (e.KeyCode == Keys.PageUp) { SetScroll(ScrollY - ClientSize.Height); e.Handled = true; return; }
        if (e.KeyCode == Keys.PageDown) { SetScroll(ScrollY + ClientSize.Height); e.Handled = true; return; }

        // If nothing is selected, or the selection is filtered out, the first navigation key only
        // selects the first visible tile.
        if (_selected == null || !vis.Contains(_selected))
        {
            if (e.KeyCode is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Home or Keys.End)
            { Select(vis[0]); e.Handled = true; }
            return;
        }

        int idx = vis.IndexOf(_selected);
        Item? target = null;
        switch (e.KeyCode)
        {
            // Left and Right cross group boundaries and stop at the ends of the list instead of
            // wrapping.
            case Keys.Left: target = vis[Math.Max(0, idx - 1)]; break;
            case Keys.Right: target = vis[Math.Min(vis.Count - 1, idx + 1)]; break;
            case Keys.Home: target = vis[0]; break;
            case Keys.End: target = vis[^1]; break;
            case Keys.Up:
            case Keys.Down:
                var cur = _selected.Rect;
                bool up = e.KeyCode == Keys.Up;
                // Up and Down look at every tile above or below, even in another group. They take
                // the nearest row, then the tile with the closest left edge. On the first or last
                // row, target stays null but the key still counts as handled.
                var rowItems = vis.Where(x => up ? x.Rect.Top < cur.Top : x.Rect.Top > cur.Top).ToList();
                if (rowItems.Count > 0)
                {
                    int rowTop = up ? rowItems.Max(x => x.Rect.Top) : rowItems.Min(x => x.Rect.Top);
                    target = rowItems.Where(x => x.Rect.Top == rowTop)
                                     .OrderBy(x => Math.Abs(x.Rect.Left - cur.Left)).First();
                }
                break;
            default:
                return;
        }
        e.Handled = true;
        if (target != null) Select(target);
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    /// <summary>
    /// Repainting on focus changes is needed because the selected tile's outline colour depends on
    /// Focused.
    /// </summary>
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    // ----- dessin -----------------------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        int sy = ScrollY;
        // Only bars and tiles that overlap the invalidated area, after the scroll shift, are
        // drawn.
        var clip = e.ClipRectangle;
        foreach (var grp in _groups)
        {
            if (!grp.Visible) continue;
            var bar = Offset(grp.BarRect, sy);
            if (bar.Bottom >= clip.Top && bar.Top <= clip.Bottom) DrawBar(g, grp, bar);
            foreach (var it in grp.Items)
            {
                if (!it.Match) continue;
                var r = Offset(it.Rect, sy);
                if (r.Bottom < clip.Top || r.Top > clip.Bottom) continue;
                DrawItem(g, it, r);
            }
        }
    }

    private static Rectangle Offset(Rectangle r, int sy) =>
        new Rectangle(r.X, r.Y - sy, r.Width, r.Height);

    private void DrawBar(Graphics g, Group grp, Rectangle bar)
    {
        float s = DeviceDpi / 96f;
        using (var bg = new SolidBrush(Color.FromArgb(229, 229, 229)))
            g.FillRectangle(bg, bar);
        var textRect = new Rectangle(bar.Left + R(10, s), bar.Top,
                                     bar.Width - R(20, s), bar.Height);
        // The name is drawn left-aligned and cut with an ellipsis. The match count is drawn
        // right-aligned in the same rectangle, so the count shrinks as the filter narrows.
        TextRenderer.DrawText(g, grp.Name, _bold ?? Font, textRect,
            Color.FromArgb(70, 70, 70),
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, grp.MatchCount.ToString(), Font, textRect,
            Color.FromArgb(120, 120, 120),
            TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPrefix);
    }

    private void DrawItem(Graphics g, Item it, Rectangle r)
    {
        float s = DeviceDpi / 96f;
        bool sel = ReferenceEquals(it, _selected);
        bool hot = ReferenceEquals(it, _hover);
        // A selected tile gets the darker fill and an outline. A hovered tile gets only the
        // lighter fill. Selection wins when both apply.
        if (sel || hot)
        {
            using var path = Rounded(r, R(4, s));
            using var fill = new SolidBrush(sel ? Color.FromArgb(205, 232, 255)
                                                 : Color.FromArgb(233, 243, 252));
            g.FillPath(fill, path);
            if (sel)
            {
                using var pen = new Pen(Focused ? SystemColors.Highlight
                                                 : Color.FromArgb(153, 209, 255));
                g.DrawPath(pen, path);
            }
        }

        int iconPx = R(40, s), iconTop = R(10, s), gap = R(4, s);
        int top = r.Top + iconTop;
        // The bitmap is built at the scaled icon size on first paint and kept, so a later DPI
        // change does not rebuild it.
        it.Image ??= IconFactory.Glyph(iconPx, it.Code, SystemColors.ControlText);
        if (it.Image != null)
            g.DrawImage(it.Image, r.Left + (r.Width - iconPx) / 2, top, iconPx, iconPx);

        int nameY = top + iconPx + gap;
        // The name fills the rest of the tile below the icon, wrapped and cut with an ellipsis,
        // with a height of at least one pixel.
        var textRect = new Rectangle(r.Left + 2, nameY, r.Width - 4,
                                     Math.Max(1, r.Bottom - nameY - 2));
        TextRenderer.DrawText(g, it.Name, Font, textRect, SystemColors.ControlText,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.Top
            | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    private static GraphicsPath Rounded(Rectangle r, int radius)
    {
        // d is the corner diameter. The arcs run clockwise from the top-left, and the right and
        // bottom arcs are pulled in one pixel because a Rectangle's Right and Bottom lie just
        // outside it.
        int d = Math.Max(1, radius * 2);
        var p = new GraphicsPath();
        p.AddArc(r.Left, r.Top, d, d, 180, 90);
        p.AddArc(r.Right - d - 1, r.Top, d, d, 270, 90);
        p.AddArc(r.Right - d - 1, r.Bottom - d - 1, d, d, 0, 90);
        p.AddArc(r.Left, r.Bottom - d - 1, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tip.Dispose();               // libere les handles de la ToolTip
            _bold?.Dispose();
            // The cached tile bitmaps are owned by the control and released with it.
            foreach (var grp in _groups)
                foreach (var it in grp.Items)
                    it.Image?.Dispose();
        }
        base.Dispose(disposing);
    }
}
