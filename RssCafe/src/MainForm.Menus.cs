/*
 * Builds the main window's menu bar and toolbar, and tracks feed fetch errors for the status bar
 * alert. SyncErrorsFromNodes gathers error text from enabled feed nodes into _lastErrors, then
 * UpdateAlert shows or hides the alert, and ShowErrors opens a dialog over the same list. Menu
 * entries are created through Item, which stores the localization key in Tag when the key has a
 * glyph in MenuIconCatalog. ApplyMenuImages then sizes and updates images across the context
 * menus, the tray menu, the mark-read dropdown and the main menu. Many handlers read and change
 * shared filter, search and refresh fields on the form.
 */
using RssCafe.Core;

namespace RssCafe;

internal sealed partial class MainForm : Form
{
    void UpdateAlert()
    {
        bool hasErrors = _lastErrors.Count > 0;
        _statusAlert.Visible = hasErrors;
        // Horizontal margins are scaled with S, while the vertical 3 and 2 pixels are not.
        _statusAlert.Margin = new Padding(S(8), 3, S(8), 2);
        _statusAlert.AutoSize = true;
        if (hasErrors)
        {
            int icoPx = S(16);
            // The previous image is kept and disposed only after the new one is assigned, so
            // repeated calls do not pile up bitmaps and the label never points at a disposed
            // image.
            var old = _statusAlert.Image;
            _statusAlert.Image = IconFactory.StatusWarning(icoPx);
            old?.Dispose();
            // The count goes into the localized text, so three collected errors produce the plural
            // form for 3.
            _statusAlert.Text = Loc.N("Status.Alert", _lastErrors.Count);
            _statusAlert.ToolTipText = Loc.T("Status.AlertTip");
            _statusAlert.AutoToolTip = false;
        }
    }

    void SyncErrorsFromNodes()
    {
        // While a refresh is running the method returns at once, so the earlier error list and
        // timestamp stay as they were.
        if (_refreshing) return;
        var list = new List<string>();
        DateTime lastAt = DateTime.MinValue;
        foreach (var n in _nodes)
        {
            // Folders, disabled feeds and feeds with a blank error are skipped, so only enabled
            // feeds with real errors count.
            if (!n.IsFeed || n.Disabled || string.IsNullOrWhiteSpace(n.LastError)) continue;
            list.Add(n.Title + ": " + n.LastError);
            // Keeps the latest local fetch time among erroring feeds; with fetches at 09:00 and
            // 09:30, lastAt ends as 09:30.
            if (n.LastFetchedUtc.HasValue && n.LastFetchedUtc.Value.ToLocalTime() > lastAt)
                lastAt = n.LastFetchedUtc.Value.ToLocalTime();
        }
        _lastErrors = list;
        // If no erroring feed has a fetch time, or the list is empty, the current time is used
        // instead of MinValue.
        _lastErrorsAt = lastAt == DateTime.MinValue ? DateTime.Now : lastAt;
        UpdateAlert();
    }

    void ShowErrors()
    {
        // With no errors there is nothing to show, so no dialog opens.
        if (_lastErrors.Count == 0) return;
        using var dlg = new ErrorsForm(_lastErrors, _lastErrorsAt);
        dlg.ShowDialog(this);
    }

    Image? MenuImage(string key, int px)
    {
        // A theme-supplied icon wins; the catalog glyph is only a fallback, drawn in the theme's
        // Bar.Text colour or the system menu text colour, and null means neither exists.
        var bmp = ThemeManager.Icon(MenuIconCatalog.ThemeKey(key), px);
        if (bmp != null) return bmp;
        if (!MenuIconCatalog.TryGetGlyph(key, out int cp)) return null;
        return IconFactory.Glyph(px, cp, ThemeManager.Color("Bar.Text", SystemColors.MenuText));
    }

    // ---------------- menus ----------------
    static ToolStripMenuItem WithHint(ToolStripMenuItem item, string hint)
    {
        // This only sets the text shown beside the item; it does not register a shortcut key.
        item.ShortcutKeyDisplayString = hint;
        return item;
    }

    static ToolStripMenuItem Item(string key, EventHandler onClick, Keys shortcut = Keys.None)
    {
        var mi = new ToolStripMenuItem(Loc.T(key));
        // Only items whose key has a catalog glyph get the key in Tag; the others keep a null Tag.
        if (MenuIconCatalog.TryGetGlyph(key, out _))
            mi.Tag = key;
        mi.Click += onClick;
        // Keys.None, the default, leaves ShortcutKeys unset.
        if (shortcut != Keys.None) mi.ShortcutKeys = shortcut;
        return mi;
    }

    void ApplyMenuImages()
    {
        int px = S(16);
        // The tray and the mark-read button may not exist yet, so nullable entries are listed and
        // skipped below.
        foreach (ToolStripDropDown? dd in new ToolStripDropDown?[]
        {
            _tree.ContextMenuStrip,
            _list.ContextMenuStrip,
            _tray?.ContextMenuStrip,
            _btnMarkRead?.DropDown
        })
        {
            if (dd == null) continue;
            // Each dropdown's image scaling size is set to the same DPI-scaled square as the
            // images.
            dd.ImageScalingSize = new Size(px, px);
            UpdateMenuImages(dd.Items, px);
        }
        // The main menu is updated at the same pixel size, but its ImageScalingSize is left as it
        // is.
        UpdateMenuImages(_menu.Items, px);
    }

    void BuildMenu()
    {
        // File
        var mFile = new ToolStripMenuItem(Loc.T("Menu.File"));
        mFile.DropDownItems.Add(Item("Menu.ImportFeeds", (_, _) => ImportFeeds()));
        mFile.DropDownItems.Add(Item("Menu.ExportFeeds", (_, _) => ExportFeeds()));
        mFile.DropDownItems.Add(new ToolStripSeparator());
        mFile.DropDownItems.Add(Item("Menu.Exit", (_, _) => ExitApp()));

        // Feeds
        var mFeeds = new ToolStripMenuItem(Loc.T("Menu.Feeds"));
        // Ctrl+Shift+N makes a folder and Ctrl+N makes a feed.
        mFeeds.DropDownItems.Add(Item("Menu.NewFolder", (_, _) => NewFolder(), Keys.Shift | Keys.Control | Keys.N));
        mFeeds.DropDownItems.Add(Item("Menu.NewFeed", (_, _) => NewFeed(), Keys.Control | Keys.N));
        // These items are kept in fields rather than only added inline, so other form code can
        // reach them.
        _miRename = Item("Menu.Rename", (_, _) => RenameSelected(), Keys.F2);
        _miDelete = Item("Menu.Delete", (_, _) => DeleteSelected());
        _miProperties = Item("Menu.Properties", (_, _) => ShowProperties(), Keys.Alt | Keys.Enter);
        mFeeds.DropDownItems.Add(_miRename);
        mFeeds.DropDownItems.Add(_miDelete);
        mFeeds.DropDownItems.Add(_miProperties);
        _miDisable = Item("Menu.DisableFeed", (_, _) => ToggleDisabledSelected());
        mFeeds.DropDownItems.Add(_miDisable);
        // Runs every time the Feeds menu opens, so the disable item is prepared for the selection
        // at that moment.
        mFeeds.DropDownOpening += (_, _) => PrepareDisableItem(_miDisable);
        mFeeds.DropDownItems.Add(new ToolStripSeparator());
        // Both refresh items use async lambdas and pass true as the second argument.
        _miRefreshAll = Item("Menu.RefreshAll", async (_, _) => await RefreshAsync(AllFeeds(), true), Keys.F5);
        _miRefreshSelected = Item("Menu.RefreshSelected", async (_, _) => await RefreshAsync(SelectedFeeds(), true), Keys.Control | Keys.F5);
        mFeeds.DropDownItems.Add(_miRefreshAll);
        mFeeds.DropDownItems.Add(_miRefreshSelected);
        mFeeds.DropDownItems.Add(new ToolStripSeparator());
        mFeeds.DropDownItems.Add(Item("Menu.MarkAllRead", (_, _) => MarkAllRead(), Keys.Shift | Keys.Control | Keys.A));

        // View
        var mView = new ToolStripMenuItem(Loc.T("Menu.View"));
        // The filter goes to 0 only when it is 1; from 0 or 2 (read only) it becomes 1.
        _miUnreadOnly = Item("Menu.UnreadOnly", (_, _) => SetReadFilter(_readFilter == 1 ? 0 : 1), Keys.Control | Keys.U);
        // Check marks are not flipped on click; the item's checked state is left to other code.
        _miUnreadOnly.CheckOnClick = false;
        mView.DropDownItems.Add(_miUnreadOnly);
        _miColumns = new ToolStripMenuItem(Loc.T("Menu.Columns"));
        FillColumnMenu(_miColumns.DropDownItems);
        // The column list is filled once here and refilled each time the submenu opens.
        _miColumns.DropDownOpening += (_, _) => FillColumnMenu(_miColumns.DropDownItems);
        mView.DropDownItems.Add(_miColumns);
        _miPreview = Item("Menu.ShowPreview", (_, _) => TogglePreview());
        // The initial check mark comes from the saved setting.
        _miPreview.Checked = _settings.ShowPreview;
        mView.DropDownItems.Add(_miPreview);

        // Tools
        var mTools = new ToolStripMenuItem(Loc.T("Menu.Tools"));
        mTools.DropDownItems.Add(Item("Menu.Themes", (_, _) => ShowThemeEditor()));
        mTools.DropDownItems.Add(Item("Menu.Cleanup", (_, _) => ShowCleanup()));
        mTools.DropDownItems.Add(new ToolStripSeparator());
        mTools.DropDownItems.Add(Item("Menu.Settings", (_, _) => ShowSettings()));

        // Help
        var mHelp = new ToolStripMenuItem(Loc.T("Menu.Help"));
        mHelp.DropDownItems.Add(Item("Menu.Documentation", (_, _) => Docs.Open(), Keys.F1));
        mHelp.DropDownItems.Add(Item("Menu.Website", (_, _) => BrowserLauncher.Open(AppInfo.WebsiteUrl)));
        mHelp.DropDownItems.Add(Item("Menu.CheckUpdates", (_, _) => ShowUpdates()));
        mHelp.DropDownItems.Add(Item("Menu.WhatsNew", (_, _) => { using var dlg = new WhatsNewForm(true, null); dlg.ShowDialog(this); }));
        mHelp.DropDownItems.Add(new ToolStripSeparator());
        mHelp.DropDownItems.Add(Item("Menu.Debug", (_, _) => ShowDebug()));
        mHelp.DropDownItems.Add(Item("Menu.About", (_, _) => ShowAbout()));

        _menu.Items.AddRange(new ToolStripItem[] { mFile, mFeeds, mView, mTools, mHelp });
        // The strip added above becomes the form's main menu.
        MainMenuStrip = _menu;
    }

    ToolStripButton ToolButton(string key, Bitmap image, EventHandler onClick)
    {
        var b = new ToolStripButton(Loc.T(key), image, onClick);
        b.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        b.TextImageRelation = TextImageRelation.ImageAboveText;
        return b;
    }

    void BuildToolbar()
    {
        _toolbar.GripStyle = ToolStripGripStyle.Hidden;
        _btnNewFolder = ToolButton("Tool.NewFolder", IconFactory.ToolNewFolder(24), (_, _) => NewFolder());
        _btnNewFeed = ToolButton("Tool.NewFeed", IconFactory.ToolNewFeed(24), (_, _) => NewFeed());

        // Mark-read split button: click action, menu for toggle/explicit/read-unread/star etc.
        _btnMarkRead = new ToolStripSplitButton(Loc.T("Tool.MarkRead"), IconFactory.ToolMarkRead(24));
        _btnMarkRead.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        _btnMarkRead.TextImageRelation = TextImageRelation.ImageAboveText;
        // Clicking the button part marks the selection read; the arrow opens the dropdown below.
        _btnMarkRead.ButtonClick += (_, _) => MarkSelected(true);
        _btnMarkRead.DropDownItems.Add(WithHint(Item("Item.ToggleRead", (_, _) => ToggleReadSelected()), "Ctrl+M"));
        _btnMarkRead.DropDownItems.Add(Item("Item.MarkRead", (_, _) => MarkSelected(true)));
        _btnMarkRead.DropDownItems.Add(Item("Tool.MarkMenuUnread", (_, _) => MarkSelected(false)));
        _btnMarkRead.DropDownItems.Add(new ToolStripSeparator());
        _btnMarkRead.DropDownItems.Add(WithHint(Item("Item.ToggleStar", (_, _) => SetStarSelected(null)), "Ctrl+B"));
        _btnMarkRead.DropDownItems.Add(new ToolStripSeparator());
        _miSelectAll = Item("Tool.SelectAll", (_, _) => ToggleSelectAllRows());
        _btnMarkRead.DropDownItems.Add(_miSelectAll);
        // The last entry is relabelled on each open, reading "select none" when every row is
        // already selected.
        _btnMarkRead.DropDownOpening += (_, _) =>
            _miSelectAll.Text = Loc.T(AllRowsSelected() ? "Tool.SelectNone" : "Tool.SelectAll");
        _btnMarkRead.DropDownItems.Add(Item("Menu.MarkAllRead", (_, _) => MarkAllRead()));

        // Refresh: single click refreshes all, or aborts a refresh that is running.
        _btnRefresh = ToolButton("Tool.Refresh", IconFactory.ToolRefresh(24), async (_, _) =>
        {
            // The same button stops a running refresh instead of starting a second one.
            if (_refreshing) AbortRefresh();
            else await RefreshAsync(AllFeeds(), true);
        });

        ToolStripMenuItem FilterItem(string key, EventHandler onClick)
        {
            // Filter items do not toggle themselves on click.
            var mi = new ToolStripMenuItem(Loc.T(key)) { CheckOnClick = false };
            mi.Click += onClick;
            return mi;
        }

        // Filters dropdown (reset lives inside the menu)
        _btnFilters = new ToolStripDropDownButton(Loc.T("Tool.Filters"));
        _btnFilters.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        _btnFilters.TextImageRelation = TextImageRelation.ImageAboveText;
        _btnFilters.Image = IconFactory.ToolFilter(24);
        _miFilterAll = FilterItem("Filter.All", (_, _) => SetReadFilter(0));
        _miFilterUnread = FilterItem("Filter.Unread", (_, _) => SetReadFilter(1));
        _miFilterRead = FilterItem("Filter.ReadOnly", (_, _) => SetReadFilter(2));
        // Starred-only flips the current saved setting and is independent of the read filter.
        _miStarredOnly = FilterItem("Filter.Starred", (_, _) => SetStarredOnly(!_settings.StarredOnly));
        _miDateAny = FilterItem("Filter.AnyTime", (_, _) => SetDateFilter(0));
        _miDateToday = FilterItem("Filter.Today", (_, _) => SetDateFilter(1));
        _miDate7 = FilterItem("Filter.Last7", (_, _) => SetDateFilter(7));
        _miDate30 = FilterItem("Filter.Last30", (_, _) => SetDateFilter(30));
        // Only the read-section header is bold; both headers are disabled and act as labels.
        _btnFilters.DropDownItems.Add(new ToolStripLabel(Loc.T("Filter.Read")) { Font = new Font(Font, FontStyle.Bold), Enabled = false });
        _btnFilters.DropDownItems.AddRange(new ToolStripItem[] { _miFilterAll, _miFilterUnread, _miFilterRead, _miStarredOnly });
        _btnFilters.DropDownItems.Add(new ToolStripSeparator());
        _btnFilters.DropDownItems.Add(new ToolStripLabel(Loc.T("Filter.Period")) { Enabled = false });
        _btnFilters.DropDownItems.AddRange(new ToolStripItem[] { _miDateAny, _miDateToday, _miDate7, _miDate30 });
        _btnFilters.DropDownItems.Add(new ToolStripSeparator());
        // Reset clears StarredOnly directly on the settings, then sets the read and date filters
        // to 0.
        _btnFilters.DropDownItems.Add(Item("Filter.Reset", (_, _) => { _settings.StarredOnly = false; SetReadFilter(0); SetDateFilter(0); }));

        // Search box at the right of the toolbar
        _searchLabel = new ToolStripLabel(Loc.T("Search.Label"));
        // With AutoSize off, the box keeps a fixed 180-pixel width.
        _searchBox = new ToolStripTextBox { AutoSize = false, Width = 180 };
        _searchBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Suppressing the key press stops Enter and Escape from also reaching the text
                // box.
                e.SuppressKeyPress = true;
                RunSearch(_searchBox.Text);
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                ClearSearch();
            }
        };
        _searchScope = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = 110 };
        _searchScope.Items.Add(Loc.T("Search.ScopeSelection"));
        _searchScope.Items.Add(Loc.T("Search.ScopeAll"));
        // Index 1 is the search-everywhere entry and index 0 is the selection scope, matching the
        // order added above.
        _searchScope.SelectedIndex = _settings.SearchEverywhere ? 1 : 0;
        _searchScope.SelectedIndexChanged += (_, _) =>
        {
            _settings.SearchEverywhere = _searchScope.SelectedIndex == 1;
            // Changing scope reloads the list only while a search is active; otherwise only the
            // setting changes.
            if (_searchText.Length > 0) LoadList();
        };
        _btnSearchClear = new ToolStripButton("✕")
        {
            ToolTipText = Loc.T("Search.Clear"),
            DisplayStyle = ToolStripItemDisplayStyle.Text
        };
        _btnSearchClear.Click += (_, _) => ClearSearch();
        // The clear button starts disabled.
        _btnSearchClear.Enabled = false;
        _btnSaveSearch = new ToolStripButton(Loc.T("Search.Save"))
        {
            ToolTipText = Loc.T("Search.SaveTip"),
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            Enabled = _searchText.Length > 0
        };
        _btnSaveSearch.Click += (_, _) => SaveSearchAsSmartFolder();

        _toolbar.Items.Add(_btnNewFolder);
        _toolbar.Items.Add(_btnNewFeed);
        _toolbar.Items.Add(new ToolStripSeparator());
        _toolbar.Items.Add(_btnMarkRead);
        _toolbar.Items.Add(_btnRefresh);
        _toolbar.Items.Add(new ToolStripSeparator());
        _toolbar.Items.Add(_btnFilters);
        _toolbar.Items.Add(new ToolStripSeparator());
        _toolbar.Items.AddRange(new ToolStripItem[] { _searchLabel, _searchBox, _searchScope, _btnSearchClear, _btnSaveSearch });
        // Runs after every item is on the toolbar.
        ApplyToolbarImages();
    }
}
