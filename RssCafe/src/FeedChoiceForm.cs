using RssCafe.Core;

namespace RssCafe;

/// <summary>Lets the user pick one of the feeds a website offers; double-click or OK takes the selected one.</summary>
internal sealed class FeedChoiceForm : Form
{
    private readonly List<DiscoveredFeed> _feeds;
    private readonly ListView _list = new()
    {
        View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
        HeaderStyle = ColumnHeaderStyle.Nonclickable, Height = 200,
    };

    /// <summary>The address of the chosen feed.</summary>
    public string SelectedUrl => _list.SelectedIndices.Count > 0 ? _feeds[_list.SelectedIndices[0]].Url : "";

    public FeedChoiceForm(List<DiscoveredFeed> feeds)
    {
        _feeds = feeds;
        UiKit.SetupDialog(this, Loc.T("FeedChoice.Title"));
        var root = UiKit.NewRoot();
        _list.Columns.Add(Loc.T("FeedChoice.Name"), 200);
        _list.Columns.Add(Loc.T("FeedChoice.Address"), 330);
        foreach (var f in feeds)
            _list.Items.Add(new ListViewItem(new[] { string.IsNullOrEmpty(f.Title) ? f.Url : f.Title, f.Url }));
        if (_list.Items.Count > 0) _list.Items[0].Selected = _list.Items[0].Focused = true;
        UiKit.AddField(root, Loc.T("FeedChoice.Prompt"), _list, 560);

        var ok = UiKit.AddOkCancel(this, root);
        // OK needs a selected feed, as does a double-click.
        _list.SelectedIndexChanged += (_, _) => ok.Enabled = _list.SelectedIndices.Count > 0;
        _list.DoubleClick += (_, _) => { if (_list.SelectedIndices.Count > 0) DialogResult = DialogResult.OK; };
        UiKit.Finish(this, root);
    }
}
