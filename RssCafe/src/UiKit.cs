/*
 * Builds the shared pieces of the app's own WinForms dialogs: buttons, button rows, warning rows
 * and a single-column layout panel. A dialog is built in a fixed order: SetupDialog suspends
 * layout and sets the form's frame, and NewRoot makes the content panel. AddField, AddControl,
 * AddOkCancel and AddSingleButton then append rows one after another. Finish attaches the panel
 * and resumes layout. Rows land in call order because each helper takes the panel's RowCount as
 * its row index and increments it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RssCafe;

// Shared buttons and scaffolding for the app's own WinForms dialogs.
internal static class UiKit
{
    // "Something is wrong with this" colour used by warning rows.
    public static readonly Color WarningColor = Color.FromArgb(214, 106, 0);

    // Every button the app's own dialogs show, so they all have the same
    // size, padding and margin instead of bare WinForms defaults.
    public static Button MakeButton(string text, DialogResult result = DialogResult.None) =>
        new()
        {
            Text = text,
            DialogResult = result,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(90, 30),
            Padding = new Padding(10, 2, 10, 2),
            Margin = new Padding(6, 0, 0, 0),
        };

    // A right-aligned row holding the given buttons in order.
    public static FlowLayoutPanel ButtonRow(params Button[] buttons)
    {
        // RightToLeft flow means the first button passed ends up rightmost; with WrapContents off
        // the buttons never break onto a second line.
        FlowLayoutPanel row = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0, 14, 0, 0),
        };
        row.Controls.AddRange(buttons);
        return row;
    }

    // A warning icon followed by an orange, wrapping label.
    public static Control WarningRow(string text, int maxTextWidth = 700)
    {
        // The row grows with its content: the icon stays 20x20 and the label wraps at
        // maxTextWidth.
        FlowLayoutPanel row = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 12),
        };
        // ToBitmap makes a fresh bitmap of the system warning icon, which Zoom scales to fit the
        // 20x20 box.
        PictureBox icon = new()
        {
            Image = SystemIcons.Warning.ToBitmap(),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(20, 20),
            Margin = new Padding(0, 0, 6, 0),
        };
        // A zero height in MaximumSize leaves the height free, so long text wraps at maxTextWidth
        // and grows downward. UseMnemonic off keeps an ampersand in the text as a literal
        // character.
        Label label = new()
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(maxTextWidth, 0),
            ForeColor = WarningColor,
            UseMnemonic = false,
            Margin = new Padding(0, 2, 0, 0),
        };
        row.Controls.Add(icon);
        row.Controls.Add(label);
        return row;
    }

    // Shared scaffolding for the app's own dialogs: standard icon,
    // fixed dialog border, centred on its owner, sized to its content,
    // and DPI auto-scaling. Layout stays suspended until Finish.
    public static void SetupDialog(Form form, string title)
    {
        // Matched by the ResumeLayout in Finish; a dialog set up here but never passed to Finish
        // keeps its layout suspended.
        form.SuspendLayout();
        // Together with Dpi scaling, the sizes in this file are read as 96-DPI values and scaled
        // by the display's ratio, e.g. the 90x30 button minimum becomes about 180x60 at 192 DPI.
        form.AutoScaleDimensions = new SizeF(96F, 96F);
        form.AutoScaleMode = AutoScaleMode.Dpi;
        form.Text = title;
        form.Icon = AppInfo.LoadIcon(32);
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.StartPosition = FormStartPosition.CenterParent;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.ShowInTaskbar = false;
        // GrowAndShrink makes the form size itself to the root panel, so a dialog never needs a
        // fixed size.
        form.AutoSize = true;
        form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
    }

    // A padded single-column root panel for a dialog's content, with
    // its one AutoSize column; rows are appended by AddField/AddControl.
    public static TableLayoutPanel NewRoot()
    {
        // Docked to fill, the panel's 16 px padding becomes the dialog's margin on every side.
        TableLayoutPanel root = new()
        {
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            Padding = new Padding(16),
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        return root;
    }

    // Adds a caption + input pair as two fresh AutoSize rows on the
    // root panel. The input spans the full width but keeps its natural
    // height, so caption and field are visibly separate lines and the
    // whole form reads top-to-bottom in reading order.
    public static void AddField(
        TableLayoutPanel root,
        string caption,
        Control input,
        int minWidth = 380)
    {
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // RowCount++ uses the current count as this row's index and then increments it, so the
        // input added next goes one row below.
        root.Controls.Add(new Label
        {
            Text = caption,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 3),
        }, 0, root.RowCount++);
        // With both side anchors the input stretches to the column width. MinimumSize keeps it at
        // least minWidth wide (380 by default), which also sets how wide the auto-sized column and
        // dialog become.
        input.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        input.MinimumSize = new Size(minWidth, 0);
        input.Margin = new Padding(0, 0, 0, 12);
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        root.Controls.Add(input, 0, root.RowCount++);
    }

    // OK and Cancel as the dialog's next row and its accept and cancel
    // buttons. Without an accept handler OK closes the dialog with OK;
    // with one, the handler decides by setting DialogResult itself.
    public static Button AddOkCancel(Form form, TableLayoutPanel root, Action? accept = null)
    {
        // With an accept handler OK gets DialogResult.None, so clicking it does not close the form
        // on its own.
        Button ok = MakeButton(Loc.T("Dialog.OK"), accept is null ? DialogResult.OK : DialogResult.None);
        Button cancel = MakeButton(Loc.T("Dialog.Cancel"), DialogResult.Cancel);
        if (accept is not null) ok.Click += (_, _) => accept();
        // The row gets Cancel first, so with right-to-left flow Cancel is rightmost and OK sits
        // just left of it.
        AddControl(root, ButtonRow(cancel, ok));
        // Enter then presses OK and Escape presses Cancel.
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        return ok;
    }

    // One button as the dialog's next row, both its accept and its cancel button.
    public static Button AddSingleButton(Form form, TableLayoutPanel root, string text, DialogResult result)
    {
        Button button = MakeButton(text, result);
        AddControl(root, ButtonRow(button));
        // Enter and Escape both press this one button.
        form.AcceptButton = button;
        form.CancelButton = button;
        return button;
    }

    // A text with its line breaks as a multi-line TextBox shows them: CR LF only.
    public static string TextBoxLines(string text) => text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);

    // The number typed in a number box, kept within its range. Mono's NumericUpDown leaves Value
    // stale until it validates the text, so the text is read, and Value only when it holds no number.
    public static decimal TypedValue(NumericUpDown box) =>
        decimal.TryParse(box.Text, out var d) ? Math.Max(box.Minimum, Math.Min(d, box.Maximum)) : box.Value;

    // A full-width control (e.g. a ButtonRow) as its own AutoSize row.
    public static void AddControl(TableLayoutPanel root, Control control)
    {
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Same post-increment indexing as AddField, so a control added here follows every earlier
        // row.
        root.Controls.Add(control, 0, root.RowCount++);
    }

    // Adds the content panel to the form last (so its docking works),
    // then resumes layout.
    public static void Finish(Form form, TableLayoutPanel root)
    {
        // The root panel is added only now, after all its rows; the layout is then applied once
        // when ResumeLayout runs.
        form.Controls.Add(root);
        form.ResumeLayout(performLayout: true);
    }
}
