/*
 * Shows a dialog for choosing a glyph: a category list on the left, a search box above a grouped
 * glyph grid, and a footer with a hint, OK and Cancel. Grid events drive the OK button, the hint
 * text and the category list, and clicks in the list scroll the grid. The `_syncingNav` flag and a
 * short time lock stop the list and the grid from driving each other in a loop. When a start
 * colour is given, the footer also gets a swatch that opens a colour dropdown. Accepting stores
 * the selected code as hex and closes with OK.
 */
using RssCafe.Core;

namespace RssCafe;

/// <summary>
/// Category-grouped dashboard icon picker over the Segoe glyph catalog.
/// </summary>
internal sealed class GlyphPickerForm : Form
{
    private readonly GlyphGrid _grid = new() { Dock = DockStyle.Fill };
    private readonly ListBox _nav = new() { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
    private readonly TextBox _search = new() { Dock = DockStyle.Fill };
    private readonly Label _hint = new() { AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = SystemColors.GrayText };
    private readonly Button _ok = UiKit.MakeButton("OK", DialogResult.None);
    /// <summary>
    /// Zero when currentHex does not parse; OnShown preselects only a positive code.
    /// </summary>
    private readonly int _startCode;
    private bool _syncingNav;     // programmatic nav updates must not hijack the grid
    private long _navLockUntil;   // after a click-driven scroll, freeze nav↔scroll sync briefly
    private readonly ColorSwatch _swatch;
    public System.Drawing.Color SelectedColor { get; private set; }

    /// <summary>Hex code of the chosen glyph.</summary>
    public string SelectedHex { get; private set; }

    public GlyphPickerForm(string currentHex, Color? startColor = null /* non-null →
        Mark picker: single swatch colours the whole glyph */)
    {
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = Loc.T("Glyphs.Title");
        Icon = AppInfo.LoadIcon(32);
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; ClientSize = new Size(900, 580);
        MinimumSize = new Size(640, 420); Padding = new Padding(12);
        _ok.Enabled = false;
        _startCode = ThemeFile.TryParseGlyph(currentHex, out int p) ? p : 0;

        foreach (var (cat, names) in GlyphCatalog.Categories)
        {
            // Names missing from the code map are dropped, and a category left with no items adds
            // no group at all.
            var items = names.Where(GlyphCatalog.Codes.ContainsKey)
                             .Select(n => (n, GlyphCatalog.Codes[n])).ToList();
            if (items.Count > 0) _grid.AddGroup(Loc.T("IconCat." + cat), items);
        }
        // Build runs once, after every group has been added.
        _grid.Build();

        var navCard = new Panel { Dock = DockStyle.Left, Width = 220, Padding = new Padding(0, 0, 10, 0) };
        navCard.Controls.Add(_nav);
        var searchBar = new Panel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(0, 0, 0, 8) };
        searchBar.Controls.Add(_search);
        var content = new Panel { Dock = DockStyle.Fill };
        content.Controls.Add(_grid);
        content.Controls.Add(searchBar);

        var cancel = UiKit.MakeButton(Loc.T("Themes.Cancel"), DialogResult.Cancel);
        _ok.Click += (_, _) => Accept();
        _hint.Text = Loc.T("Glyphs.Hint");

        var footer = new TableLayoutPanel
        { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 3, RowCount = 1,
          Padding = new Padding(0, 10, 0, 0) };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.Controls.Add(_hint, 0, 0);
        footer.Controls.Add(_ok, 1, 0);
        footer.Controls.Add(cancel, 2, 0);

        if (startColor is { } sc)
        {
            SelectedColor = sc;
            // Mark mode: replace the hint area with a compact colour swatch
            // applied to the whole glyph.
            footer.ColumnCount = 4;
            // The new AutoSize column at index 1 moves OK and Cancel to columns 2 and 3. Clear
            // removes the earlier placements so the hint can move into the colour bar.
            footer.ColumnStyles.Insert(1, new ColumnStyle(SizeType.AutoSize));
            footer.Controls.Clear();
            var cl = new Label { Text = Loc.T("Glyphs.Color"), AutoSize = true,
                                 Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 6, 0) };
            _swatch = new ColorSwatch { Size = new Size(48, 24), Color = SelectedColor,
                                        Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 16, 0) };
            var colorBar = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
                                                 Margin = Padding.Empty, Anchor = AnchorStyles.Left };
            colorBar.Controls.Add(cl);
            colorBar.Controls.Add(_swatch);
            colorBar.Controls.Add(_hint);
            footer.Controls.Add(colorBar, 0, 0);
            footer.Controls.Add(_ok, 2, 0);
            footer.Controls.Add(cancel, 3, 0);
            // The dropdown is given the grid's DPI scale, for example 144 DPI gives 1.5f. Any
            // picked colour is forced to alpha 255, so the glyph colour is always opaque.
            _swatch.Click += (_, _) => new ColorPickerDropDown(SelectedColor, _grid.DeviceDpi / 96f, c =>
            { SelectedColor = System.Drawing.Color.FromArgb(255, c); _swatch.Color = SelectedColor; })
                .Show(_swatch, new Point(0, _swatch.Height + 2));
        }

        Controls.Add(content);
        Controls.Add(navCard);
        Controls.Add(footer);
        AcceptButton = _ok;
        CancelButton = cancel;

        _grid.SelectionChanged += (_, _) =>
        {
            // OK is enabled only while the grid has a selection. The hint shows the name and the
            // code with at least four hex digits, for example 0xE700 becomes "E700".
            _ok.Enabled = _grid.SelectedName != null;
            _hint.Text = _grid.SelectedName is string n
                ? Loc.T("Glyphs.Chosen", n, _grid.SelectedCode.ToString("X4")) : Loc.T("Glyphs.Hint");
        };
        // Activation accepts only when OK is enabled, so activating with nothing selected does
        // nothing.
        _grid.ItemActivated += (_, _) => { if (_ok.Enabled) Accept(); };
        _grid.VisibleGroupsChanged += (_, _) => RebuildNav();
        _grid.CurrentGroupChanged += (_, _) => SyncNavToScroll();
        _search.TextChanged += (_, _) => _grid.ApplyFilter(_search.Text);
        _search.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Down)
            {
                // Down in the search box hands focus to the grid and selects its first glyph if
                // none is selected. Suppressing the key stops the text box from handling it as
                // well.
                _grid.Focus(); _grid.SelectFirstIfNone();
                e.Handled = e.SuppressKeyPress = true;
            }
        };
        // Clicking a row that is already selected raises no SelectedIndexChanged, so Click
        // re-scrolls the grid in that case.
        _nav.Click += (_, _) => ScrollToNav();
        // Index changes made by RebuildNav or SyncNavToScroll set `_syncingNav`, so they do not
        // scroll the grid.
        _nav.SelectedIndexChanged += (_, _) => { if (!_syncingNav) ScrollToNav(); };
        RebuildNav();
    }

    // Scroll the grid to the selected category and briefly lock nav↔scroll sync.
    private void ScrollToNav()
    {
        if (_nav.SelectedIndex < 0) return;
        // TickCount counts milliseconds, so scroll-driven nav updates are ignored for 600 ms.
        _navLockUntil = unchecked(Environment.TickCount + 600);
        _grid.ScrollToGroup(_nav.SelectedIndex);
    }

    private void RebuildNav()
    {
        // Clearing the items and reselecting one would otherwise raise SelectedIndexChanged and
        // scroll the grid.
        _syncingNav = true;
        try
        {
            _nav.BeginUpdate(); _nav.Items.Clear();
            foreach (var (name, count) in _grid.VisibleGroups())
                _nav.Items.Add($"{name} ({count})");
            _nav.EndUpdate();
            if (_nav.Items.Count > 0)
                _nav.SelectedIndex = Math.Clamp(_grid.CurrentGroup, 0, _nav.Items.Count - 1);
        }
        finally { _syncingNav = false; }
    }

    // Nav follows the category the user is scrolled into, so the selected row is
    // where the glyphs actually are. Suppressed briefly after a click-driven
    // scroll so reading intermediate cells doesn't repoint the nav mid-glide.
    private void SyncNavToScroll()
    {
        // With the lock at 1600 and a tick of 1300, the difference is 300, so the scroll is
        // ignored. At tick 1700 the difference is -100, so sync goes ahead. Subtracting as int
        // keeps the result correct across a TickCount wrap.
        if (unchecked((int)_navLockUntil - Environment.TickCount) is > 0 and <= 600) return; // wrap-safe
        int g = _grid.CurrentGroup;
        // Skips a group index outside the list, and skips reselecting the row that is already
        // selected.
        if (g < 0 || g >= _nav.Items.Count || _nav.SelectedIndex == g) return;
        _syncingNav = true;
        try { _nav.SelectedIndex = g; }
        finally { _syncingNav = false; }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Preselection waits until the form has been shown.
        if (_startCode > 0) _grid.SelectByCode(_startCode);
        _grid.Focus();
    }

    private void Accept()
    {
        // SelectedHex is set only here, so it stays null when the dialog is cancelled.
        if (_grid.SelectedName == null) return;
        SelectedHex = _grid.SelectedCode.ToString("X4");
        DialogResult = DialogResult.OK;
        Close();
    }
}
