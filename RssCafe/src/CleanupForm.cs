using RssCafe.Core;

namespace RssCafe;

/// <summary>Deletes items by feed, read state, age and words, showing live how many match.
/// Starred items are never deleted (the store leaves them out).</summary>
internal sealed class CleanupForm : Form
{
    private readonly IReadOnlyList<Node> _nodes;
    private readonly Node? _selected;
    private readonly Func<PurgeCriteria, int> _countMatching;
    private readonly RadioButton _scopeSelected = new() { AutoSize = true };
    private readonly RadioButton _scopeAll = new() { AutoSize = true, Text = Loc.T("Cleanup.AllFeeds") };
    private readonly RadioButton _read = new() { AutoSize = true, Text = Loc.T("Cleanup.Read"), Checked = true };
    private readonly RadioButton _unread = new() { AutoSize = true, Text = Loc.T("Cleanup.Unread") };
    private readonly RadioButton _both = new() { AutoSize = true, Text = Loc.T("Cleanup.Both") };
    private readonly NumericUpDown _days = new() { Minimum = 0, Maximum = 36500, Width = 80 };
    private readonly TextBox _words = new();
    private readonly Label _count = new() { AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
    private readonly Button _delete = UiKit.MakeButton(Loc.T("Cleanup.Delete"), DialogResult.OK);
    // Typing and spinning restart this timer, so the count is asked once the input settles.
    private readonly System.Windows.Forms.Timer _recount = new() { Interval = 250 };

    /// <summary>What the chosen settings delete.</summary>
    public PurgeCriteria Criteria => new()
    {
        FeedIds = _scopeSelected.Checked && _selected is not null ? FeedsOf(_selected)
                : _nodes.Where(n => n.IsFeed).Select(n => n.Id).ToList(),
        ReadMode = _read.Checked ? PurgeReadMode.Read : _unread.Checked ? PurgeReadMode.Unread : PurgeReadMode.Any,
        BeforeUtc = Days > 0 ? DateTime.UtcNow.AddDays(-(double)Days) : null,
        Terms = ItemFilters.Words(_words.Text),
    };

    public CleanupForm(IReadOnlyList<Node> nodes, Node? selected, int days, Func<PurgeCriteria, int> countMatching)
    {
        _nodes = nodes;
        _countMatching = countMatching;
        // A smart folder is a search, not a set of feeds, so only a feed or folder offers its own scope.
        _selected = selected is { IsFeed: true } or { IsFolder: true } ? selected : null;
        UiKit.SetupDialog(this, Loc.T("Cleanup.Title"));
        var root = UiKit.NewRoot();

        if (_selected is not null)
            _scopeSelected.Text = Loc.T(_selected.IsFeed ? "Cleanup.ThisFeed" : "Cleanup.ThisFolder", _selected.Title);
        _scopeSelected.Visible = _selected is not null;
        (_selected is not null ? _scopeSelected : _scopeAll).Checked = true;
        UiKit.AddField(root, Loc.T("Cleanup.Scope"), Group(FlowDirection.TopDown, _scopeSelected, _scopeAll));
        UiKit.AddField(root, Loc.T("Cleanup.State"), Group(FlowDirection.LeftToRight, _read, _unread, _both));
        _days.Value = Math.Max(0, Math.Min(days, 36500));
        UiKit.AddField(root, Loc.T("Cleanup.Older"), Group(FlowDirection.LeftToRight, _days,
            new Label { Text = Loc.T("Cleanup.DaysHint"), AutoSize = true, Anchor = AnchorStyles.Left }));
        UiKit.AddField(root, Loc.T("Cleanup.Words"), _words);
        _count.Font = new Font(Font, FontStyle.Bold);
        UiKit.AddControl(root, _count);
        UiKit.AddControl(root, new Label
        {
            Text = Loc.T("Cleanup.StarredKept"), AutoSize = true, ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 4, 0, 0),
        });

        var cancel = UiKit.MakeButton(Loc.T("Dialog.Cancel"), DialogResult.Cancel);
        UiKit.AddControl(root, UiKit.ButtonRow(cancel, _delete));
        AcceptButton = _delete;
        CancelButton = cancel;

        foreach (var radio in new[] { _scopeSelected, _scopeAll, _read, _unread, _both })
            radio.CheckedChanged += (_, _) => { if (radio.Checked) Recount(); };
        _days.ValueChanged += (_, _) => Later();
        // Typed digits count at once (Value only takes them in when the box is left).
        _days.TextChanged += (_, _) => Later();
        _words.TextChanged += (_, _) => Later();
        _recount.Tick += (_, _) => Recount();
        FormClosed += (_, _) => _recount.Dispose();
        Recount();
        UiKit.Finish(this, root);
    }

    // The typed days; reading Value while typing would make Mono drop the next keystroke's edit.
    private decimal Days => UiKit.TypedValue(_days);

    private void Later()
    {
        _recount.Stop();
        _recount.Start();
    }

    // Shows the number of matching items; Delete is only offered when there is something to delete.
    private void Recount()
    {
        _recount.Stop();
        // A days box emptied while typing keeps the last count (reading Value would put the old number back).
        if (_days.ContainsFocus && !decimal.TryParse(_days.Text, out _)) return;
        var n = _countMatching(Criteria);
        _count.Text = Loc.N("Cleanup.Count", n);
        _delete.Enabled = n > 0;
    }

    // The feed itself, or every feed anywhere below a folder.
    private List<int> FeedsOf(Node node) =>
        node.IsFeed ? [node.Id] : MainForm.FeedsBelow(_nodes, node.Id).Select(n => n.Id).ToList();

    private static FlowLayoutPanel Group(FlowDirection direction, params Control[] controls)
    {
        var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = direction, WrapContents = false, Margin = Padding.Empty };
        panel.Controls.AddRange(controls);
        return panel;
    }
}
