namespace RssCafe;

/// <summary>
/// The changes in this version, from the string tables. Shown once after a version change, with a
/// "don't show again" box, and from the Help menu without it.
/// </summary>
internal sealed class WhatsNewForm : Form
{
    readonly CheckBox _dontShow = new() { Text = Loc.T("WhatsNew.DontShow"), AutoSize = true, Margin = new Padding(0, 0, 0, 0) };

    /// <summary><paramref name="fromMenu"/>: opened from the Help menu, so the box is left out.</summary>
    public WhatsNewForm(bool fromMenu, string? previousVersion)
    {
        UiKit.SetupDialog(this, Loc.T("WhatsNew.Title", AppInfo.VersionDisplay));
        var root = UiKit.NewRoot();
        if (previousVersion is not null)
            UiKit.AddControl(root, Paragraph(Loc.T("WhatsNew.Previous", previousVersion), FontStyle.Italic));
        UiKit.AddControl(root, Paragraph(Loc.T("WhatsNew.Text"), FontStyle.Regular));
        if (!fromMenu) UiKit.AddControl(root, _dontShow);
        UiKit.AddSingleButton(this, root, Loc.T("Dialog.OK"), DialogResult.OK);
        UiKit.Finish(this, root);
    }

    /// <summary>The person asked not to see this window after later updates.</summary>
    public bool DontShowAgain => _dontShow.Checked;

    Label Paragraph(string text, FontStyle style) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(480, 0),
        UseMnemonic = false,
        Font = new Font(Font, style),
        Margin = new Padding(0, 0, 0, 12),
    };
}
