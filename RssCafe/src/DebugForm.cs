using System.Runtime.InteropServices;

namespace RssCafe;

/// <summary>
/// Shows the debug report read-only, with a button that copies it to the clipboard.
/// </summary>
internal sealed class DebugForm : Form
{
    public DebugForm(string report)
    {
        UiKit.SetupDialog(this, Loc.T("Debug.Title"));
        var root = UiKit.NewRoot();
        var text = new TextBox
        {
            Text = UiKit.TextBoxLines(report),
            Multiline = true,
            ReadOnly = true,
            BackColor = SystemColors.Window,
            WordWrap = false,
            ScrollBars = ScrollBars.Both,
            Font = new Font(FontFamily.GenericMonospace, 9f),
            Size = new Size(720, 420),
            Margin = new Padding(0),
        };
        UiKit.AddControl(root, text);
        var copy = UiKit.MakeButton(Loc.T("Debug.Copy"));
        copy.Click += (_, _) =>
        {
            // Another program may hold the clipboard for a moment.
            try { Clipboard.SetText(report); copy.Text = Loc.T("Debug.Copied"); }
            catch (ExternalException) { copy.Text = Loc.T("Debug.CopyFailed"); }
        };
        var close = UiKit.MakeButton(Loc.T("Dialog.Close"), DialogResult.Cancel);
        UiKit.AddControl(root, UiKit.ButtonRow(close, copy));
        CancelButton = close;
        // The report opens at its top, not fully selected.
        Shown += (_, _) => { text.SelectionStart = 0; text.SelectionLength = 0; close.Focus(); };
        UiKit.Finish(this, root);
    }
}
