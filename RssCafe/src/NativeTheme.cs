/*
 * Applies native Windows theming to WinForms controls and forms through P/Invoke calls into
 * uxtheme, dwmapi, user32 and winmm. SetDark switches a control's visual theme and, for list
 * views, the separate header window as well. ApplyTitleBar first calls SetDarkTitleBar, then on
 * newer builds sets caption, border and text colours through SetColorAttribute, and finally forces
 * the frame to be redrawn. The themed methods return silently when no window handle exists yet,
 * and all the native calls swallow only missing-DLL or missing-entry-point errors.
 * ThemedScrollPanel calls SetDark once its own handle is created.
 */
using System.Drawing;
using RssCafe.Core;

namespace RssCafe;

/// <summary>Windows 11 chrome helpers for the desktop shell.</summary>
internal static class NativeTheme
{
    private const int LvmGetHeader = 0x101F;
    private const uint SndAsync = 0x0001;
    private const uint SndNoDefault = 0x0002;
    private const uint SndAlias = 0x00010000;
    /// <summary>
    /// These are DWM window attribute ids passed to DwmSetWindowAttribute by SetColorAttribute.
    /// </summary>
    private const int DwmBorderColor = 34;
    private const int DwmCaptionColor = 35;
    private const int DwmTextColor = 36;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpFrameChanged = 0x0020;

    [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hwnd, string? appName, string? idList);

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        nint hWnd,
        nint after,
        int x,
        int y,
        int cx,
        int cy,
        uint flags);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    [System.Runtime.InteropServices.DllImport("winmm.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool PlaySound(string? sound, nint module, uint flags);

    /// <summary>Apply themed scrollbars and list headers where supported.</summary>
    public static void SetDark(System.Windows.Forms.Control control, bool dark)
    {
        // Reading Handle would force the window to be created, so an uncreated control is left
        // alone; ThemedScrollPanel calls this again from OnHandleCreated.
        if (!control.IsHandleCreated)
        {
            return;
        }

        // Only load and entry-point failures are swallowed, so the themes are simply skipped where
        // the library lacks them, while other exceptions still propagate.
        try
        {
            SetWindowTheme(control.Handle, dark ? "DarkMode_Explorer" : null, null);
            if (control is System.Windows.Forms.ListView)
            {
                _ = SendMessage(control.Handle, 0x1036, 1, IntPtr.Zero);
                // The header is its own child window and does not inherit the list view's theme,
                // so it is themed separately; a zero handle means there is no header.
                var header = SendMessage(control.Handle, LvmGetHeader, IntPtr.Zero, IntPtr.Zero);
                if (header != IntPtr.Zero)
                {
                    SetWindowTheme(header, dark ? "DarkMode_ItemsView" : null, null);
                }
            }
        }
        catch (System.Exception ex) when (ex is System.DllNotFoundException or System.EntryPointNotFoundException)
        {
        }
    }

    /// <summary>Title bar colours for a form.</summary>
    public static void ApplyTitleBar(
        System.Windows.Forms.Form form,
        Theme theme,
        bool enabled)
    {
        if (!form.IsHandleCreated)
        {
            return;
        }

        try
        {
            SetDarkTitleBar(form, enabled && theme.IsDark);
            // Caption, border and text colours are set only on build 22000 or later, while the
            // dark title bar above is attempted on every build.
            if (System.Environment.OSVersion.Version.Build >= 22000)
            {
                Color? caption = enabled ? ThemeManager.Color(theme, "Bar.Back") : null;
                // A theme without a Bar.Text colour gets black or white text chosen from the
                // caption colour; with no caption colour, the text attribute is reset as well.
                Color? text = enabled && caption is { } captionColor
                    ? ThemeManager.Color(theme, "Bar.Text") ?? ContrastText(captionColor)
                    : null;
                SetColorAttribute(form, DwmCaptionColor, caption);
                SetColorAttribute(form, DwmBorderColor, caption);
                SetColorAttribute(form, DwmTextColor, text);
            }

            // Moving, sizing, z-order and activation are all suppressed, so the only effect is a
            // frame change that makes the new DWM attributes visible at once.
            _ = SetWindowPos(
                form.Handle,
                IntPtr.Zero,
                0,
                0,
                0,
                0,
                SwpNoMove | SwpNoSize | SwpNoZOrder | SwpNoActivate | SwpFrameChanged);
        }
        catch (System.Exception ex) when (ex is System.DllNotFoundException or System.EntryPointNotFoundException)
        {
        }
    }

    /// <summary>
    /// GetBrightness is the HSL lightness from 0 to 1; for example, (32, 32, 32) gives about 0.13,
    /// so white text is chosen.
    /// </summary>
    private static Color ContrastText(Color back) =>
        back.GetBrightness() < 0.5f ? Color.White : Color.Black;

    private static void SetColorAttribute(System.Windows.Forms.Form form, int attribute, Color? color)
    {
        // Packs the colour with red in the low byte, so R=0x20, G=0x40, B=0x60 becomes 0x00604020;
        // a null colour sends all ones instead.
        var value = color is { } c ? (c.R | (c.G << 8) | (c.B << 16)) : unchecked((int)0xFFFFFFFF);
        _ = DwmSetWindowAttribute(form.Handle, attribute, ref value, sizeof(int));
    }

    public static void SetDarkTitleBar(System.Windows.Forms.Form form, bool dark)
    {
        if (!form.IsHandleCreated)
        {
            return;
        }

        try
        {
            var value = dark ? 1 : 0;
            // Attribute 20 is tried first, and attribute 19 only when that call returns a nonzero
            // result.
            if (DwmSetWindowAttribute(form.Handle, 20, ref value, sizeof(int)) != 0)
            {
                _ = DwmSetWindowAttribute(form.Handle, 19, ref value, sizeof(int));
            }
        }
        catch (System.Exception ex) when (ex is System.DllNotFoundException or System.EntryPointNotFoundException)
        {
        }
    }

    public static bool PlayWindowsNotification()
    {
        try
        {
            // Plays the named system sound alias asynchronously with no fallback to a default
            // sound; the result is PlaySound's own success flag.
            return PlaySound("Notification.Default", IntPtr.Zero, SndAsync | SndNoDefault | SndAlias);
        }
        catch (System.Exception ex) when (ex is System.DllNotFoundException or System.EntryPointNotFoundException)
        {
            return false;
        }
    }
}

/// <summary>Panel that applies the dark or light native theme to its scrollbars.</summary>
internal sealed class ThemedScrollPanel : System.Windows.Forms.Panel
{
    /// <summary>
    /// The flag is kept out of designer-generated code, so it must be set in code before the handle
    /// is created.
    /// </summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool Dark { get; set; }

    protected override void OnHandleCreated(System.EventArgs e)
    {
        base.OnHandleCreated(e);
        NativeTheme.SetDark(this, Dark);
    }
}
