/*
 * Implements the main window's tool actions: OPML import and export through OpmlService against
 * _store, cleanup of read items (automatic and through a dialog), the settings, theme and language
 * dialogs, update checks with a popup notice, a debug report, and disposal. Almost every method
 * works on the shared _settings object and _store. Dialog results are saved with
 * SettingsStore.Save before the UI is refreshed. A theme change runs ThemeManager.Load, then
 * ApplyTheme, then the images, then a tree reload. A language change rebuilds menus, toolbar and
 * context menus from scratch and disposes the old items.
 */
using System.Reflection;
using System.Text;
using RssCafe.Core;

namespace RssCafe;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// The position of each key is the column's index, and DefaultColumnOrder and
    /// DefaultColumnWidths both refer to columns by that index.
    /// </summary>
    static readonly string[] ColumnKeys = ["Col.Unread", "Col.Title", "Col.Feed", "Col.Author", "Col.Received", "Col.Starred"];
    static readonly int[] DefaultColumnOrder = [0, 5, 1, 2, 3, 4];  // ongelezen, ster, titel, feed, auteur, ontvangen
    /// <summary>
    /// Widths are indexed like ColumnKeys, not by display order, so 480 belongs to Title (index 1)
    /// and 26 to Starred (index 5).
    /// </summary>
    static readonly int[] DefaultColumnWidths = [22, 480, 180, 140, 140, 26];
    // Zacht zoekfilter-geel.
    static readonly System.Drawing.Color SearchActiveColor = System.Drawing.Color.FromArgb(255, 241, 184);

    /// <summary>
    /// Each selected file is parsed and imported on its own, so a broken file only produces a
    /// warning and the other files are still imported. The counts from all files add up in one
    /// OpmlImportResult.
    /// </summary>
    async void ImportFeeds()
    {
        using var dlg = new OpenFileDialog
        {
            Title = Loc.T("Import.Title"),
            Filter = Loc.T("Import.Filter"),
            Multiselect = true,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        var total = new OpmlImportResult();
        foreach (var file in dlg.FileNames)
        {
            try
            {
                using var stream = File.OpenRead(file);
                var entries = OpmlService.Parse(stream);
                total.Add(OpmlService.Import(_store, entries));
            }
            catch (Exception ex) when (ex is OpmlException or IOException or UnauthorizedAccessException)
            {
                // Only OPML, I/O and access errors are caught here. Any other exception leaves
                // this async void method.
                MessageBox.Show(this, Loc.T("Import.Failed", Path.GetFileName(file), ex.Message),
                    Loc.T("Import.Title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // The tree is reloaded once after all files, not once per file.
        ReloadKeepingSelection();
        MessageBox.Show(this,
            Loc.T("Import.Result", Loc.N("Count.Feeds", total.FeedsAdded), Loc.N("Count.Folders", total.FoldersAdded), total.FeedsSkipped),
            Loc.T("Import.Title"), MessageBoxButtons.OK, MessageBoxIcon.Information);

        // A refresh of all feeds starts only when at least one feed was added; skipped feeds alone
        // cause no fetching.
        if (total.FeedsAdded > 0)
            await RefreshAsync(AllFeeds(), true);
    }

    void ExportFeeds()
    {
        // The export dialog reuses the import filter text, so both dialogs offer the same file
        // types.
        using var dlg = new SaveFileDialog
        {
            Title = Loc.T("Export.Title"),
            Filter = Loc.T("Import.Filter"),
            FileName = "RSSCafe-feeds.opml",
            DefaultExt = "opml",
            OverwritePrompt = true,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            var nodes = _store.GetNodes();
            // The stream is disposed before the success message appears, so the file is closed
            // when the user sees the message.
            using (var stream = File.Create(dlg.FileName))
                OpmlService.Export(nodes, stream, "RSS Café");
            // The reported number counts only feed nodes, not folders.
            MessageBox.Show(this,
                Loc.T("Export.Done", Loc.N("Count.Feeds", nodes.Count(n => n.IsFeed)), dlg.FileName),
                Loc.T("Export.Title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, Loc.T("Export.Failed", ex.Message), Loc.T("Export.Title"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Verwijdert alleen *gelezen* artikelen ouder dan de automatische bewaartermijn (0 = uit). Bij veel verwijderd: VACUUM op de achtergrond. SQLite-/toegangsfouten stil - tijdens automatisch opschonen hoort geen dialoog.</summary>
    void AutoCleanup()
    {
        // A retention period of zero or less turns automatic cleanup off.
        if (_settings.CleanupDays <= 0) return;
        try
        {
            // The cutoff is now minus CleanupDays in UTC. With CleanupDays 30, only read items
            // older than 30 days are purged.
            var deleted = _store.PurgeReadItems(DateTime.UtcNow.AddDays(-_settings.CleanupDays));
            // Compaction runs only after 200 or more deletions. It runs on a thread-pool task that
            // is not awaited, so the UI thread keeps going.
            if (deleted >= 200)
                _ = Task.Run(() => _store.Compact());
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException) { }
    }

    void ShowCleanup()
    {
        // The dialog starts with the automatic retention period, or with 30 days when automatic
        // cleanup is off.
        int days = _settings.CleanupDays > 0 ? _settings.CleanupDays : 30;
        // The counting callback lets the dialog show how many items match its criteria before
        // anything is deleted.
        using var dlg = new CleanupForm(_nodes, SelectedNode(), days, c => _store.CountMatching(c));
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        Cursor = Cursors.WaitCursor;
        int deleted;
        // Unlike AutoCleanup, Compact runs synchronously here under the wait cursor. The finally
        // block restores the cursor even when deletion throws, and the exception then propagates.
        try { deleted = _store.DeleteMatching(dlg.Criteria); _store.Compact(); }
        finally { Cursor = Cursors.Default; }

        // The selection and the expanded folders are captured before reloading, so the tree looks
        // the same apart from the updated counts; the list is reloaded so deleted items leave it.
        ReloadKeepingSelection();
        MessageBox.Show(this, Loc.N("Cleanup.Done", deleted), AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Returns true only when the user confirms. The dialog receives _settings itself, and that
    /// same object is saved and reapplied below.
    /// </summary>
    bool ShowSettings(int tab = 0)
    {
        // The old language is read before the dialog opens, because the comparison at the end
        // needs the value from before any edits.
        var oldLanguage = _settings.Language;
        using var dlg = new SettingsForm(_settings, ShowTestPopup, tab);
        if (dlg.ShowDialog(this) != DialogResult.OK) return false;
        SettingsStore.Save(Program.SettingsPath, _settings);
        RefreshNodeTexts();
        // Auto-start is switched off for portable runs even when StartWithWindows is set.
        AutoStart.Apply(_settings.StartWithWindows && !Program.IsPortable);
        ApplyTraySettings();
        ReapplyTheme();
        // The full UI rebuild in ApplyLanguage runs only when the language actually changed.
        if (oldLanguage != _settings.Language)
        {
            Loc.Apply(_settings.Language); // zet CurrentUICulture - pas dan Loc.T
            ApplyLanguage();
        }
        return true;
    }

    void ShowUpdates(UpdateReply? initial = null)
    {
        // The callback lets the update dialog open the settings on tab index 3.
        using var dlg = new UpdateForm(_settings, initial, () => ShowSettings(3));
        // The dialog gets the main window as owner only while that window is visible.
        if (Visible) dlg.ShowDialog(this);
        else dlg.ShowDialog();
    }

    /// <summary>Toont "Wat is er nieuw" na een versieverandering, tenzij de gebruiker dat heeft uitgeschakeld.</summary>
    void ShowWhatsNewIfNeeded()
    {
        var previous = _settings.LastRunVersion;
        // Any difference counts as a change, including a first run with no stored version.
        var changed = !string.Equals(previous, AppInfo.Version, StringComparison.Ordinal);
        // The version is recorded before the early return, so the next comparison uses the current
        // version even when no dialog is shown.
        _settings.LastRunVersion = AppInfo.Version;
        if (!changed || !_settings.ShowWhatsNew || IsDisposed) return;

        using var dlg = new WhatsNewForm(false, previous);
        dlg.ShowDialog(this); // eigenaar ingesteld
        _settings.ShowWhatsNew = !dlg.DontShowAgain;
        SettingsStore.Save(Program.SettingsPath, _settings);
    }

    /// <summary>
    /// Makes up to three attempts. Each delay is counted from the end of the previous attempt, so
    /// the attempts start at about 15 s, 135 s and 735 s plus the time the checks themselves take.
    /// Cancelling _updateCts ends the wait quietly.
    /// </summary>
    async Task StartupUpdateCheckAsync()
    {
        if (!_settings.CheckUpdatesOnStartup) return;
        try
        {
            var ct = _updateCts.Token;
            int[] delays = [15, 120, 600]; // 15 s, daarna 2 en 10 min (nieuwe poging bij storing)
            foreach (var delay in delays)
            {
                await Task.Delay(TimeSpan.FromSeconds(delay), ct);
                var outcome = await UpdateClient.CheckAsync(_settings, ct);
                // A failed check moves on to the next delay, and after the third failure the loop
                // ends without a message.
                if (outcome.Failed) continue; // storing: stil opnieuw proberen
                // _updateNoticeShown limits the popup to once per window. Any successful reply
                // ends the loop, whether or not an update was offered.
                if (outcome.Reply.Kind == UpdateReplyKind.OkUpdate && !_updateNoticeShown)
                {
                    _updateNoticeShown = true;
                    await NotifyUpdateAsync(outcome.Reply, ct);
                }
                return;
            }
        }
        catch (OperationCanceledException) { /* afsluiten */ }
        catch (ObjectDisposedException) { /* venster al opgeruimd */ }
    }

    /// <summary>Toont een updatemelding als pop-up; klikken opent het updatevenster.</summary>
    Task NotifyUpdateAsync(UpdateReply reply, CancellationToken ct)
    {
        // Only the first line of the reply is shown. An empty line is replaced by a default text;
        // otherwise a period is added unless the line already ends in '.', '!' or '?', so "Version
        // ready" becomes "Version ready.".
        var text = UpdateProtocol.FirstLine(reply.Text);
        if (text.Length == 0) text = Loc.T("Update.PopupDefault");
        else if (!text.EndsWith('.') && !text.EndsWith('!') && !text.EndsWith('?')) text += ".";

        // FeedTitle als kop, eerste regel van de melding als titel.
        var item = new ItemRow
        {
            Id = 0,
            FeedId = 0,
            FeedTitle = Loc.T("Update.PopupTitle"),
            Title = text,
            SortDateUtc = DateTime.UtcNow,
        };

        ErrorLog.WriteText("Updatemelding getoond (hoofdvenster zichtbaar: " + Visible + ")");
        // The article popup is reused with a synthetic row whose Id and FeedId are 0. A click
        // opens the update dialog through BeginInvoke, so it runs after the popup's click handling
        // has returned.
        ShowPopup([item], 1, () => { }, onClick: _ =>
        {
            ErrorLog.WriteText("Updatemelding aangeklikt: updatevenster geopend");
            BeginInvoke(() => ShowUpdates(reply));
        });
        // Close logging is attached only when _updatePopup is set after ShowPopup.
        if (_updatePopup is not null)
        {
            _updatePopup.FormClosed += (_, e) =>
                ErrorLog.WriteText("Updatemelding gesloten (reden: " + e.CloseReason + ")");
        }
        // Nothing is awaited; the method completes at once while the popup stays open.
        return Task.CompletedTask;
    }

    void ApplyLanguage()
    {
        // Zoektekst bewaren.
        var searchText = _searchBox.Text;

        // Menu en werkbalk opnieuw opbouwen.
        foreach (var item in _menu.Items.Cast<ToolStripItem>().ToList())
        {
            // The items are copied to a list first, because the collection can't be changed while
            // it is being enumerated. Each removed item is disposed, since BuildMenu creates new
            // ones.
            _menu.Items.Remove(item);
            item.Dispose();
        }
        foreach (var item in _toolbar.Items.Cast<ToolStripItem>().ToList())
        {
            _toolbar.Items.Remove(item);
            item.Dispose();
        }
        // The old context menus are disposed before BuildContextMenus assigns new ones.
        _tree.ContextMenuStrip?.Dispose();
        _list.ContextMenuStrip?.Dispose();
        BuildMenu();
        BuildToolbar();
        _searchBox.Text = searchText;
        // The enabled state follows _searchText, the applied filter, not the text just put back in
        // the box.
        _btnSearchClear.Enabled = _searchText.Length > 0;
        _btnSaveSearch.Enabled = _searchText.Length > 0;
        BuildContextMenus();
        if (_tray is not null)
        {
            // The new tray menu is assigned before the old one is disposed, so the icon never
            // holds a disposed menu.
            var oldMenu = _tray.ContextMenuStrip;
            _tray.ContextMenuStrip = BuildTrayMenu();
            oldMenu?.Dispose();
        }

        Text = $"{AppInfo.Name} {AppInfo.VersionDisplay}";
        _openLink.Text = Loc.T("Preview.OpenArticle");
        _statusText.Text = Loc.T("Status.Ready");
        UpdateColumnHeaders();
        SyncFilterUi();
        ApplyDpi();
        ApplyMenuImages(); // pictogrammen na ApplyDpi
        // Showing the current item again renders its preview in the new language.
        ShowItem(_currentItem);
    }

    /// <summary>
    /// Walks the menu tree recursively and replaces the image only on items whose Tag is a string
    /// key known to MenuIconCatalog. The old image is disposed after the new one is assigned.
    /// </summary>
    void UpdateMenuImages(ToolStripItemCollection items, int pixelSize)
    {
        foreach (var item in items.Cast<ToolStripItem>())
        {
            if (item is ToolStripMenuItem mi
                && mi.Tag is string key && MenuIconCatalog.TryGetGlyph(key, out _))
            {
                var oldImage = mi.Image;
                mi.Image = MenuImage(key, pixelSize);
                oldImage?.Dispose();
            }
            // Every drop-down item is walked into, including items that just got a new image
            // themselves.
            if (item is ToolStripDropDownItem dd)
                UpdateMenuImages(dd.DropDownItems, pixelSize);
        }
    }

    void ReapplyTheme()
    {
        ThemeManager.Load(_settings.ThemeId);
        ApplyTheme();
        ApplyToolbarImages();
        ApplyMenuImages();
        // The tree is reloaded with the current selection and expanded folders, so it picks up the
        // new theme without losing its state.
        ReloadTree(SelectedNodeId(), new HashSet<int>(ExpandedIds()));
        UpdateAlert(); // systeemvak in het nieuwe thema
    }

    void ShowThemeEditor()
    {
        using var dlg = new ThemeEditorForm(_settings);
        dlg.ShowDialog(this);
        // The chosen theme is taken over only when one was picked, but settings are saved and the
        // theme is reapplied whenever the editor closes.
        if (dlg.ChosenThemeId is not null)
            _settings.ThemeId = dlg.ChosenThemeId;

        SettingsStore.Save(Program.SettingsPath, _settings);
        ReapplyTheme();
    }

    // Themalettertype voor boomstructuur en artikelenlijst; zonder themalettertype het standaardlettertype.
    void ApplyThemeFonts()
    {
        ApplyThemeFont(_tree, "Tree.Item");
        ApplyThemeFont(_list, "List.Item");
    }

    void ApplyThemeFont(Control control, string key)
    {
        // When FontFor returns null, ResetFont puts the control back on its inherited font.
        var font = ThemeManager.FontFor(ThemeManager.Current, key, Font);
        if (font is null) { control.ResetFont(); return; }
        control.Font = font;
    }

    void ApplyTheme()
    {
        var theme = ThemeManager.Current;
        // A key missing from the theme gives null, so each colour below falls back to a system
        // colour.
        Color? Get(string key) => ThemeManager.Color(theme, key);
        var isDark = theme.IsDark;
        var windowBack = Get("Window.Back") ?? SystemColors.Window;
        var windowText = Get("Window.Text") ?? SystemColors.WindowText;
        var windowMuted = Get("Window.Muted") ?? SystemColors.GrayText;
        var windowRule = Get("Window.Rule") ?? SystemColors.ControlDark;
        var barBack = Get("Bar.Back") ?? SystemColors.Control;
        var barText = Get("Bar.Text") ?? SystemColors.ControlText;
        // Bar.Back ingesteld: volledig thema-eigen balkrenderer incl. uitvouwlijsten.
        if (Get("Bar.Back") is not null)
        {
            var barHover = Get("Bar.Hover") ?? barBack;
            var barBorder = Get("Bar.Border") ?? windowRule;
            // ToolStripManager.Renderer is process-wide, so it applies to every ToolStrip and its
            // drop-downs.
            ToolStripManager.Renderer = new ThemedRenderer(new ThemeColorTable(barBack, barHover, barBorder), barText, windowMuted);
        }
        else
        {
            ToolStripManager.Renderer = new ToolStripProfessionalRenderer();
        }

        BackColor = Get("Bar.Back") is not null ? barBack : SystemColors.Control;
        ForeColor = barText;
        foreach (var strip in new ToolStrip[] { _menu, _toolbar, _status })
        {
            strip.BackColor = barBack;
            strip.ForeColor = barText;
        }

        _splitMain.BackColor = Get("Window.Rule") ?? barBack; // kleurt de splitterbalk
        _splitRight.BackColor = Get("Window.Rule") ?? barBack;
        _tree.BackColor = windowBack;
        _tree.ForeColor = Get("Tree.Text") ?? windowText;
        _tree.LineColor = windowRule;
        _list.BackColor = windowBack;
        _list.ForeColor = Get("List.Text") ?? windowText;
        ApplyThemeFonts(); // na ForeColor/BackColor
        _openLink.BackColor = windowBack;
        // The accent colour is used only when the theme defines Window.Back. With the system
        // window background, the system hot-track colour is kept.
        _openLink.LinkColor = Get("Window.Back") is not null ? (Get("Popup.Accent") ?? SystemColors.HotTrack) : SystemColors.HotTrack;
        _openLink.ActiveLinkColor = _openLink.LinkColor;
        // The link's parent is coloured as well, so the area around the link matches the preview.
        if (_openLink.Parent is not null)
            _openLink.Parent.BackColor = windowBack;
        _view.ApplyColors(windowBack, windowText, windowMuted, Get("View.Rule") ?? windowRule, Get("View.Title") ?? windowText);
        _searchBox.BackColor = windowBack;
        _searchBox.ForeColor = windowText;
        _searchScope.BackColor = windowBack;
        _searchScope.ForeColor = windowText;
        // Donker thema ook voor de native besturingselementen.
        NativeTheme.SetDark(_tree, isDark);
        NativeTheme.SetDark(_list, isDark);
        NativeTheme.ApplyTitleBar(this, theme, _settings.ThemeTitleBar);
        // The strips are repainted explicitly so the renderer just assigned takes effect.
        _menu.Refresh();
        _toolbar.Refresh();
        _status.Refresh();
    }

    /// <summary>
    /// BeginInvoke defers ApplyDpi until the current DPI-change message has been handled.
    /// </summary>
    void HandleDpiChanged(object? sender, DpiChangedEventArgs e)
        => BeginInvoke(ApplyDpi);

    /// <summary>
    /// These async void handlers only await the task methods, so exceptions from those tasks
    /// surface on the UI thread.
    /// </summary>
    async void HandleAutoTimerTick(object? sender, EventArgs e)
        => await OnAutoTimerAsync();

    async void HandleShown(object? sender, EventArgs e)
        => await OnShownAsync();

    void ShowDebug()
    {
        // The prompt is disposed before the debug dialog opens.
        using (var pwd = new PromptForm(Loc.T("Debug.PromptTitle"), Loc.T("Debug.PromptText"), "", true))
        {
            if (pwd.ShowDialog(this) != DialogResult.OK) return;
            // The password check is an exact, case-sensitive string comparison.
            if (pwd.Value != DebugPassword)
            {
                MessageBox.Show(this, Loc.T("Debug.WrongPassword"), Loc.T("Debug.PromptTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }

        using var dlg = new DebugForm(BuildDebugReport());
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Builds a plain-text snapshot of the version, runtime, window, status bar layout, refresh
    /// state with the last error list, and the state of each feed.
    /// </summary>
    string BuildDebugReport()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{AppInfo.Name} {AppInfo.VersionDisplay} ({Assembly.GetExecutingAssembly().GetName().Version})");
        // Uses local time here, while the feed fetch times below use the universal "u" format.
        sb.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine($"{Environment.OSVersion} / .NET {Environment.Version} / {(Environment.Is64BitProcess ? "x64" : "x86")}");
        sb.AppendLine($"DPI {DeviceDpi}, taal {Loc.Culture.Name}, thema {_settings.ThemeId}");
        sb.AppendLine($"Venster {Width}x{Height}, status {WindowState}");
        sb.AppendLine();
        sb.AppendLine($"== Statusbalk (breedte {_status.Width}) ==");
        foreach (ToolStripItem item in _status.Items)
        {
            var text = item is ToolStripStatusLabel sl ? $"\"{sl.Text}\"" : "";
            // The -22 alignment pads the type name to 22 characters so the columns line up.
            sb.AppendLine($"{item.GetType().Name,-22} visible={item.Visible} available={item.Available} bounds={item.Bounds} {text}");
        }
        sb.AppendLine();
        sb.AppendLine("== Verversing ==");
        // The time of the last error list is formatted as short date and time in the UI culture.
        sb.AppendLine($"bezig={_refreshing}, laatste foutenlijst={_lastErrors.Count} ({_lastErrorsAt.ToString("g", Loc.Culture)})");
        foreach (var line in _lastErrors)
            sb.AppendLine("  " + line);
        sb.AppendLine();
        sb.AppendLine("== Feeds ==");
        foreach (var f in _nodes.Where(n => n.IsFeed))
            sb.AppendLine($"#{f.Id} {f.Title} | {f.XmlUrl} | uit={f.Disabled} | laatst={f.LastFetchedUtc:u} | fout={f.LastError}");
        return sb.ToString();
    }

    void ShowAbout()
    {
        using var dlg = new AboutForm();
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Window-owned resources are released only on an explicit Dispose (disposing true); the base
    /// class runs in both cases.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _http.Dispose();
            // The null-conditional calls cover fields that may never have been created.
            _refreshCts?.Dispose();
            _faviconCts?.Dispose();
            _autoTimer.Dispose();
            _updateCts.Dispose();
            _treeImages.Dispose();
            _dotFont?.Dispose();
            _popup?.Dispose();
            if (_tray is not null)
            {
                // Icoon verbergen vóór Dispose.
                _tray.Visible = false;
                _tray.Dispose();
            }
            // The tray icon images are disposed after the tray icon that displayed them.
            _trayIcons.Dispose();
        }
        base.Dispose(disposing);
    }
}
