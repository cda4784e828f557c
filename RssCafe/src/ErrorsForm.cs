namespace RssCafe;

/// <summary>Lists the feeds that failed in the last refresh, with their messages and the time of the run.</summary>
internal sealed class ErrorsForm : Form
{
    public ErrorsForm(List<string> errors, DateTime at)
    {
        UiKit.SetupDialog(this, Loc.T("Errors.Title"));
        var root = UiKit.NewRoot();
        var text = new TextBox
        {
            Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical,
            Height = 240, Text = string.Join(Environment.NewLine, errors),
        };
        UiKit.AddField(root, Loc.N("Errors.Header", errors.Count, at.ToString("g", Loc.Culture)), text, 560);

        var close = UiKit.AddSingleButton(this, root, Loc.T("Dialog.Close"), DialogResult.Cancel);
        UiKit.Finish(this, root);
        // The focus starts on Close, so the text is not shown all selected.
        Shown += (_, _) => close.Focus();
    }
}
