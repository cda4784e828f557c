/*
 * Builds the About dialog from top to bottom: the 48-pixel program icon, the name in a larger bold
 * font, the version with a description, and a website link, ending with one OK button. UiKit sets
 * up the dialog before any control is added, and Finish comes last, once the root holds
 * everything.
 */
namespace RssCafe;

/// <summary>
/// The program's icon, name, version and website.
/// </summary>
internal sealed class AboutForm : Form
{
    public AboutForm()
    {
        UiKit.SetupDialog(this, Loc.T("About.Title"));
        var root = UiKit.NewRoot();
        Bitmap image;
        // LoadIcon returns a new icon that the caller owns. It is disposed as soon as it has been
        // copied into a bitmap, and the picture box keeps that bitmap.
        using (var icon = AppInfo.LoadIcon(48)) image = icon.ToBitmap();
        UiKit.AddControl(root, new PictureBox
        {
            Image = image,
            Size = new Size(48, 48),
            SizeMode = PictureBoxSizeMode.Zoom,
            Margin = new Padding(0, 0, 0, 12),
        });
        UiKit.AddControl(root, new Label
        {
            Text = AppInfo.Name,
            AutoSize = true,
            UseMnemonic = false,
            Font = new Font(Font.FontFamily, Font.Size * 1.6f, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 4),
        });
        UiKit.AddControl(root, new Label
        {
            Text = Loc.T("About.Version", AppInfo.VersionDisplay) + Environment.NewLine + Loc.T("About.Description"),
            AutoSize = true,
            MaximumSize = new Size(380, 0),
            UseMnemonic = false,
            Margin = new Padding(0, 0, 0, 12),
        });
        var website = new LinkLabel { Text = AppInfo.WebsiteUrl, AutoSize = true, Margin = new Padding(0) };
        // BrowserLauncher opens only http or https addresses, and it logs a failure instead of
        // throwing.
        website.LinkClicked += (_, _) => BrowserLauncher.Open(AppInfo.WebsiteUrl);
        UiKit.AddControl(root, website);
        UiKit.AddSingleButton(this, root, Loc.T("Dialog.OK"), DialogResult.OK);
        UiKit.Finish(this, root);
    }
}
