/*
 * Builds the tray icon from the app icon, with a count badge drawn in its lower right corner, and
 * manages the native icon handles behind it. Each Create renders into a fresh 32-bit bitmap at the
 * current small-icon size, turns it into a native icon and returns an Icon that wraps that handle.
 * The factory owns those handles. It keeps the newest and the one before it alive and destroys
 * older ones on the next Create, or both in Dispose.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace RssCafe;
/// <summary>
/// Creates the tray icon with an unread badge drawn into its lower
/// right corner. The tray icon itself has no built-in count, so it is
/// drawn in.
///
/// The icon is rendered at the real small-icon metrics with smoothing,
/// so it stays crisp on 100% and 200% displays.
/// </summary>
internal sealed class TrayIconFactory : IDisposable
{
    /// <summary>
    /// Handle of the icon most recently returned by Create. Trace: the first call sets it to h1.
    /// The second moves h1 into _previous and sets h2. The third destroys h1, so at most two
    /// handles are alive at once.
    /// </summary>
    private IntPtr _handle;

    // The icon handed out before the current one. It is destroyed on the
    // next Create, so the icon the tray may still be showing is never
    // destroyed underneath it.
    private IntPtr _previous;

    [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
    private static extern bool DestroyIconNative(IntPtr handle);

    // Without user32 (Mono on Linux) there is no native icon to destroy.
    private static bool DestroyIcon(IntPtr handle)
    {
        // The filter turns only a missing library or entry point into false; any other exception
        // still propagates.
        try { return DestroyIconNative(handle); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// The returned Icon does not own its handle (Icon.FromHandle), so disposing it frees nothing;
    /// the handle lives until the second following Create or until Dispose.
    /// </summary>
    public Icon Create(int count)
    {
        // THIS IS THE ORDER OF EVENTS
        //
        // Get the real small-icon metrics for the current display.
        // Draw the app icon into a fresh bitmap with smoothing on.
        // Count > 0: draw the red badge with the number.
        // GetHicon, Icon.FromHandle, queue the old icon for destruction.

        Size small = SystemInformation.SmallIconSize;
        using Icon icon = AppInfo.LoadIcon(Math.Max(small.Width, 16));
        using Bitmap bitmap = new(small.Width, small.Height, PixelFormat.Format32bppArgb);
        IntPtr handle;
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // An ARGB bitmap cleared to transparent keeps the pixels outside the app icon's shape
            // see-through in the tray.
            graphics.Clear(Color.Transparent);
            // The icon was loaded at least 16 wide and is scaled here to exactly the small-icon
            // size, e.g. 16x16 at 100% or 32x32 at 200%.
            graphics.DrawIcon(icon, new Rectangle(0, 0, small.Width, small.Height));

            if (count > 0)
            {
                // A 100+ count can't show the number at tray scale, but "99+" is readable.
                string text = count > 99
                    ? "99+"
                    : count.ToString(CultureInfo.InvariantCulture);
                // Example at 16 px: "7" gives 8 px, and "99+" gives 16 * 0.42 = 6.72 px. The
                // three-character text gets the smaller font so it fits the corner.
                float fontSize = small.Height * (text.Length > 2 ? 0.42f : 0.5f);

                using Font font = new("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
                // Measuring and drawing both use GenericTypographic, so the measured size has no
                // extra padding and matches what is drawn, which the centring below relies on.
                SizeF textSize = graphics.MeasureString(
                    text,
                    font,
                    PointF.Empty,
                    StringFormat.GenericTypographic);

                // A bit wider than the text, and never narrower than it is high.
                float width = Math.Max(textSize.Width + small.Width * 0.18f, small.Height * 0.55f);
                float height = small.Height * 0.55f;
                // Anchored to the bottom-right corner: at 16 px the height is 8.8, and the left
                // edge is 16 - width, so a wide "99+" badge grows leftwards over the icon.
                RectangleF pillRect = new(
                    small.Width - width,
                    small.Height - height,
                    width,
                    height);

                using GraphicsPath pill = Pill(pillRect);
                using SolidBrush badge = new(Color.FromArgb(0xD9, 0x2D, 0x20));
                graphics.FillPath(badge, pill);

                using SolidBrush textBrush = new(Color.White);
                // Centres the measured text inside the pill by splitting the leftover width and
                // height equally on both sides.
                graphics.DrawString(
                    text,
                    font,
                    textBrush,
                    pillRect.Left + (pillRect.Width - textSize.Width) / 2f,
                    pillRect.Top + (pillRect.Height - textSize.Height) / 2f,
                    StringFormat.GenericTypographic);
            }
        }

        // GetHicon creates a new native icon every time, which is why the old handles must be
        // destroyed below.
        handle = bitmap.GetHicon();

        Icon result = Icon.FromHandle(handle);

        // The icon handed out last time may still be shown, so only the
        // one before it is destroyed now.
        if (_previous != IntPtr.Zero)
        {
            DestroyIcon(_previous);
        }
        // The shift happens only after the old _previous was destroyed, so no handle is lost or
        // destroyed twice.
        _previous = _handle;
        _handle = handle;
        return result;
    }

    /// <summary>
    /// A capsule/stadium outline (iOS-style pill) filling the given
    /// rectangle, with semicircular ends.
    /// </summary>
    private static GraphicsPath Pill(RectangleF r)
    {
        // Each end is a circle of diameter d equal to the height, so the width must be at least d
        // for the two arcs not to overlap; the Max in Create ensures that.
        float d = r.Height;
        GraphicsPath path = new();
        // The left arc sweeps from the bottom through the left to the top, and the right arc from
        // the top through the right to the bottom. CloseFigure then adds the straight bottom edge.
        path.AddArc(r.Left, r.Top, d, d, 90, 180);
        path.AddArc(r.Right - d, r.Top, d, d, 270, 180);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Icons returned earlier by Create point at destroyed handles after this, so the tray must
    /// stop using them first.
    /// </summary>
    public void Dispose()
    {
        if (_handle != IntPtr.Zero)
        {
            DestroyIcon(_handle);
            _handle = IntPtr.Zero;
        }
        if (_previous != IntPtr.Zero)
        {
            DestroyIcon(_previous);
            _previous = IntPtr.Zero;
        }
    }
}
