/*
 * Shows a borderless, topmost popup listing new items, or a single message for an update or
 * notice. The constructor keeps at most six items (one in single mode), sets up fonts and colours,
 * then Arrange computes every area, the window size and its screen position from the font height.
 * OnPaint draws into those same rectangles, and HitTest maps a mouse point onto them, returning a
 * row index or a negative code that SetHover and OnMouseClick act on. A 250 ms timer, started in
 * OnShown only when Seconds is above zero, adds time only while the cursor is off the window and
 * closes it once the limit is reached. Feed icons are cached per feed and disposed with the form.
 */
using System.Drawing.Drawing2D;
using RssCafe.Core;

namespace RssCafe;

/// <summary>
/// Borderless, topmost notification window in the theme's popup colours, laid out like
/// ThemePreview's popup: a header with the close cross, a count line with the mark-all button, up
/// to six item lines and a "more" line. An update or notice popup shows one message instead. It
/// closes after <see cref="PopupOptions.Seconds"/>, unless the mouse rests on it.
/// </summary>
internal sealed class PopupForm : Form
{
    const int MaxLines = 6;
    /// <summary>
    /// The hit codes are negative so that any non-negative HitTest result can serve as an index
    /// into both _items and _rows.
    /// </summary>
    const int HitNone = -1, HitHeader = -2, HitClose = -3, HitMarkAll = -4;
    const TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
        TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

    readonly List<ItemRow> _items;
    readonly int _total;
    readonly PopupOptions _options;
    readonly bool _single;
    readonly Font _bold, _small;
    /// <summary>
    /// The cache stores null results too, so a feed without an icon is looked up once rather than
    /// on every paint.
    /// </summary>
    readonly Dictionary<int, Bitmap?> _icons = new();
    readonly System.Windows.Forms.Timer _timer = new();
    readonly ToolTip _tip = new();
    readonly List<Rectangle> _rows = new();
    Bitmap? _markAllIcon;
    /// <summary>
    /// Areas that are not needed stay empty; an empty rectangle contains no point, and OnPaint
    /// skips _more and _click when their Width is zero.
    /// </summary>
    Rectangle _header, _close, _markAll, _count, _more, _click;
    int _hover = HitNone, _shownMs;

    public PopupForm(List<ItemRow> items, int total, PopupOptions options)
    {
        _options = options;
        _single = options.IsUpdate || options.IsNotice;
        // For example, ten items outside single mode keep the first six, while _total still
        // carries the full count for the "more" line.
        _items = items.Take(_single ? 1 : MaxLines).ToList();
        _total = total;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        Text = AppInfo.Name;
        // Falls back to the form's default font if the system message box font is unavailable.
        Font = SystemFonts.MessageBoxFont ?? Font;
        _bold = new Font(Font, FontStyle.Bold);
        _small = new Font(Font.FontFamily, Font.SizeInPoints * 0.85f);
        var back = Col("Popup.Back");
        // The back colour is forced fully opaque, and its alpha is applied through Opacity on the
        // following line.
        BackColor = Color.FromArgb(255, back);
        // A translucent Popup.Back makes the whole window translucent.
        if (back.A < 255) Opacity = Math.Max(0.5, back.A / 255.0);
        // Must follow the font and _items setup, because Arrange measures with them and creates
        // one row per kept item.
        Arrange();
        // The time only runs while the mouse is off the popup.
        _timer.Interval = 250;
        _timer.Tick += (_, _) =>
        {
            // Cursor.Position and Bounds are both screen coordinates for this top-level window.
            if (Bounds.Contains(Cursor.Position)) return;
            _shownMs += _timer.Interval;
            // With Seconds at 5, the popup closes after 20 ticks spent off the window.
            if (_shownMs >= _options.Seconds * 1000) Close();
        };
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= 0x80; // WS_EX_TOOLWINDOW: no taskbar button, not in Alt+Tab
            return cp;
        }
    }

    Color Col(string key) => ThemeDefaults.Effective(_options.Theme, key);

    /// <summary>Computes every area from the font height (so it follows the DPI) and places the window.</summary>
    void Arrange()
    {
        // With a font height of 16 this gives pad 12, width 384, header height 35 and a 16 px
        // button.
        int fh = Font.Height, pad = fh * 4 / 5, width = fh * 24;
        int hdrH = fh * 11 / 5, button = Math.Max(14, fh);
        _header = new Rectangle(0, 0, width, hdrH);
        _close = new Rectangle(width - button - pad, (hdrH - button) / 2, button, button);
        int y = hdrH + 6;
        if (!_single)
        {
            // The count line is tall enough for both the small text and the mark-all button.
            int countH = Math.Max(_small.Height + 4, button + 4);
            _count = new Rectangle(pad, y, width - pad * 2 - button - 8, countH);
            _markAll = new Rectangle(width - button - pad, y + (countH - button) / 2, button, button);
            y += countH + 4;
        }
        int textW = width - pad * 2;
        foreach (var row in _items)
        {
            // Each item row holds a feed line in the small font, a title line in the normal font,
            // and 16 px of spacing.
            int h = _small.Height + fh + 16;
            if (_single)
            {
                // A message wraps, up to four lines.
                var size = TextRenderer.MeasureText(row.Title, Font, new Size(textW, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                // The height is capped at four font heights plus a 12 px margin; OnPaint ends
                // longer text with an ellipsis.
                h = Math.Min(size.Height, fh * 4) + 12;
            }
            // Rows are inset by 1 px on each side so the hover fill leaves the border line
            // visible.
            _rows.Add(new Rectangle(1, y, width - 2, h));
            y += h;
        }
        if (!_single && _total > _items.Count)
        {
            _more = new Rectangle(pad, y + 2, textW, fh + 4);
            y += fh + 8;
        }
        if (_options.ClickLine.Length > 0)
        {
            _click = new Rectangle(pad, y + 2, textW, _small.Height + 4);
            y += _small.Height + 8;
        }
        ClientSize = new Size(width, y + 6);

        // Numeric keypad: 7 8 9 top, 4 5 6 middle, 1 2 3 bottom of the working area.
        var wa = _options.Screen.WorkingArea;
        int pos = Math.Max(1, Math.Min(9, _options.Position)), col = (pos - 1) % 3, line = (pos - 1) / 3, m = fh;
        int x = col switch { 0 => wa.Left + m, 1 => wa.Left + (wa.Width - Width) / 2, _ => wa.Right - Width - m };
        int top = line switch { 2 => wa.Top + m, 1 => wa.Top + (wa.Height - Height) / 2, _ => wa.Bottom - Height - m };
        Location = new Point(x, top);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Zero seconds: the popup stays until it is clicked or closed.
        if (_options.Seconds > 0) _timer.Start();
    }

    int HitTest(Point p)
    {
        if (_close.Contains(p)) return HitClose;
        // An update or notice opens from anywhere on it.
        if (_single) return _items.Count > 0 ? 0 : HitNone;
        if (_header.Contains(p)) return HitHeader;
        if (_markAll.Contains(p)) return HitMarkAll;
        for (int i = 0; i < _rows.Count; i++)
            if (_rows[i].Contains(p)) return i;
        return HitNone;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        SetHover(HitNone);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        SetHover(HitTest(e.Location));
    }

    void SetHover(int hit)
    {
        // Skips the tooltip update and repaint when the hovered area has not changed.
        if (hit == _hover) return;
        _hover = hit;
        Cursor = hit == HitNone ? Cursors.Default : Cursors.Hand;
        // An empty string removes the tooltip from rows and the header.
        _tip.SetToolTip(this, hit == HitMarkAll ? Loc.T("Popup.MarkAll") : hit == HitClose ? Loc.T("Popup.Close") : "");
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        int hit = HitTest(e.Location);
        if (hit == HitNone) return;
        // Closed first, so the window the action brings up is not covered by this topmost one.
        Close();
        if (hit == HitMarkAll) _options.OnMarkAll();
        else if (hit == HitHeader) _options.OnOpenApp();
        else if (hit >= 0) _options.OnOpen(_items[hit]);
    }

    Bitmap? FeedIcon(int feedId, int px)
    {
        if (!_icons.TryGetValue(feedId, out var bmp))
            _icons[feedId] = bmp = _options.IconFor(feedId) is { } png ? IconFactory.FromPng(png, px) : null;
        return bmp;
    }

    static string When(DateTime utc)
    {
        var local = utc.ToLocalTime();
        // Today's items show a short time, and older ones show the day and abbreviated month in
        // the app culture.
        return local.ToString(local.Date == DateTime.Today ? "t" : "d MMM", Loc.Culture);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        int fh = Font.Height, pad = fh * 4 / 5;
        void Fill(Rectangle r, Color c) { using var b = new SolidBrush(c); g.FillRectangle(b, r); }
        void Txt(string s, Font f, Rectangle r, Color c, TextFormatFlags flags = Flags)
        {
            // Skips drawing when the area has collapsed, such as a title box narrowed to nothing
            // by the close button.
            if (r.Width > 0 && r.Height > 0) TextRenderer.DrawText(g, s, f, r, c, flags);
        }

        Fill(ClientRectangle, Color.FromArgb(255, Col("Popup.Back")));
        Fill(_header, Col("Popup.HeaderBack"));
        var title = _single && _items.Count > 0 ? _items[0].FeedTitle : AppInfo.Name;
        Txt(title, _bold, new Rectangle(pad, 0, _close.Left - pad - 8, _header.Height), Col("Popup.Text"));
        // The cross turns to the full text colour while it is hovered.
        Txt("✕", Font, _close, Col(_hover == HitClose ? "Popup.Text" : "Popup.Muted"), Flags | TextFormatFlags.HorizontalCenter);

        if (!_single)
        {
            Txt(_total > 0 ? Loc.N("Popup.New", _total) : Loc.T("Popup.NoneNew"), _small, _count, Col("Popup.Muted"));
            var iconColor = Col(_hover == HitMarkAll ? "Popup.Text" : "Popup.Muted");
            // Loaded once at the button's size; if the theme has no such icon, the method draws a
            // check mark instead.
            _markAllIcon ??= ThemeManager.Icon(_options.Theme, "Popup.MarkAll", _markAll.Width);
            if (_markAllIcon is not null) g.DrawImage(_markAllIcon, _markAll);
            else DrawCheck(g, _markAll, iconColor);
        }

        for (int i = 0; i < _rows.Count; i++)
        {
            var r = _rows[i];
            var row = _items[i];
            // The hover fill is drawn before the row's text so the text stays on top.
            if (_hover == i && !_single) Fill(r, Col("Popup.Hover"));
            if (_single)
            {
                Txt(row.Title, Font, new Rectangle(pad, r.Y + 6, r.Width - pad * 2, r.Height - 12), Col("Popup.Text"),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                continue;
            }
            int x = pad, ico = _small.Height;
            if (FeedIcon(row.FeedId, ico) is { } bmp)
            {
                g.DrawImage(bmp, new Rectangle(x, r.Y + 5, ico, ico));
                x += ico + 6;
            }
            // The feed line reads as the upper-cased feed title, a middle dot, then the item time.
            var head = row.FeedTitle.ToUpper(Loc.Culture) + " · " + When(row.SortDateUtc);
            Txt(head, _small, new Rectangle(x, r.Y + 4, r.Right - pad - x, _small.Height + 2), Col("Popup.Accent"));
            Txt(row.Title, Font, new Rectangle(pad, r.Y + 6 + _small.Height, r.Width - pad * 2, fh + 2), Col("Popup.Text"));
        }

        if (_more.Width > 0) Txt(Loc.N("Popup.More", _total - _items.Count), Font, _more, Col("Popup.Accent"));
        if (_click.Width > 0) Txt(_options.ClickLine, _small, _click, Col("Popup.Muted"));

        using var pen = new Pen(Col("Popup.Border"));
        // One pixel is subtracted because DrawRectangle covers width + 1 pixels, so the right and
        // bottom edges stay inside the client area.
        g.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    /// <summary>Fallback mark-all glyph when the theme has no Popup.MarkAll icon: a check mark.</summary>
    static void DrawCheck(Graphics g, Rectangle r, Color color)
    {
        var mode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The stroke width scales with the glyph size but never goes below 1.5 px.
        using var pen = new Pen(color, Math.Max(1.5f, r.Width / 8f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        g.DrawLines(pen, new[]
        {
            new PointF(r.Left + r.Width * 0.15f, r.Top + r.Height * 0.55f),
            new PointF(r.Left + r.Width * 0.4f, r.Top + r.Height * 0.8f),
            new PointF(r.Left + r.Width * 0.85f, r.Top + r.Height * 0.25f)
        });
        // Restores the caller's smoothing mode, since this runs in the middle of OnPaint.
        g.SmoothingMode = mode;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _tip.Dispose();
            _bold.Dispose();
            _small.Dispose();
            _markAllIcon?.Dispose();
            // Cached null entries are skipped by the conditional call.
            foreach (var bmp in _icons.Values) bmp?.Dispose();
        }
        base.Dispose(disposing);
    }
}
