/*
 * Renders an article as a scrollable, self-painted flow of wrapped text, links, rules and images.
 * ShowArticle resets all state, starts a background download of the article's images and calls
 * Relayout. Relayout turns the content's blocks into a flat list of entries, placed in unscrolled
 * coordinates. OnPaint shifts those entries by the scroll offset and draws only the visible ones,
 * and LinkAt hit-tests the same positions for hover and click. Relayout rebuilds the list from
 * scratch whenever the colours, font, DPI, width or set of loaded images change. Fonts, cached
 * styled fonts and bitmaps are owned here and released in Dispose.
 */
using System.Drawing.Drawing2D;
using System.IO;
using System.Text.RegularExpressions;
using RssCafe.Core;
namespace RssCafe;

/// <summary>
/// The article/summary viewer. A flow-layout of text and images,
/// carrying its own image loader: the article's distinct image URLs
/// are fetched one by one and settle into their spot as they arrive.
/// </summary>
internal sealed class LightArticleView : ScrollableControl
{
    /// <summary>
    /// One word or word piece placed by the wrapper, with bounds in unscrolled layout coordinates;
    /// Text stays settable because a link's following space is appended to it after creation, and
    /// Href marks it as clickable.
    /// </summary>
    private sealed class Fragment
    {
        public string Text { get; set; } = "";
        public Font Font { get; init; } = null!;
        public Color Color { get; init; }
        public Rectangle Bounds { get; set; }
        public string? Href { get; init; }
    }

    /// <summary>
    /// One laid-out item. Wrapped blocks carry Fragments, code blocks carry Text, Font and Color
    /// and are drawn as one word-breaking box, and rules and images carry only Block and Bounds;
    /// IsMetaIcon tells the header icon apart from article images that share the Image kind.
    /// </summary>
    private sealed class Entry
    {
        public HtmlBlock Block { get; init; } = new();
        public string Text { get; init; } = "";
        /// <summary>Set for run-wrapped blocks; the rectangles stay for hit-testing and clicking.</summary>
        public List<Fragment>? Fragments { get; set; }
        public Rectangle Bounds { get; set; }
        public Font? Font { get; init; }
        public Color Color { get; init; }
        public bool IsMetaIcon { get; init; }
    }

    /// <summary>
    /// Single-line flags for measuring and drawing individual words and fragments, where the
    /// wrapper itself decides the line breaks.
    /// </summary>
    private const TextFormatFlags WordFlags =
        TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix |
        TextFormatFlags.SingleLine;

    /// <summary>
    /// Word-breaking flags for code blocks, which are measured and drawn as one box instead of
    /// being split into fragments.
    /// </summary>
    private const TextFormatFlags TextFlags =
        TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix |
        TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;

    /// <summary>
    /// Only the first twelve distinct image URLs are requested; a body declared or read larger than
    /// MaxImageBytes is dropped, and decoded images are scaled so their longer side is at most
    /// MaxImageDimension pixels.
    /// </summary>
    private const int MaxImagesPerArticle = 12;
    private const int MaxImageBytes = 8 * 1024 * 1024;
    private const int MaxImageDimension = 1400;

    private readonly HttpClient _http;
    // Fonts replaced by a rebuild; the layout may still reference them,
    // so they are disposed together with the control.
    private readonly List<Font> _retired = [];
    /// <summary>
    /// Decoded images keyed by URL; a key appears only after its download succeeded, so layout and
    /// painting treat a missing key as an image not loaded yet or failed.
    /// </summary>
    private readonly Dictionary<string, Bitmap?> _images = [];
    /// <summary>
    /// Layout result in document order, rebuilt by every Relayout and read by OnPaint and LinkAt.
    /// </summary>
    private readonly List<Entry> _entries = [];
    /// <summary>
    /// Styled variants of a base font, created on demand by StyledFont and retired rather than
    /// disposed when BuildFonts runs.
    /// </summary>
    private readonly Dictionary<(Font Base, FontStyle Style), Font> _styled = new();
    private Color _link = Color.FromArgb(11, 92, 173);
    private Color _title = SystemColors.WindowText;
    private Color _muted = SystemColors.GrayText;
    private Color _rule = SystemColors.ControlDark;
    private Font _h1, _h2, _h3, _mono, _small;
    /// <summary>
    /// Article being shown; null means an empty view.
    /// </summary>
    private ArticleContent? _content;
    private Bitmap? _metaIcon;
    /// <summary>
    /// Cancels the image downloads started for the previous article.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>The width layout was done at; a different client width triggers re-layout.</summary>
    private int _layoutWidth = -1;

    /// <summary>
    /// Double buffering with user paint fits OnPaint, which clears and redraws everything; the font
    /// set must exist before any layout can run.
    /// </summary>
    public LightArticleView(HttpClient http)
    {
        _http = http;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        AutoScroll = true;
        BackColor = SystemColors.Window;
        ForeColor = SystemColors.WindowText;
        TabStop = true;
        BuildFonts();
    }

    private int _dpi;

    /// <summary>The DPI of this control's Graphics, read once per DPI change: Mono has no Control.DeviceDpi.</summary>
    private new int DeviceDpi { get { if (_dpi == 0) { using var g = CreateGraphics(); _dpi = (int)Math.Round(g.DpiX); } return _dpi; } }

    /// <summary>
    /// Outer margin scaled from 12 px at 96 DPI, e.g. 18 px at 144 DPI; every entry's x is measured
    /// from it.
    /// </summary>
    private int Pad => (int)Math.Round(12 * DeviceDpi / 96.0);

    /// <summary>Push the viewer's colours from the chrome side. The accent
    /// for links is picked by brightness (light blue on a dark canvas, the
    /// familiar deeper blue on a light one); the prose colour is explicit
    /// (the theme's own neutral, not whatever Window's system colour happens
    /// to be this session).</summary>
    public void ApplyColors(Color back, Color fore, Color muted, Color rule, Color title)
    {
        BackColor = back;
        ForeColor = fore;
        _muted = muted;
        _title = title;
        _rule = rule;
        // Weighted brightness in 0..1: black gives 0 and picks the light blue, white gives 1 and
        // picks the deeper one, and a mid-grey of 128 gives about 0.502, which already counts as
        // light.
        double luma = (0.299 * back.R + 0.587 * back.G + 0.114 * back.B) / 255.0;
        _link = luma < 0.5 ? Color.FromArgb(108, 182, 255) : Color.FromArgb(11, 92, 173);
        // Entries copy their colours at layout time, so a full relayout is needed before the new
        // colours are painted.
        Relayout();
    }

    private void BuildFonts()
    {
        // Fragments of the current layout may still reference the old fonts, so those are kept for
        // Dispose rather than freed now; on the constructor's call all five are null and filtered
        // out.
        _retired.AddRange(new[] { _h1, _h2, _h3, _mono, _small }.Where(f => f != null)!);
        _retired.AddRange(_styled.Values);
        // Cached styled variants derive from the old base fonts, so the cache starts empty to
        // avoid reusing them.
        _styled.Clear();
        // Sizes follow the control's Font: a 10 pt base gives 15, 12.5 and 11 pt bold headings and
        // 9 pt meta text.
        _h1 = new Font(Font.FontFamily, Font.Size * 1.50f, FontStyle.Bold);
        _h2 = new Font(Font.FontFamily, Font.Size * 1.25f, FontStyle.Bold);
        _h3 = new Font(Font.FontFamily, Font.Size * 1.10f, FontStyle.Bold);
        _mono = new Font("Consolas", Font.Size);
        _small = new Font(Font.FontFamily, Font.Size * 0.90f);
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // The null check skips any call made before the constructor has built the first set; after
        // that, each font change rebuilds the derived fonts and reflows.
        if (_h1 != null) { BuildFonts(); Relayout(); }
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        // Clearing the cache makes the next DeviceDpi read query a fresh Graphics, so Pad, the
        // icon size and the bullet column follow the new DPI.
        _dpi = 0;
        Relayout();
    }

    /// <summary>Show a novel article: all old images go (freeing the bitmaps
    /// even if a request gets into a wedged stack and never responds), new
    /// ones stream in as they land.</summary>
    public void ShowArticle(ArticleContent? content)
    {
        // Cancelling the old token makes a still-running LoadImagesAsync stop at its next check
        // and dispose anything it decodes, so images of the old article never land in the new one.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        // Painting looks images up by URL, so once the dictionary is cleared the freed bitmaps can
        // no longer be drawn.
        foreach (var b in _images.Values) b?.Dispose();
        _images.Clear();
        _metaIcon?.Dispose();
        _metaIcon = DecodeIcon(content?.MetaIconPng);
        _content = content;
        AutoScrollPosition = Point.Empty;
        Relayout();
        // The download task is not awaited; it reports progress only through the Relayout call
        // made as each image is stored.
        if (content is not null) _ = LoadImagesAsync(content, _cts.Token);
    }

    /// <summary>Download the article's images one at a time (a dead URL never
    /// stalls the rest; dead ones are simply left out), relaying out as each
    /// one lands.</summary>
    private async Task LoadImagesAsync(ArticleContent content, CancellationToken ct)
    {
        // Duplicates are fetched once and the cap counts distinct URLs, so every block repeating a
        // URL shares one bitmap.
        var urls = content.Blocks
            .Where(b => b.Kind == BlockKind.Image && b.ImageUrl != null)
            .Select(b => b.ImageUrl!)
            .Distinct()
            .Take(MaxImagesPerArticle);
        foreach (var url in urls)
        {
            // Checked before each request, so a cancelled article stops between downloads.
            if (ct.IsCancellationRequested) return;
            Bitmap? bmp = null;
            try
            {
                // Failed or oversized downloads are simply skipped — a dead image isn't an error.
                using var response = await _http.GetAsync(
                    url, HttpCompletionOption.ResponseHeadersRead, ct);
                // Reading only the headers first lets a declared oversized body be refused unread;
                // when no length is declared the comparison is false and the check after reading
                // catches it.
                if (!response.IsSuccessStatusCode ||
                    response.Content.Headers.ContentLength > MaxImageBytes)
                    continue;
                var data = await response.Content.ReadAsByteArrayAsync(ct);
                if (data.Length > MaxImageBytes) continue;
                // Decode returns null for data it cannot read, which falls through to the skip
                // below.
                bmp = Decode(data);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                            or OperationCanceledException or InvalidOperationException or UriFormatException)
            {
                // Only the listed exception types are absorbed: after a cancellation the loop
                // ends, and otherwise the URL is skipped.
                if (ct.IsCancellationRequested) return;
            }
            // A bitmap decoded after the article changed or the control was disposed is freed
            // instead of stored.
            if (bmp == null || ct.IsCancellationRequested || IsDisposed)
            {
                bmp?.Dispose();
                continue;
            }
            // From here the dictionary owns the bitmap and ShowArticle or Dispose frees it; each
            // stored image triggers a full reflow, so it takes its place and pushes later content
            // down.
            _images[url] = bmp;
            Relayout();
            bmp = null;
        }
    }

    /// <summary>Decode the meta icon bytes; undecodable data yields no icon.</summary>
    private static Bitmap? DecodeIcon(byte[]? png)
    {
        if (png == null || png.Length == 0) return null;
        try
        {
            using var ms = new MemoryStream(png);
            using var img = Image.FromStream(ms);
            // Copying into a new Bitmap lets the stream and source image be disposed at once; the
            // icon keeps its own size and is scaled only when painted.
            return new Bitmap(img);
        }
        catch (ArgumentException) { return null; }
        catch (System.Runtime.InteropServices.ExternalException) { return null; }
    }

    private static Bitmap? Decode(byte[] data)
    {
        try
        {
            using var ms = new MemoryStream(data);
            using var img = Image.FromStream(ms);
            // The factor is capped at 1 so small images are never enlarged: 2800×1000 gets 0.5 and
            // becomes 1400×500, while 600×400 stays as is.
            double scale = Math.Min(1.0,
                (double)MaxImageDimension / Math.Max(img.Width, img.Height));
            // Truncation can reach zero for very thin images, so each side is at least 1 px.
            int w = Math.Max(1, (int)(img.Width * scale));
            int h = Math.Max(1, (int)(img.Height * scale));
            // Redrawing into a fresh bitmap detaches the result from the stream that is disposed
            // when this block ends.
            var bmp = new Bitmap(w, h);
            using var g = Graphics.FromImage(bmp);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(img, 0, 0, w, h);
            return bmp;
        }
        catch (ArgumentException) { return null; }
        catch (System.Runtime.InteropServices.ExternalException) { return null; }
        catch (OutOfMemoryException) { return null; }
    }

    private void Relayout()
    {
        // Lays out top to bottom with a running y that each helper advances by its height plus a
        // gap; coordinates are unscrolled, and x starts at Pad.
        _entries.Clear();
        // Width subtracts both margins and a scroll bar, whether or not one is shown, with a 50 px
        // floor: an 800 px client with Pad 12 and a 17 px bar gives 759.
        _layoutWidth = Math.Max(50, ClientSize.Width - 2 * Pad - SystemInformation.VerticalScrollBarWidth);
        if (_content == null)
        {
            // With no content the scroll range collapses and OnPaint draws only the background.
            AutoScrollMinSize = Size.Empty;
            Invalidate();
            return;
        }

        int y = Pad;
        int width = _layoutWidth;
        // One Graphics serves every measurement of this pass and is disposed in finally; the local
        // helpers capture it along with y and width.
        var g = CreateGraphics();
        try
        {
            var spaceCache = new Dictionary<Font, int>();
            int MeasureWord(string word, Font f) => TextRenderer.MeasureText(
                g, word, f, new Size(int.MaxValue, int.MaxValue), WordFlags).Width;
            int SpaceWidth(Font f)
            {
                if (!spaceCache.TryGetValue(f, out int s))
                    spaceCache[f] = s = Math.Max(2, MeasureWord("a a", f) - MeasureWord("aa", f));
                return s;
            }

            // The title uses the theme's title colour; headings inside the body use ForeColor.
            WrapText(new HtmlBlock { Kind = BlockKind.Heading1 }, _content.Title, _h1, _title, 0, 4);
            if (_content.Meta.Length > 0)
            {
                // The author's own icon becomes the tile's concrete head; without
                // one the meta stays plain text.
                if (_metaIcon != null)
                {
                    // The icon is 20 px at 96 DPI, and the meta text is indented past it by 6 px
                    // more.
                    int iconPx = (int)Math.Round(20.0 * DeviceDpi / 96.0);
                    int metaIndent = iconPx + 6;
                    int headerTop = y;
                    WrapText(new HtmlBlock { Kind = BlockKind.Paragraph },
                        _content.Meta, _small, _muted, metaIndent, 0);
                    var metaEntry = _entries[^1];
                    // The header takes the taller of icon and text and centres the shorter: with a
                    // 20 px icon and 14 px of text the text moves down 3 px, and with 40 px of
                    // text the icon sits 10 px below the top.
                    int headerHeight = y - headerTop;
                    int tile = Math.Max(iconPx, headerHeight);
                    int drop = (tile - headerHeight) / 2;
                    if (drop > 0)
                    {
                        metaEntry.Bounds = new Rectangle(metaEntry.Bounds.X, metaEntry.Bounds.Y + drop,
                            metaEntry.Bounds.Width, metaEntry.Bounds.Height);
                        // Fragments hold their own bounds, so they move with the entry; WrapText
                        // always sets Fragments, which the null-forgiving access relies on.
                        foreach (var f in metaEntry.Fragments!)
                            f.Bounds = new Rectangle(f.Bounds.X, f.Bounds.Y + drop,
                                f.Bounds.Width, f.Bounds.Height);
                    }
                    // This entry reuses the Image kind with no URL, and IsMetaIcon lets OnPaint
                    // draw _metaIcon instead of looking up an article image.
                    _entries.Add(new Entry
                    {
                        Block = new HtmlBlock { Kind = BlockKind.Image },
                        IsMetaIcon = true,
                        Bounds = new Rectangle(Pad, headerTop + (tile - iconPx) / 2, iconPx, iconPx)
                    });
                    // Continues below the tile plus 10 px, the same gap the text-only meta gets.
                    y = headerTop + tile + 10;
                }
                else WrapText(new HtmlBlock { Kind = BlockKind.Paragraph },
                    _content.Meta, _small, _muted, 0, 10);
            }

            foreach (var block in _content.Blocks)
            {
                switch (block.Kind)
                {
                    case BlockKind.Heading1:
                        WrapBlock(block, _h1, ForeColor, 0, 6);
                        break;
                    case BlockKind.Heading2:
                        WrapBlock(block, _h2, ForeColor, 0, 6);
                        break;
                    case BlockKind.Heading3:
                        WrapBlock(block, _h3, ForeColor, 0, 6);
                        break;
                    case BlockKind.ListItem:
                        // List text is indented by 12 px plus a DPI-scaled bullet column, 26 px in
                        // all at 96 DPI; WrapRuns draws the bullet inside that column.
                        WrapBlock(block, Font, ForeColor, 12 + (int)Math.Round(14.0 * DeviceDpi / 96.0), 3, bullet: true);
                        break;
                    case BlockKind.Quote:
                        // Quotes are indented and muted here; their left bar is added in OnPaint.
                        WrapBlock(block, Font, _muted, 16, 8);
                        break;
                    case BlockKind.Code:
                        // Code is measured as one word-breaking box rather than tokenised, so its
                        // line breaks stay intact and it carries no clickable links.
                        PlainText(block, block.Text, _mono, ForeColor, 8, 8);
                        break;
                    case BlockKind.Rule:
                        _entries.Add(new Entry
                        {
                            Block = block,
                            Bounds = new Rectangle(Pad, y + 4, width, 1)
                        });
                        y += 12;
                        break;
                    case BlockKind.Image:
                        // Settle once it lands; nothing reserved for the wait.
                        if (block.ImageUrl != null && _images.TryGetValue(block.ImageUrl, out var bmp) && bmp != null)
                        {
                            // Wide images shrink to the text width and keep their aspect ratio: a
                            // 1400×700 bitmap at width 600 is drawn 600×300.
                            double s = Math.Min(1.0, (double)width / bmp.Width);
                            var bounds = new Rectangle(Pad, y,
                                (int)(bmp.Width * s), (int)(bmp.Height * s));
                            _entries.Add(new Entry { Block = block, Bounds = bounds });
                            y += bounds.Height + 8;
                        }
                        break;
                    default:
                        WrapBlock(block, Font, ForeColor, 0, 8);
                        break;
                }
            }

            // A zero width asks for no horizontal scrolling; the height covers everything laid out
            // plus the bottom margin.
            AutoScrollMinSize = new Size(0, y + Pad);
            Invalidate();

            void PlainText(HtmlBlock block, string text, Font font, Color color, int indent, int gapAfter)
            {
                // The indent eats into the width, which never falls below 30 px.
                int maxWidth = Math.Max(30, width - indent);
                var size = TextRenderer.MeasureText(g, text, font, new Size(maxWidth, int.MaxValue), TextFlags);
                _entries.Add(new Entry
                {
                    Block = block,
                    Text = text,
                    Font = font,
                    Color = color,
                    Bounds = new Rectangle(Pad + indent, y, maxWidth, size.Height)
                });
                y += size.Height + gapAfter;
            }

            void WrapText(HtmlBlock block, string text, Font font, Color color, int indent, int gapAfter)
            {
                // A plain string becomes a single run, so it wraps like a paragraph with no
                // styling or link.
                WrapRuns(block, new[] { new HtmlRun { Text = text } }, font, color, indent, gapAfter);
            }

            void WrapBlock(HtmlBlock block, Font font, Color color, int indent, int gapAfter, bool bullet = false)
            {
                // Blocks without runs fall back to their flat Text.
                IReadOnlyList<HtmlRun> runs = block.Runs is { Count: > 0 }
                    ? block.Runs
                    : new[] { new HtmlRun { Text = block.Text } };
                WrapRuns(block, runs, font, color, indent, gapAfter, bullet: bullet);
            }

            void WrapRuns(HtmlBlock block, IReadOnlyList<HtmlRun> runs, Font font, Color color, int indent, int gapAfter, bool bullet = false)
            {
                // Greedy wrap: lineTop tracks the current line and x the offset within it, a word
                // that would pass maxWidth after a space starts a new line, and each placed word
                // becomes a fragment.
                int maxWidth = Math.Max(30, width - indent);
                int x = 0, lineTop = y, lineHeight;
                bool pendingSpace = false;
                int spaceWidth = 0;
                var fragments = new List<Fragment>();
                // Every line gets the height of "Ag" in the block's base font, so styled runs
                // never change the line height.
                lineHeight = TextRenderer.MeasureText(g, "Ag", font, new Size(int.MaxValue, int.MaxValue), WordFlags).Height;

                void Newline()
                {
                    // Pending space is dropped, so no line starts with a space.
                    lineTop += lineHeight;
                    x = 0;
                    pendingSpace = false;
                }

                foreach (var run in runs)
                {
                    var runFont = StyledFont(font, run.Bold, run.Italic, run.Href != null);
                    var runColor = run.Href != null ? _link : color;
                    foreach (Match match in TokenSplit.Matches(run.Text))
                    {
                        string token = match.Value;
                        // An explicit newline breaks even an empty line, so consecutive breaks
                        // give blank lines.
                        if (token == "\n") { Newline(); continue; }
                        if (char.IsWhiteSpace(token[0])) 
                        { 
                            // Blanks at a line start are ignored; otherwise one space is
                            // remembered, measured in the font of the run it belongs to.
                            if (x > 0) 
                            { 
                                pendingSpace = true; 
                                spaceWidth = SpaceWidth(runFont);
                            } 
                            continue; 
                        }
                        int wordWidth = MeasureWord(token, runFont);
                        int extra = pendingSpace ? spaceWidth : 0;
                        // Wrapping happens only at a remembered space, so a word glued to the
                        // previous one across a run boundary, such as a bold suffix, stays on the
                        // line when it fits.
                        if (x > 0 && pendingSpace && x + extra + wordWidth > maxWidth) { Newline(); extra = 0; }
                        // A word is placed if it fits after the space, or if it starts a line and
                        // fits the full width; anything else goes to the branch below.
                        if (wordWidth <= maxWidth - x - extra || (x == 0 && wordWidth <= maxWidth))
                        {
                            // Applies only when the previous fragment belongs to the same link and
                            // lies on this line; zeroing extra keeps the space from being added
                            // twice.
                            if (extra > 0 && fragments.Count > 0 && run.Href != null &&
                                fragments[^1].Href == run.Href && fragments[^1].Bounds.Y == lineTop)
                            {
                                // Words of one link on the same line take the space between
                                // them into the previous fragment, so the underline is unbroken.
                                fragments[^1].Text += '\u00A0';
                                fragments[^1].Bounds = new Rectangle(
                                    fragments[^1].Bounds.X, fragments[^1].Bounds.Y,
                                    fragments[^1].Bounds.Width + extra, fragments[^1].Bounds.Height);
                                x += extra;
                                extra = 0;
                            }
                            x += extra;
                            fragments.Add(new Fragment
                            {
                                Text = token, Font = runFont, Color = runColor, Href = run.Href,
                                Bounds = new Rectangle(Pad + indent + x, lineTop, wordWidth, lineHeight)
                            });
                            x += wordWidth;
                            pendingSpace = false;
                        }
                        else
                        {
                            // An overlong token (URL, code): emit the longest
                            // prefix that fits, then continue from the next line. Newline()
                            // clears any pending space between them.
                            string rest = token;
                            // This branch also takes a word that follows the previous fragment
                            // with no space and does not fit. The word moves to a new line and is
                            // split only if still too wide. n grows while one more character fits
                            // but is always at least 1, so each pass makes progress: with room for
                            // 5 characters, 12 become parts of 5, 5 and 2.
                            while (rest.Length > 0)
                            {
                                if (x > 0) Newline();
                                int n = 1;
                                while (n < rest.Length && MeasureWord(rest[..(n + 1)], runFont) <= maxWidth) n++;
                                string part = rest[..n];
                                int partWidth = MeasureWord(part, runFont);
                                fragments.Add(new Fragment
                                {
                                    Text = part, Font = runFont, Color = runColor, Href = run.Href,
                                    Bounds = new Rectangle(Pad + indent, lineTop, partWidth, lineHeight)
                                });
                                // The line continues after the last part, so a following word can
                                // share it.
                                x = partWidth;
                                rest = rest[n..];
                            }
                            pendingSpace = false;
                        }
                    }
                }

                if (bullet)
                {
                    // The bullet sits left of the indent on the block's first line, in the base
                    // font and block colour, even when the first run is a link.
                    fragments.Add(new Fragment
                    {
                        Text = "\u2022",
                        Font = font,
                        Color = color,
                        Bounds = new Rectangle(Pad + indent - (int)Math.Round(14.0 * DeviceDpi / 96.0), y, 10, lineHeight)
                    });
                }

                // Height covers every line started, at least one, so an empty block still takes a
                // line; three 18 px lines give 54.
                int height = lineTop + lineHeight - y;
                // Bounds span the full text width, and LinkAt uses them as a vertical filter
                // before testing fragments.
                _entries.Add(new Entry
                {
                    Block = block,
                    Fragments = fragments,
                    Font = font,
                    Color = color,
                    Bounds = new Rectangle(Pad + indent, y, maxWidth, height)
                });
                y += height + gapAfter;
            }
        }
        finally
        {
            g.Dispose();
        }
    }

    private Font StyledFont(Font baseFont, bool bold, bool italic, bool underline)
    {
        // Styles are only added to the base font's own; when nothing is added, the base font
        // itself is returned and no font is created.
        var style = baseFont.Style;
        if (bold) style |= FontStyle.Bold;
        if (italic) style |= FontStyle.Italic;
        if (underline) style |= FontStyle.Underline;
        if (style == baseFont.Style) return baseFont;
        // Cached per base font and style, so each combination is built once per font set.
        if (!_styled.TryGetValue((baseFont, style), out var font))
        {
            font = new Font(baseFont, style);
            _styled[(baseFont, style)] = font;
        }
        return font;
    }

    /// <summary>The link at a client point, hit-tested against the laid-out fragments.</summary>
    private string? LinkAt(Point client)
    {
        // Converts to unscrolled coordinates: AutoScrollPosition.Y is negative when scrolled, so y
        // 50 after scrolling down 300 px tests layout y 350; x needs no shift with no horizontal
        // scrolling.
        int dy = client.Y - AutoScrollPosition.Y;
        foreach (var entry in _entries)
        {
            // Only fragment entries can hold links, and entries whose vertical span misses the
            // point are skipped before their fragments are tested.
            if (entry.Fragments == null || dy < entry.Bounds.Top || dy > entry.Bounds.Bottom) continue;
            foreach (var f in entry.Fragments)
                if (f.Href != null && f.Bounds.Contains(client.X, dy)) return f.Href;
        }
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Any link fragment under the pointer shows the hand cursor.
        Cursor = LinkAt(e.Location) != null ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        var href = LinkAt(e.Location);
        // Only the left button follows links; the run's Href is passed as stored.
        if (href != null) BrowserLauncher.Open(href);
    }

    protected override void OnResize(EventArgs e)
    {
        // The width formula matches Relayout's, so comparing with _layoutWidth is exact;
        // height-only changes need no reflow because the layout never depends on height.
        base.OnResize(e);
        // A width change reflows text; nothing happens when the width is unchanged.
        if (Math.Max(50, ClientSize.Width - 2 * Pad - SystemInformation.VerticalScrollBarWidth) != _layoutWidth
            && _content != null)
            Relayout();
    }

    /// <summary>Repaint the whole view after scrolling.</summary>
    protected override void OnScroll(ScrollEventArgs se)
    {
        base.OnScroll(se);
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Wheel scrolling moves the view too, so it gets the same full repaint as the scroll bar.
        base.OnMouseWheel(e);
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Clicking takes focus, which the view accepts because TabStop is set.
        Focus();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        // Added to each unscrolled y to get its on-screen position.
        int shift = AutoScrollPosition.Y;
        if (_content == null) return;
        // Entries outside the viewport are skipped.
        foreach (var entry in _entries)
        {
            var r = entry.Bounds;
            r.Y += shift;
            // Skips entries wholly above or below the client area.
            if (r.Bottom < 0 || r.Top > ClientSize.Height) continue;
            switch (entry.Block.Kind)
            {
                case BlockKind.Image:
                    // Metadata icon first, then article images — independent paths
                    // picked apart on the entry flag the layout set
                    if (entry.IsMetaIcon)
                    {
                        if (_metaIcon != null)
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(_metaIcon, r);
                        }
                        break;
                    }
                    // Article images are looked up by URL at paint time and scaled into the bounds
                    // Relayout computed.
                    if (entry.Block.ImageUrl == null || !_images.TryGetValue(entry.Block.ImageUrl, out var bmp) || bmp == null)
                        break;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(bmp, r);
                    break;
                case BlockKind.Rule:
                    // Drawn along the top edge of its 1 px bounds in the theme's rule colour.
                    using (var pen = new Pen(_rule))
                        g.DrawLine(pen, r.Left, r.Top, r.Right, r.Top);
                    break;
                default:
                    if (entry.Fragments != null)
                    {
                        // The bar sits 4 px past the margin, inside the quote's 16 px indent, for
                        // the entry's full height.
                        if (entry.Block.Kind == BlockKind.Quote)
                            using (var bar = new SolidBrush(_rule))
                                g.FillRectangle(bar, Pad + 4, r.Top, 3, r.Height);
                        foreach (var f in entry.Fragments)
                        {
                            var at = new Point(f.Bounds.X, f.Bounds.Y + shift);
                            // Fragments of a tall entry are culled one by one as well.
                            if (at.Y + f.Bounds.Height < 0 || at.Y > ClientSize.Height) continue;
                            TextRenderer.DrawText(g, f.Text, f.Font, at, f.Color, WordFlags);
                        }
                    }
                    else if (entry.Font != null)
                    {
                        if (entry.Block.Kind == BlockKind.Quote)
                            using (var bar = new SolidBrush(_rule))
                                g.FillRectangle(bar, Pad + 4, r.Top, 3, r.Height);
                        // Code entries word-break within their full bounds, the same way PlainText
                        // measured them.
                        TextRenderer.DrawText(g, entry.Text, entry.Font, r, entry.Color, TextFlags);
                    }
                    break;
            }
        }
    }

    // Splits text into newlines, runs of blanks and words.
    private static readonly Regex TokenSplit = new("\\n|[ \\t]+|[^\\s]+", RegexOptions.Compiled);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling first makes a pending LoadImagesAsync dispose what it decodes instead of
            // storing it.
            _cts?.Cancel();
            _cts?.Dispose();
            foreach (var b in _images.Values) b?.Dispose();
            _images.Clear();
            _metaIcon?.Dispose();
            // Current fonts first, then every retired and cached styled font.
            _h1.Dispose();
            _h2.Dispose();
            _h3.Dispose();
            _mono.Dispose();
            _small.Dispose();
            foreach (var f in _retired.Concat(_styled.Values)) f.Dispose();
        }
        base.Dispose(disposing);
    }
}
