using RssCafe.Core;

namespace RssCafe;

/// <summary>Asks for a new feed's address, an optional name and the folder it goes into.
/// An empty address or one already subscribed is not accepted.</summary>
internal sealed class AddFeedForm : Form
{
    private readonly TextBox _url = new();
    private readonly TextBox _name = new();
    private readonly ComboBox _folder;
    private readonly IReadOnlyList<Node> _nodes;
    // Holds the warning row once OK was refused; hidden (and so taking no room) until then.
    private readonly FlowLayoutPanel _warning = new() { AutoSize = true, Margin = Padding.Empty, Visible = false };

    /// <summary>The address as typed, trimmed; discovery or the subscribing window adds a missing scheme.</summary>
    public string FeedUrl { get; private set; } = "";

    /// <summary>The name typed, trimmed; empty means the feed's own title is used.</summary>
    public string FeedName => _name.Text.Trim();

    /// <summary>The chosen folder; null for the top level.</summary>
    public int? ParentId => SelectedFolder(_folder);

    public AddFeedForm(IReadOnlyList<Node> nodes, int? parentId)
    {
        _nodes = nodes;
        _folder = FolderCombo(nodes, parentId);
        UiKit.SetupDialog(this, Loc.T("AddFeed.Title"));
        var root = UiKit.NewRoot();
        UiKit.AddField(root, Loc.T("AddFeed.Url"), _url);
        UiKit.AddField(root, Loc.T("AddFeed.Name"), _name);
        UiKit.AddField(root, Loc.T("Feed.Folder"), _folder);
        UiKit.AddControl(root, _warning);

        UiKit.AddOkCancel(this, root, Accept);
        UiKit.Finish(this, root);
    }

    private void Accept()
    {
        var url = _url.Text.Trim();
        string? problem = null;
        if (url.Length == 0) problem = Loc.T("AddFeed.Empty");
        else if (_nodes.Any(n => n.IsFeed && UrlTools.NormalizeFeedUrl(n.XmlUrl) == UrlTools.NormalizeFeedUrl(url)))
            problem = Loc.T("NewFeed.Exists");
        if (problem is null)
        {
            FeedUrl = url;
            DialogResult = DialogResult.OK;
            return;
        }
        // The dialog stays open with the reason above the buttons; a new reason replaces the old.
        _warning.Controls.Clear();
        _warning.Controls.Add(UiKit.WarningRow(problem, 380));
        _warning.Visible = true;
        _url.Focus();
        _url.SelectAll();
    }

    /// <summary>A drop-down list of "top level" and every folder of <paramref name="nodes"/>, indented by depth,
    /// with <paramref name="selectedId"/> chosen.</summary>
    internal static ComboBox FolderCombo(IReadOnlyList<Node> nodes, int? selectedId)
    {
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        combo.Items.Add(new FolderItem(null, Loc.T("Feed.TopLevel")));
        void AddBelow(int? parent, int depth)
        {
            foreach (var f in nodes.Where(n => n.IsFolder && n.ParentId == parent).OrderBy(n => n.SortOrder))
            {
                combo.Items.Add(new FolderItem(f.Id, new string(' ', 4 * depth) + f.Title));
                AddBelow(f.Id, depth + 1);
            }
        }
        AddBelow(null, 1);
        combo.SelectedIndex = Math.Max(0, combo.Items.Cast<FolderItem>().ToList().FindIndex(i => i.Id == selectedId));
        return combo;
    }

    /// <summary>The folder id chosen in a <see cref="FolderCombo"/>; null for the top level.</summary>
    internal static int? SelectedFolder(ComboBox combo) => (combo.SelectedItem as FolderItem)?.Id;

    private sealed record FolderItem(int? Id, string Text)
    {
        public override string ToString() => Text;
    }
}
