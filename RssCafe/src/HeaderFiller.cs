using System.Drawing;
using System.Runtime.InteropServices;

namespace RssCafe;

/// <summary>
/// Overpaints the band of <see cref="ListView"/> header that lies right of the
/// last column, using the header's own drawn background colours. The header is
/// painted as a child after the owner, so nothing we draw in the owner's paint
/// survives; WM_PAINT on the header is the last thing that lands.
/// </summary>
internal sealed class HeaderFiller : NativeWindow
{
    private const int WmPaint = 0x000F;
    /// <summary>
    /// This is LVM_FIRST (0x1000) + 31, the message that returns the ListView's header handle.
    /// </summary>
    private const int LvmGetHeader = 0x1000 + 31;
    private const int HdmGetItemCount = 0x1200;
    private const int HdmGetItemRect = 0x1207;

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, ref Rect rect);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hWnd, out Rect rect);

    private readonly Func<Color> _back;
    private readonly Func<Color> _rule;

    public HeaderFiller(Func<Color> back, Func<Color> rule)
    { _back = back; _rule = rule; }

    /// <summary>(Re)attach to the list's header. Call on handle creation and
    /// whenever columns change (the header is recreated then).</summary>
    public void Attach(ListView list)
    {
        // A NativeWindow holds one handle, so the old header is released first.
        if (Handle != IntPtr.Zero) ReleaseHandle();
        // Without a list handle the filler stays detached until Attach is called again.
        if (!list.IsHandleCreated) return;
        // Without user32 (Mono on Linux) there is no native header to attach to.
        try
        {
            var h = SendMessage(list.Handle, LvmGetHeader, IntPtr.Zero, IntPtr.Zero);
            if (h != IntPtr.Zero) AssignHandle(h);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }

    public void Detach() { if (Handle != IntPtr.Zero) ReleaseHandle(); }

    protected override void WndProc(ref Message m)
    {
        // The header paints itself first, and the band is then drawn over that result.
        base.WndProc(ref m);
        if (m.Msg != WmPaint || Handle == IntPtr.Zero) return;
        // Paint must never throw; bail quietly on any GDI/handle error.
        try { Overpaint(); }
        catch (Exception ex) when (ex is ExternalException or ArgumentException or InvalidOperationException or DllNotFoundException or EntryPointNotFoundException) { }
    }

    private void Overpaint()
    {
        int count = (int)SendMessage(Handle, HdmGetItemCount, IntPtr.Zero, IntPtr.Zero);
        if (count <= 0 || !GetClientRect(Handle, out var header)) return;
        Rect last = default;
        // The loop keeps the item with the largest Right rather than the last index. Zero-width
        // items never win.
        for (int i = 0; i < count; i++)
        {
            Rect r = default;
            SendMessage(Handle, HdmGetItemRect, i, ref r);
            if (r.Right > last.Right) last = r;
        }
        if (last.Right >= header.Right) return;            // header full, nothing to fill

        using var g = Graphics.FromHwnd(Handle);
        // For example, a header with Right 600 and a last column ending at 450 gives a band at x
        // 450 that is 150 wide.
        var gap = new Rectangle(last.Right, 0, header.Right - last.Right, header.Bottom);
        // The colour delegates are called on every paint, so theme changes appear on the next
        // repaint.
        using (var fill = new SolidBrush(_back()))
            g.FillRectangle(fill, gap);
        // Mimic a header item's bottom trim so the band reads as another item.
        using var rule = new Pen(_rule());
        // Bottom is exclusive, so a header 24 high gets its trim line at y 23.
        g.DrawLine(rule, gap.Left, header.Bottom - 1, gap.Right, header.Bottom - 1);
    }
}
