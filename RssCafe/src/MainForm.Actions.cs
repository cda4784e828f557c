/*
 * Handles the main window's user actions on feeds, folders and items, and runs the refresh cycle.
 * Edits go through _store and are followed by ReloadTree, which rebuilds the tree and restores the
 * selection and expanded folders. RefreshAsync owns _refreshing, _abortRequested and _refreshCts,
 * runs _refresher off the UI thread, and can be cancelled by AbortRefresh; the spinner timer,
 * UpdateSpinner and the refresh button all read those fields. After a refresh it reloads, may show
 * a popup, starts a favicon pass and prompts for credentials, which can start another refresh.
 * Favicon passes are limited by _faviconBusy and record their attempts in
 * _settings.FaviconTriedUtc.
 */
using System.Runtime.InteropServices;
using RssCafe.Core;

namespace RssCafe;

/// <summary>
/// Feed and item actions: copy, mark read, new, properties, rename, delete, refresh, spinner and site icons.
/// </summary>
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Builds clipboard text from the selected rows. Rows whose item is gone or has a blank link
    /// are skipped. With titles, two items give "A⏎urlA⏎⏎B⏎urlB", a blank line between entries;
    /// without titles, one link per line.
    /// </summary>
    private void CopySelected(bool withTitle)
    {
        var lines = new List<string>();
        foreach (var row in SelectedRows())
        {
            var item = _store.GetItem(row.Id);
            if (item is not null && !string.IsNullOrWhiteSpace(item.Link))
                lines.Add(withTitle ? item.Title.Trim() + Environment.NewLine + item.Link
                                    : item.Link);
        }
        // With nothing to copy, the clipboard is left untouched and only the status changes.
        if (lines.Count == 0) { _statusText.Text = Loc.T("Status.NoLink"); return; }
        // Clipboard.SetText throws ExternalException when the clipboard cannot be opened; that
        // case is swallowed and the status does not switch to Copied.
        try { Clipboard.SetText(string.Join(withTitle ? Environment.NewLine + Environment.NewLine : Environment.NewLine, lines)); _statusText.Text = Loc.T("Status.Copied"); }
        catch (ExternalException) { }
    }

    /// <summary>True when <i>every</i> row is selected (clicking the toolbar button then deselects).</summary>
    private bool AllRowsSelected() => _rows.Count > 0 && _list.SelectedIndices.Count == _rows.Count;

    /// <summary>
    /// Clears the selection if every row is selected, otherwise selects them all. _suppressSelect
    /// is raised around each change and reset in finally, so an exception cannot leave it set.
    /// </summary>
    private void ToggleSelectAllRows()
    {
        if (_rows.Count == 0) return;
        if (AllRowsSelected())
        {
            _suppressSelect = true;
            try { _list.SelectedIndices.Clear(); }
            finally { _suppressSelect = false; }
            ShowItem(null);                      // keep the reader in sync
            return;
        }

        _suppressSelect = true;
        // BeginUpdate/EndUpdate batch the redraw while each index is added one by one.
        _list.BeginUpdate();
        try { for (var i = 0; i < _rows.Count; i++) _list.SelectedIndices.Add(i); }
        finally { _list.EndUpdate(); _suppressSelect = false; }
        ShowItem(null);
    }

    /// <summary>
    /// Marks every feed read in the store, then flips IsRead on the rows already loaded instead of
    /// reloading the list; Invalidate repaints them and RefreshTreeCounts updates the unread
    /// numbers.
    /// </summary>
    private void MarkEverythingRead()
    {
        _store.MarkFeedsRead(AllFeeds().Select(f => f.Id).ToList());
        foreach (var row in _rows) row.IsRead = true;
        _list.Invalidate();
        RefreshTreeCounts();
    }

    /// <summary>
    /// A smart folder's rows are marked read by their item IDs. Otherwise every feed under the
    /// selection is marked read in the store and the loaded rows are updated in place.
    /// </summary>
    private void MarkAllRead()
    {
        // Smart folder: IDs already carry their feed association → work on them directly.
        if (SelectedNode()?.IsSmart == true)
        {
            MarkIdsRead(_rows.Select(r => r.Id).ToList());
            return;
        }
        var ids = SelectedFeeds().Select(f => f.Id).ToList();
        _store.MarkFeedsRead(ids);
        foreach (var row in _rows) row.IsRead = true;
        _list.Invalidate();
        RefreshTreeCounts();
    }

    /// <summary>
    /// Folder that a new subscription/folder should go into: the selected folder itself,
    /// or the parent folder if a feed is selected (null = top level).
    /// </summary>
    private int? SelectedFolderForNew()
    {
        var node = SelectedNode();
        if (node is null) return null;
        // Folder 7 selected gives 7; a feed inside folder 7 gives 7; a top-level feed gives its
        // null ParentId.
        return node.IsFolder ? node.Id : node.ParentId;
    }

    private void ReloadKeepingSelection()
    {
        // The current item is remembered before the rebuild, so the reload can select it again.
        _keepItemId = SelectedRow()?.Id;
        ReloadTree(SelectedNodeId(), new HashSet<int>(ExpandedIds()), true);
    }

    private void NewFolder()
    {
        using var dlg = new PromptForm(Loc.T("NewFolder.Title"), Loc.T("NewFolder.Prompt"), string.Empty, false);
        // Cancelling or entering an empty name creates nothing.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Value.Length == 0) return;

        var parent = SelectedFolderForNew();
        var folder = _store.AddFolder(parent, dlg.Value);
        var expanded = new HashSet<int>(ExpandedIds());
        // The parent is expanded so the new folder is visible; passing folder.Id selects it after
        // the reload.
        if (parent is int pid) expanded.Add(pid);
        ReloadTree(folder.Id, expanded, true);
    }

    /// <summary>
    /// async void, so the form may be closed during the await; the IsDisposed check below stops
    /// work on a disposed form.
    /// </summary>
    private async void NewFeed()
    {
        using var dlg = new AddFeedForm(_nodes, SelectedFolderForNew());
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        var feedUrl = await ResolveFeedUrlAsync(dlg.FeedUrl);
        // An empty result means discovery was cancelled in the choice dialog or the form went
        // away.
        if (feedUrl.Length == 0 || IsDisposed) return;

        // The duplicate check runs only when discovery changed the typed address, and compares
        // normalized URLs of the existing feeds.
        if (!string.Equals(feedUrl, dlg.FeedUrl, StringComparison.Ordinal)
            && _nodes.Any(n => n.IsFeed && UrlTools.NormalizeFeedUrl(n.XmlUrl) == UrlTools.NormalizeFeedUrl(feedUrl)))
        {
            MessageBox.Show(this, Loc.T("NewFeed.Exists"), AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Without a name the URL becomes the title.
        var title = dlg.FeedName.Length > 0 ? dlg.FeedName : feedUrl;
        var node = _store.AddFeed(dlg.ParentId, title, feedUrl, null, null, null);
        var expanded = new HashSet<int>(ExpandedIds());
        if (dlg.ParentId is int p) expanded.Add(p);
        ReloadTree(node.Id, expanded, true);

        // Only the new feed is fetched; resetGlobalClock false leaves the automatic refresh
        // schedule alone.
        await RefreshAsync([node], resetGlobalClock: false);
    }

    /// <summary>
    /// Normalizes the entered address. A URL already pointing at a feed is returned
    /// unchanged; anything else is treated as a site that offers feeds (autodiscovery).
    /// </summary>
    private async Task<string> ResolveFeedUrlAsync(string url)
    {
        _statusText.Text = Loc.T("Discover.Searching");
        List<DiscoveredFeed> found;
        // Cancellation, HTTP and malformed-URL errors count as "nothing found"; any other
        // exception propagates to the caller.
        try { found = await FeedDiscovery.DiscoverAsync(_http, url, CancellationToken.None); }
        catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or UriFormatException) 
        { found = []; }

        if (IsDisposed) return "";
        if (found.Count == 0)
        {
            _statusText.Text = Loc.T("Discover.NotFound");
            // When discovery finds nothing, the typed address is still subscribed, with http:// when it names no scheme.
            return UrlTools.WithScheme(url);
        }
        _statusText.Text = Loc.T("Status.Ready");

        // One hit is used directly; several open a choice dialog, and cancelling it returns "" so
        // the caller stops.
        if (found.Count == 1) return found[0].Url;

        using var choice = new FeedChoiceForm(found);
        return choice.ShowDialog(this) == DialogResult.OK ? choice.SelectedUrl : "";
    }

    /// <summary>
    /// Renames only when the name actually changed (ordinal); a changed icon is stored as custom
    /// exactly when an image was chosen.
    /// </summary>
    private void ShowSmartProperties(Node node)
    {
        using var dlg = new SmartFolderForm(node);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        var name = dlg.FolderName;
        if (!string.Equals(name, node.Title, StringComparison.Ordinal))
            _store.RenameNode(node.Id, name);
        if (dlg.IconChanged)
            _store.SetNodeIconCustom(node.Id, dlg.IconPng, dlg.IconPng is not null);
        ReloadTree(node.Id, new HashSet<int>(ExpandedIds()), true);
    }

    /// <summary>
    /// Smart folders get their own dialog, and anything but a feed is ignored. The dialog gets a
    /// callback so it can fetch the site icon on demand.
    /// </summary>
    private async void ShowProperties()
    {
        var node = SelectedNode();
        if (node is not null && node.IsSmart) { ShowSmartProperties(node); return; }
        if (node is null || !node.IsFeed) return;

        using var dlg = new FeedPropertiesForm(node, _nodes, () => FetchFaviconNowAsync(node));
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // Stored null credentials compare as "", so an unset user against an empty field is not a
        // change.
        var credsChanged = !string.Equals(node.AuthUser ?? "", dlg.AuthUser, StringComparison.Ordinal)
                        || !string.Equals(node.AuthPassword ?? "", dlg.AuthPassword, StringComparison.Ordinal);
        // A new URL or new credentials trigger an immediate fetch of this feed after saving.
        var refetch = !string.Equals(node.XmlUrl, dlg.FeedUrl, StringComparison.Ordinal) || credsChanged;
        _store.UpdateFeed(node.Id, dlg.FeedName, dlg.FeedUrl, dlg.ParentId);
        _store.SetFeedOptions(node.Id, dlg.RefreshMinutes, dlg.NoPopup, dlg.IgnoreWords, dlg.StarWords);
        if (credsChanged)
        {
            _store.SetFeedCredentials(node.Id, dlg.AuthUser, dlg.AuthPassword);
            _authAsked.Remove(node.Id);              // changed/cleared → prompt again next time
        }
        if (dlg.IconChanged)
        {
            _store.SetNodeIconCustom(node.Id, dlg.IconPng, dlg.IconCustom);
            if (!dlg.IconCustom && dlg.IconPng is null)
            {
                // When the icon is reset to none, the last attempt is forgotten, so the 14-day
                // skip in FetchFaviconsAsync does not block the new fetch.
                _settings.FaviconTriedUtc.Remove(node.Id);
            }
        }
        var expanded = new HashSet<int>(ExpandedIds());
        if (dlg.ParentId is int p) expanded.Add(p);
        ReloadTree(node.Id, expanded, true);
        // After the reload, so the fetch sees the node without its cleared icon.
        if (dlg.IconChanged && !dlg.IconCustom && dlg.IconPng is null) _ = FetchFaviconsAsyncSafe();

        if (refetch)
        {
            // The node is looked up again by id after the reload instead of reusing node, which
            // was read before the update; if it is gone, nothing is fetched.
            var fresh = _nodes.FirstOrDefault(n => n.Id == node.Id);
            if (fresh is not null) await RefreshAsync([fresh], resetGlobalClock: false);
        }
    }

    private void RenameSelected()
    {
        var node = SelectedNode();
        if (node is null) return;

        using var dlg = new PromptForm(Loc.T("Rename.Title"), Loc.T("Rename.Prompt"), node.Title, false);
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Value.Length == 0) return;

        // An empty name or cancel leaves the node unchanged.
        _store.RenameNode(node.Id, dlg.Value);
        ReloadKeepingSelection();
    }

    /// <summary>Toolbar "Delete": deletes the selected items.</summary>
    private void DeleteSelectedItems()
    {
        var selected = SelectedRows();
        if (selected.Count == 0) { _statusText.Text = Loc.T("Status.SelectFirst"); return; }

        var prompt = selected.Count == 1 ? Loc.T("Delete.ItemOne", selected[0].Title)
                                         : Loc.T("Delete.ItemMany", selected.Count);
        if (MessageBox.Show(this, prompt, Loc.T("Delete.Title"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        // Item rows are deleted after a Yes confirmation; the prompt names the title for one item
        // and the count for several.
        _store.DeleteItems(selected.Select(r => r.Id).ToList());
        _keepItemId = null;
        ReloadKeepingSelection();
    }

    private void DeleteSelected()
    {
        var node = SelectedNode();
        if (node is null) return;

        // The confirmation text depends on whether the node is a folder, a smart folder or a feed.
        var prompt = node.IsFolder ? Loc.T("Delete.ConfirmFolder", node.Title)
                    : node.IsSmart ? Loc.T("Delete.ConfirmSmart", node.Title)
                                   : Loc.T("Delete.ConfirmFeed", node.Title);
        if (MessageBox.Show(this, prompt, Loc.T("Delete.Title"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        _store.DeleteNode(node.Id);
        // After deleting, the selection moves to the parent, or to id 0 for a top-level node.
        ReloadTree(node.ParentId ?? 0, new HashSet<int>(ExpandedIds()), true);
    }

    private async Task RefreshAsync(List<Node> feeds, bool resetGlobalClock = true)
    {
        // Re-entry is refused, so a second call while a refresh runs does nothing.
        if (_refreshing) return;   // ignore repeated clicks while refreshing
        if (feeds.Count == 0)
        {
            MessageBox.Show(this, Loc.T("Msg.NoFeeds"), AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // _refreshing must be set before SetRefreshEnabled, because the button picks its stop or
        // refresh look from it.
        _refreshing = true;
        _abortRequested = false;
        SetRefreshEnabled(false);
        _spinTimer.Start();
        UpdateSpinner();
        _refreshCts = new CancellationTokenSource();
        _lastErrors = [];
        UpdateAlert();

        var authRequired = new List<Node>();
        var newItems = 0;
        // The highest item id before fetching marks where new items start; the popup and the abort
        // count both use it.
        var maxBefore = _store.GetMaxItemId();
        // Progress<T> posts to the context it was created on, here the UI thread. After an abort,
        // updates stop, so the aborted message is not overwritten.
        var progress = new Progress<RefreshProgress>(p =>
        {
            if (!_abortRequested)
                _statusText.Text = Loc.T("Status.Refreshing", p.Done, p.Total);
        });
        try
        {
            // The refresher runs on the thread pool; the await resumes on the UI thread to update
            // controls.
            var summary = await Task.Run(() =>
                _refresher.RefreshAsync(feeds, progress, _refreshCts.Token));
            _lastErrors = summary.Errors;
            _lastErrorsAt = DateTime.Now;
            authRequired = summary.AuthRequired;
            newItems = summary.NewItems;
            UpdateAlert();
            // "t" is the culture's short time pattern.
            var stamp = _lastErrorsAt.ToString("t", Loc.Culture);   // local time, e.g. "14:32"
            _statusText.Text = summary.NewItems switch
            {
                0 => Loc.T("Status.NewNone", stamp),
                1 => Loc.T("Status.NewOne", stamp),
                _ => Loc.T("Status.NewMany", stamp, summary.NewItems),
            };
        }
        catch (OperationCanceledException)
        {
            // Only an abort from AbortRefresh counts items stored after maxBefore, so a partial
            // refresh still reports what arrived.
            if (_abortRequested)
            {
                _statusText.Text = Loc.T("Status.RefreshAborted");
                newItems = _store.GetItemRowsAfter(maxBefore, int.MaxValue).Count;   // whatever landed before the abort
            }
            else _statusText.Text = Loc.T("Status.Ready");
        }
        finally
        {
            // Runs on success, abort or any other exception, so the refresh state is always reset;
            // other exceptions still propagate and skip the steps below.
            _refreshing = false;
            if (!IsDisposed) { SetRefreshEnabled(true); UpdateSpinner(); }
        }
        if (IsDisposed) return;

        // Full refreshes restart the global auto-refresh clock; partial refreshes pass false.
        if (resetGlobalClock) _lastRefreshUtc = DateTime.UtcNow;

        ReloadKeepingSelection();

        // The popup appears only when it is enabled, something new arrived and this window is not
        // the active one.
        if (newItems > 0 && _settings.PopupOnNewItems && Form.ActiveForm != this)
            ShowNewItemsPopup(maxBefore, newItems);

        // Fire-and-forget: the favicon pass runs alongside the credential prompts.
        _ = FetchFaviconsAsync();

        // Runs after _refreshing was cleared, so the retry inside is not blocked by the re-entry
        // guard.
        await AskCredentialsAsync(authRequired);
    }

    /// <summary>Prompts once per session for every feed that answered 401/403, then re-fetches them.</summary>
    private async Task AskCredentialsAsync(List<Node> feeds)
    {
        var retry = new List<Node>();
        foreach (var feed in feeds)
        {
            // _authAsked.Add returns false for a feed already asked this session. A cancelled
            // dialog still counts as asked.
            if (IsDisposed || !_authAsked.Add(feed.Id)) continue;
            using var dlg = new CredentialsForm(feed.Title, !string.IsNullOrEmpty(feed.AuthUser), feed.AuthUser);
            if (dlg.ShowDialog(this) != DialogResult.OK) continue;
            _store.SetFeedCredentials(feed.Id, dlg.User, dlg.Password);
            retry.Add(feed);
        }
        if (retry.Count == 0 || IsDisposed) return;

        // The reload comes first, so the retry uses nodes from _nodes that carry the new
        // credentials.
        ReloadKeepingSelection();
        var ids = retry.Select(f => f.Id).ToHashSet();
        await RefreshAsync(_nodes.Where(n => ids.Contains(n.Id)).ToList(), resetGlobalClock: false);
    }

    /// <summary>Checks which feeds are due for an automatic refresh and refreshes them.</summary>
    private async Task OnAutoTimerAsync()
    {
        // Skipped while a refresh runs or before loading has finished.
        if (_refreshing || !_loaded) return;

        var globalMin = _settings.RefreshMinutes;
        // 0 minutes disables the global interval. With 30 minutes and the last run 31 minutes ago,
        // every feed without its own interval is due.
        var globalDue = globalMin > 0 && (DateTime.UtcNow - _lastRefreshUtc).TotalMinutes >= globalMin;

        var now = DateTime.UtcNow;
        var due = new List<Node>();
        foreach (var f in AllFeeds())
        {
            if (f.Disabled) continue;
            // A feed's own interval replaces the global one. Never fetched counts as MinValue, so
            // it is due at once; an interval of 10 minutes with a fetch 12 minutes ago is due.
            if (f.RefreshMinutes > 0)
            {
                if ((now - (f.LastFetchedUtc ?? DateTime.MinValue)).TotalMinutes >= f.RefreshMinutes)
                    due.Add(f);
            }
            else if (globalDue)
            {
                due.Add(f);
            }
        }
        
        // The global clock restarts even when nothing ended up due; resetGlobalClock false below
        // stops RefreshAsync from setting it again.
        if (globalDue) _lastRefreshUtc = now;

        if (due.Count > 0)
            await RefreshAsync(due, resetGlobalClock: false);
    }

    private void UpdateSpinner()
    {
        if (IsDisposed) return;
        var px = S(16);
        var held = DateTime.UtcNow < _spinHoldUntil;
        var barText = ThemeManager.Color("Bar.Text", SystemColors.ControlText);
        var spinColor = ThemeManager.Color("Status.Spin", barText);
        Bitmap img;
        // The stop image shows while hovering during a refresh and during the hold period after an
        // abort.
        if (held || (_refreshing && _spinHover))
        {
            // Stop image while hovering during a refresh and during the hold after an abort.
            img = ThemeManager.Icon("Status.Stop", px)
                ?? SpinnerIcons.Stop(px, ThemeManager.Color("Status.Stop", Color.FromArgb(200, 45, 45)));
        }
        else
        {
            var themed = ThemeManager.Icon("Status.Spin", px);
            if (themed is not null)
            {
                // While refreshing, a rotated copy is shown and the themed source is disposed;
                // when idle, the themed bitmap itself is displayed and kept.
                img = _refreshing ? SpinnerIcons.Rotate(themed, _spinAngle) : themed;
                if (_refreshing) themed.Dispose();
            }
            else if (_refreshing)
                img = SpinnerIcons.Arrow(px, _spinAngle, spinColor);
            else
                img = SpinnerIcons.Arrow(px, 45, Color.FromArgb(110, spinColor));
        }

        // The old image is disposed only after the new one is assigned, so the control never holds
        // a disposed bitmap.
        var old = _statusSpin.Image;
        _statusSpin.Image = img;
        old?.Dispose();
        _statusSpin.Width = px + S(10);
        _statusSpin.AutoToolTip = false;
        // No tooltip during the hold, when clicks are ignored.
        _statusSpin.ToolTipText = held ? "" : Loc.T(_refreshing ? "Status.StopTip" : "Status.RefreshTip");
    }

    private void SpinTick()
    {
        var held = DateTime.UtcNow < _spinHoldUntil;
        // Once neither refreshing nor holding, the timer stops and a last redraw shows the idle
        // image.
        if (!_refreshing && !held)
        {
            _spinTimer.Stop();
            UpdateSpinner();
            return;
        }
        // Each tick adds 30°, so 12 ticks make a turn; 330 wraps to 0.
        _spinAngle = (_spinAngle + 30f) % 360f;
        UpdateSpinner();
    }

    /// <summary>Click on the status icon: abort a running refresh, or refresh everything.</summary>
    private async Task ClickSpinnerAsync()
    {
        // A click while refreshing aborts; a click during the 3 s hold is ignored.
        if (_refreshing) { AbortRefresh(); return; }
        if (DateTime.UtcNow < _spinHoldUntil) return;   // still in the hold period after an abort
        await RefreshAsync(AllFeeds());
    }

    /// <summary>Aborts a running refresh and notes it; the status icon keeps the
    /// stop image for 3 s.</summary>
    private void AbortRefresh()
    {
        if (!_refreshing || _refreshCts is null) return;
        // Set before Cancel so the catch in RefreshAsync sees it and progress stops writing status
        // text.
        _abortRequested = true;
        _spinHoldUntil = DateTime.UtcNow.AddSeconds(3);
        _statusText.Text = Loc.T("Status.RefreshAborted");
        _refreshCts.Cancel();
        // Restarting the timer lets SpinTick notice the end of the hold even if the refresh ends
        // first.
        _spinTimer.Start();
        UpdateSpinner();
    }

    // ---------- Favicons ----------

    private async Task FetchFaviconsAsync()
    {
        // _faviconBusy keeps passes from overlapping.
        if (_faviconBusy || IsDisposed) return;

        // Feeds without an icon that don't have one manually assigned, and weren't tried in the last 14 days.
        var now = DateTime.UtcNow;
        // A feed tried 13 days ago is skipped; one tried 15 days ago is retried.
        var targets = _nodes.Where(n => n.IsFeed && n.IconPng is null && !n.IconCustom
                                          && !(_settings.FaviconTriedUtc.TryGetValue(n.Id, out var at) && (now - at).TotalDays < 14))
                            .Take(60).ToList();               // at most 60 per pass
        if (targets.Count == 0) return;

        _faviconBusy = true;
        _faviconCts = new CancellationTokenSource();
        var ct = _faviconCts.Token;
        var found = 0;
        try
        {
            // At most four icon fetches run at once.
            using var gate = new SemaphoreSlim(4);
            await Task.WhenAll(targets.Select(async node =>
            {
                // Cancelling _faviconCts makes waiting fetches throw; the pass then returns
                // without reloading.
                await gate.WaitAsync(ct);
                try
                {
                    var site = UrlTools.IsHttpUrl(node.HtmlUrl) ? node.HtmlUrl : SiteOf(node.XmlUrl);
                    byte[]? data = site is null ? null : await FaviconFetcher.FetchAsync(_http, site, ct);
                    var png = data is null ? null : IconFactory.ToPng(data);
                    // The attempt is recorded under a lock once the fetch returns, even without an
                    // icon, so failed sites wait 14 days.
                    lock (_settings) _settings.FaviconTriedUtc[node.Id] = DateTime.UtcNow;
                    if (png is not null) { _store.SetNodeIcon(node.Id, png); Interlocked.Increment(ref found); }
                }
                finally { gate.Release(); }
            }));
        }
        catch (OperationCanceledException) { return; }
        finally { _faviconBusy = false; }

        // The tree is rebuilt only when at least one icon was stored.
        if (found > 0 && !IsDisposed) ReloadKeepingSelection();
    }

    /// <summary>
    /// On demand, for the Properties dialog: fetches a feed's icon from its website
    /// online — no caching, nothing stored, just the icon bytes or null.
    /// </summary>
    private async Task<byte[]?> FetchFaviconNowAsync(Node node)
    {
        // Uses the site URL when it is http(s), otherwise the origin of the feed URL.
        var site = UrlTools.IsHttpUrl(node.HtmlUrl) ? node.HtmlUrl : SiteOf(node.XmlUrl);
        if (site is null) return null;
        var data = await FaviconFetcher.FetchAsync(_http, site, CancellationToken.None);
        return data is null ? null : IconFactory.ToPng(data);
    }

    /// <summary>Fetches favicons and ignores network errors — the lists stay usable.</summary>
    private async Task FetchFaviconsAsyncSafe()
    {
        // Only these exception types are swallowed; others still propagate.
        try { await FetchFaviconsAsync(); }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException) { }
    }

    private static string? SiteOf(string feedUrl)
    {
        if (!Uri.TryCreate(feedUrl, UriKind.Absolute, out var u)) return null;
        return u.GetLeftPart(UriPartial.Authority) + "/";
    }

    private void UpdateRefreshButton()
    {
        var iconPx = S(24);
        var font = _toolbar.Font;
        int Measure(string key) { return TextRenderer.MeasureText(Loc.T(key), font).Width; }
        _btnRefresh.AutoSize = true;
        SetButtonImage(_btnRefresh, _refreshing ? IconFactory.ToolStop(iconPx) : IconFactory.ToolRefresh(iconPx));
        _btnRefresh.Text = Loc.T(_refreshing ? "Tool.Stop" : "Tool.Refresh");
        _btnRefresh.ToolTipText = _refreshing ? Loc.T("Status.StopTip") : "";
        // AutoSize grows a button to its text, which differs between the two states.
        // Pin the width to the wider of the refresh/stop states, so the toolbar
        // layout never shifts while a refresh is running.
        var w = Math.Max(Measure("Tool.Refresh"), Measure("Tool.Stop")) + iconPx + S(14);
        _btnRefresh.AutoSize = false;
        _btnRefresh.Width = w;
        _toolbar.PerformLayout(); // Mono does not lay the strip out again after a Width change
    }

    /// <summary>
    /// The two menu items are disabled during a refresh, but the button stays enabled;
    /// UpdateRefreshButton reads _refreshing, so callers set it first.
    /// </summary>
    private void SetRefreshEnabled(bool enabled)
    {
        // Stays clickable even while refreshing — used as the abort button.
        _btnRefresh.Enabled = true;
        UpdateRefreshButton();
        _miRefreshAll.Enabled = enabled;
        _miRefreshSelected.Enabled = enabled;
    }
}
