using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace RssCafe;

/// <summary>Glyph icons drawn from the Segoe MDL2 Assets font, image decoding for site icons and theme images,
/// and the toolbar/status icons (a theme icon wins over the built-in glyph).</summary>
internal static class IconFactory
{
    private const string GlyphFontName = "Segoe MDL2 Assets";

    /// <summary>A transparent px×px bitmap with the code point centred on it.</summary>
    public static Bitmap Glyph(int px, int codePoint, Color color)
    {
        var bmp = new Bitmap(px, px, PixelFormat.Format32bppArgb);
        // A value that is no Unicode scalar leaves the bitmap empty.
        if (codePoint is < 0 or > 0x10FFFF or (>= 0xD800 and <= 0xDFFF)) return bmp;
        using var g = Graphics.FromImage(bmp);
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using var font = GlyphFont(px * 0.9f);
        using var brush = new SolidBrush(color);
        // No LineLimit: a fallback font's line can be taller than the bitmap and must still be drawn.
        using var format = new StringFormat(StringFormat.GenericTypographic)
        { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoClip | StringFormatFlags.NoWrap };
        g.DrawString(char.ConvertFromUtf32(codePoint), font, brush, new RectangleF(0, 0, px, px), format);
        return bmp;
    }

    // GDI+ substitutes another family for a missing font, so the family name tells whether the icon font is there.
    private static Font GlyphFont(float sizePx)
    {
        var font = new Font(GlyphFontName, sizePx, GraphicsUnit.Pixel);
        if (font.FontFamily.Name == GlyphFontName) return font;
        font.Dispose();
        return new Font(SystemFonts.DefaultFont.FontFamily, sizePx, GraphicsUnit.Pixel);
    }

    /// <summary>Decodes an image and scales it to fit px×px, centred; null when the data is no image.</summary>
    public static Bitmap? FromPng(byte[] png, int px)
    {
        try
        {
            using var stream = new MemoryStream(png);
            using var source = Image.FromStream(stream);
            var bmp = new Bitmap(px, px, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            float scale = Math.Min((float)px / source.Width, (float)px / source.Height);
            float w = source.Width * scale, h = source.Height * scale;
            g.DrawImage(source, (px - w) / 2, (px - h) / 2, w, h);
            return bmp;
        }
        catch (Exception ex) when (IsBadImage(ex))
        {
            return null;
        }
    }

    /// <summary>Site icon bytes (ICO: its largest frame; PNG, GIF, JPEG, BMP) as PNG; null when undecodable.</summary>
    public static byte[]? ToPng(byte[] data)
    {
        try
        {
            using var stream = new MemoryStream(data);
            using var image = IsIco(data) ? LargestIcoFrame(data) : Image.FromStream(stream);
            using var output = new MemoryStream();
            image.Save(output, ImageFormat.Png);
            return output.ToArray();
        }
        catch (Exception ex) when (IsBadImage(ex))
        {
            return null;
        }
    }

    // Downloaded bytes can be anything; these are the ways the decoders say "not an image".
    private static bool IsBadImage(Exception ex) =>
        ex is ArgumentException or ExternalException or OutOfMemoryException or IOException or IndexOutOfRangeException;

    private static bool IsIco(byte[] d) => d.Length >= 22 && d[0] == 0 && d[1] == 0 && d[2] == 1 && d[3] == 0 && d[4] + d[5] > 0;

    // ICONDIR: 6 bytes, then 16-byte entries (width, height, colours, reserved, planes, bit count, size, offset); 0 means 256.
    private static Image LargestIcoFrame(byte[] d)
    {
        int count = BitConverter.ToUInt16(d, 4), best = 6;
        long bestScore = -1;
        for (int i = 0, e = 6; i < count && e + 16 <= d.Length; i++, e += 16)
        {
            long score = (long)(d[e] == 0 ? 256 : d[e]) * (d[e + 1] == 0 ? 256 : d[e + 1]) * 64 + BitConverter.ToUInt16(d, e + 6);
            if (score > bestScore) { bestScore = score; best = e; }
        }
        int width = d[best] == 0 ? 256 : d[best], height = d[best + 1] == 0 ? 256 : d[best + 1];
        int size = BitConverter.ToInt32(d, best + 8), offset = BitConverter.ToInt32(d, best + 12);
        // A frame stored as PNG is a complete PNG file inside the icon.
        if (offset >= 0 && offset + 8 <= d.Length && d[offset] == 0x89 && d[offset + 1] == 'P' && d[offset + 2] == 'N' && d[offset + 3] == 'G')
        {
            using var png = Image.FromStream(new MemoryStream(d, offset, Math.Min(size, d.Length - offset)));
            return new Bitmap(png);
        }
        using var icon = new Icon(new MemoryStream(d), width, height);
        return icon.ToBitmap();
    }

    public static Bitmap StatusWarning(int px) => ThemeManager.Icon("Status.Warning", px) ?? Glyph(px, 0xE7BA, Color.FromArgb(230, 140, 0));

    public static Bitmap ToolNewFolder(int px) => Tool("Tool.NewFolder", 0xE8F4, px);

    public static Bitmap ToolNewFeed(int px) => Tool("Tool.NewFeed", 0xE710, px);

    public static Bitmap ToolMarkRead(int px) => Tool("Tool.MarkRead", 0xE8C3, px);

    public static Bitmap ToolRefresh(int px) => Tool("Tool.Refresh", 0xE72C, px);

    public static Bitmap ToolStop(int px) => Tool("Tool.Stop", 0xE71A, px);

    public static Bitmap ToolFilter(int px) => Tool("Tool.FiltersActive", 0xE71C, px);

    private static Bitmap Tool(string themeKey, int codePoint, int px) =>
        ThemeManager.Icon(themeKey, px) ?? Glyph(px, codePoint, ThemeManager.Color("Bar.Text", SystemColors.ControlText));
}
