using RssCafe.Core;

namespace RssCafe;

/// <summary>A feed's properties: name, address, folder, refresh interval, popups, ignore and star words,
/// login and icon. The results are read by the caller after OK.</summary>
internal sealed class FeedPropertiesForm : Form
{
    private readonly TextBox _name = new();
    private readonly TextBox _url = new();
    private readonly ComboBox _folder;
    private readonly NumericUpDown _minutes = new() { Minimum = 0, Maximum = 10080, Width = 80 };
    private readonly CheckBox _noPopup = new() { AutoSize = true, Text = Loc.T("Feed.NoPopup"), Margin = new Padding(0, 0, 0, 12) };
    private readonly TextBox _ignore = WordBox();
    private readonly TextBox _star = WordBox();
    private readonly TextBox _user = new();
    private readonly TextBox _password = new() { UseSystemPasswordChar = true };
    private readonly PictureBox _icon = new() { Size = new Size(32, 32), SizeMode = PictureBoxSizeMode.Zoom };
    private readonly Label _iconNote = new() { AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(0, 0, 0, 12) };

    /// <summary>The name typed, trimmed; the address when left empty (the next refresh then uses the feed's own title).</summary>
    public string FeedName => _name.Text.Trim() is { Length: > 0 } name ? name : FeedUrl;
    public string FeedUrl => _url.Text.Trim();
    public int? ParentId => AddFeedForm.SelectedFolder(_folder);
    public string AuthUser => _user.Text.Trim();
    public string AuthPassword => AuthUser.Length == 0 ? "" : _password.Text;

    /// <summary>Minutes between automatic refreshes; 0 uses the global interval.</summary>
    public int RefreshMinutes => (int)UiKit.TypedValue(_minutes);
    public bool NoPopup => _noPopup.Checked;
    public string? IgnoreWords => NullIfBlank(_ignore.Text);
    public string? StarWords => NullIfBlank(_star.Text);

    /// <summary>True when the icon was fetched, chosen or cleared.</summary>
    public bool IconChanged { get; private set; }

    /// <summary>The new icon as PNG; null for none (the site icon is then looked for again).</summary>
    public byte[]? IconPng { get; private set; }

    /// <summary>True for an icon the user chose (a glyph), which the automatic site-icon fetch leaves alone.</summary>
    public bool IconCustom { get; private set; }

    public FeedPropertiesForm(Node feed, IReadOnlyList<Node> nodes, Func<Task<byte[]?>> fetchIconNow)
    {
        UiKit.SetupDialog(this, Loc.T("Feed.Title"));
        var root = UiKit.NewRoot();
        _name.Text = feed.Title;
        _url.Text = feed.XmlUrl ?? "";
        _folder = AddFeedForm.FolderCombo(nodes, feed.ParentId);
        _minutes.Value = Math.Max(0, Math.Min(feed.RefreshMinutes, 10080));
        _noPopup.Checked = feed.NoPopup;
        _ignore.Text = feed.IgnoreWords ?? "";
        _star.Text = feed.StarWords ?? "";
        _user.Text = feed.AuthUser ?? "";
        _password.Text = feed.AuthPassword ?? "";
        IconPng = feed.IconPng;
        IconCustom = feed.IconCustom;

        UiKit.AddField(root, Loc.T("Feed.Name"), _name);
        UiKit.AddField(root, Loc.T("Feed.Url"), _url);
        UiKit.AddField(root, Loc.T("Feed.Folder"), _folder);
        var interval = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        interval.Controls.Add(_minutes);
        interval.Controls.Add(new Label { Text = Loc.T("Feed.IntervalHint"), AutoSize = true, Anchor = AnchorStyles.Left });
        UiKit.AddField(root, Loc.T("Feed.Interval"), interval);
        UiKit.AddControl(root, _noPopup);
        UiKit.AddControl(root, new Label
        {
            Text = Loc.T("Feed.WordsHint"), AutoSize = true, MaximumSize = new Size(460, 0),
            ForeColor = SystemColors.GrayText, Margin = new Padding(0, 0, 0, 8),
        });
        UiKit.AddField(root, Loc.T("Feed.IgnoreWords"), _ignore);
        UiKit.AddField(root, Loc.T("Feed.StarWords"), _star);
        UiKit.AddField(root, Loc.T("Feed.User"), _user);
        UiKit.AddField(root, Loc.T("Feed.Password"), _password);

        var fetch = UiKit.MakeButton(Loc.T("Icon.Fetch"));
        var glyph = UiKit.MakeButton(Loc.T("Icon.Glyph"));
        var clear = UiKit.MakeButton(Loc.T("Icon.Clear"));
        fetch.Click += async (_, _) =>
        {
            fetch.Enabled = false;
            _iconNote.Text = Loc.T("Icon.Fetching");
            byte[]? png;
            try { png = await fetchIconNow(); }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or InvalidOperationException)
            { png = null; }
            if (IsDisposed) return;
            fetch.Enabled = true;
            if (png is null) { _iconNote.Text = Loc.T("Icon.NotFound"); return; }
            SetIcon(png, false);
        };
        glyph.Click += (_, _) => { if (SmartFolderForm.PickGlyph(this) is { } png) SetIcon(png, true); };
        clear.Click += (_, _) => SetIcon(null, false);
        SmartFolderForm.ShowPng(_icon, IconPng);
        ShowIconNote();
        var iconRow = SmartFolderForm.IconRow(_icon, fetch, glyph, clear);
        UiKit.AddField(root, Loc.T("Icon.Caption"), iconRow);
        iconRow.Margin = new Padding(0, 0, 0, 4);
        UiKit.AddControl(root, _iconNote);

        // A feed needs an address: OK with an empty one puts the focus back there.
        UiKit.AddOkCancel(this, root, () => { if (FeedUrl.Length > 0) DialogResult = DialogResult.OK; else _url.Focus(); });
        UiKit.Finish(this, root);
    }

    private void SetIcon(byte[]? png, bool custom)
    {
        IconPng = png;
        IconCustom = custom;
        IconChanged = true;
        SmartFolderForm.ShowPng(_icon, png);
        ShowIconNote();
    }

    // Says where the current icon comes from.
    private void ShowIconNote() =>
        _iconNote.Text = Loc.T(IconPng is null ? "Icon.None" : IconCustom ? "Icon.Custom" : "Icon.Site");

    // Enter in a word box adds a line instead of pressing OK (line breaks separate words too).
    private static TextBox WordBox() =>
        new() { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Height = 46 };

    private static string? NullIfBlank(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
