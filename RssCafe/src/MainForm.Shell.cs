using System.Diagnostics;
using System.Runtime.CompilerServices;
using RssCafe.Core;

namespace RssCafe;

/// <summary>
/// Shell of the main window: status bar, timers, tray icon, popups, DPI scaling, and what happens
/// at start and exit.
/// </summary>
internal sealed partial class MainForm : Form
{
    /// <summary>Fixed developer password for Help > Debug report.</summary>
    const string DebugPassword = "koffie";

    // Mono's WinForms has no DeviceDpi or DpiChanged, so those are reached only off Mono.
    static readonly bool RunsOnMono = Type.GetType("Mono.Runtime") != null;
    static int _monoDpi;

    StatusStrip _status = null!;
    ToolStripStatusLabel _statusText = null!, _statusSpin = null!, _statusAlert = null!;
    bool _refreshing, _abortRequested;
    CancellationTokenSource? _refreshCts;
    DateTime _lastRefreshUtc;
    readonly System.Windows.Forms.Timer _spinTimer = new() { Interval = 80 };
    DateTime _spinHoldUntil;
    bool _spinHover;
    float _spinAngle;
    List<string> _lastErrors = new();
    DateTime _lastErrorsAt;
    readonly HashSet<int> _authAsked = new();
    readonly System.Windows.Forms.Timer _autoTimer = new() { Interval = 60_000 };
    bool _faviconBusy;
    CancellationTokenSource? _faviconCts;
    NotifyIcon? _tray;
    readonly TrayIconFactory _trayIcons = new();
    PopupForm? _popup, _updatePopup;
    readonly CancellationTokenSource _updateCts = new();
    bool _updateNoticeShown;
    bool _loaded;
    // Set by ExitApp so closing is not turned into hiding in the tray.
    bool _exiting;

    /// <summary>The window's DPI: the framework's per-monitor value, or the screen's under Mono.</summary>
    new int DeviceDpi => RunsOnMono ? MonoDpi() : FrameworkDpi();

    [MethodImpl(MethodImplOptions.NoInlining)]
    int FrameworkDpi() => base.DeviceDpi;

    static int MonoDpi()
    {
        if (_monoDpi == 0)
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            _monoDpi = (int)Math.Round(g.DpiX);
        }
        return _monoDpi;
    }

    /// <summary>Scales a size in 96-dpi pixels to the window's DPI.</summary>
    int S(int px) => (int)Math.Round(px * DeviceDpi / 96.0);

    void BuildStatusBar()
    {
        _status = new StatusStrip { SizingGrip = false, ShowItemToolTips = true, RenderMode = ToolStripRenderMode.ManagerRenderMode };
        _statusSpin = new ToolStripStatusLabel
        {
            AutoSize = false,
            DisplayStyle = ToolStripItemDisplayStyle.Image,
            ImageScaling = ToolStripItemImageScaling.None
        };
        _statusSpin.Click += async (_, _) => await ClickSpinnerAsync();
        // Hovering during a refresh turns the spinner into the stop image.
        _statusSpin.MouseEnter += (_, _) => { _spinHover = true; UpdateSpinner(); };
        _statusSpin.MouseLeave += (_, _) => { _spinHover = false; UpdateSpinner(); };
        _statusText = new ToolStripStatusLabel(Loc.T("Status.Ready")) { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        _statusAlert = new ToolStripStatusLabel
        {
            Visible = false,
            ImageScaling = ToolStripItemImageScaling.None,
            TextImageRelation = TextImageRelation.ImageBeforeText
        };
        _statusAlert.Click += (_, _) => ShowErrors();
        _status.Items.AddRange(new ToolStripItem[] { _statusSpin, _statusText, _statusAlert });
        // Spinner and alert images follow in ApplyDpi, which the constructor calls once everything is built.
        _spinTimer.Tick += (_, _) => SpinTick();
    }

    void InitShell()
    {
        var tray = new NotifyIcon { Text = AppInfo.Name, ContextMenuStrip = BuildTrayMenu() };
        _tray = tray;
        tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowMainWindow(); };
        UpdateTrayIcon();
        ApplyTraySettings();
        _autoTimer.Tick += HandleAutoTimerTick;
        Shown += HandleShown;
        FormClosing += (_, e) =>
        {
            // Only the user's own close goes to the tray, and only when the tray icon is there to
            // bring the window back.
            if (!_exiting && e.CloseReason == CloseReason.UserClosing && _settings.CloseToTray && tray.Visible)
            {
                e.Cancel = true;
                Hide();
            }
        };
        FormClosed += (_, _) =>
        {
            _autoTimer.Stop();
            _updateCts.Cancel();
            SettingsStore.Save(Program.SettingsPath, _settings);
            if (_popup is not null) _popup.Close();
            if (_updatePopup is not null) _updatePopup.Close();
            tray.Visible = false;
        };
        Disposed += (_, _) => _spinTimer.Dispose();
        Resize += (_, _) =>
        {
            if (WindowState == FormWindowState.Minimized && _settings.MinimizeToTray && tray.Visible) Hide();
        };
        if (!RunsOnMono) WireDpiChanged();
    }

    // A method naming DpiChanged cannot be compiled by Mono at all, so this one is never called there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void WireDpiChanged() => DpiChanged += HandleDpiChanged;

    Task OnShownAsync()
    {
        AutoCleanup();
        // The reload also refreshes the counts and with them the tray icon.
        ReloadTree(null, new HashSet<int>(), true);
        // The dialog comes first: a modal dialog disables the windows already open, the popup too.
        ShowWhatsNewIfNeeded();
        if (ThemeManager.EnsureExample(_settings))
        {
            SettingsStore.Save(Program.SettingsPath, _settings);
            var note = new ItemRow { FeedTitle = AppInfo.Name, Title = Loc.T("Notice.ExampleTheme"), SortDateUtc = DateTime.UtcNow };
            ShowPopup([note], 1, () => { }, _ => OpenFolder(ThemeManager.ThemesDir), isNotice: true, clickLine: Loc.T("Popup.ClickFolder"));
        }
        _loaded = true;
        _autoTimer.Start();
        _ = FetchFaviconsAsyncSafe();
        _ = StartupUpdateCheckAsync();
        return Task.CompletedTask;
    }

    static void OpenFolder(string folder)
    {
        try { Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException) { }
    }

    void ExitApp()
    {
        // Settings are saved by the FormClosed handler, which runs for this close as for any other.
        _exiting = true;
        if (_tray is not null) _tray.Visible = false;
        Close();
    }

    void ShowMainWindow()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>Unread items of all enabled feeds, from counts per feed.</summary>
    int UnreadTotal(IReadOnlyDictionary<int, int> counts) =>
        AllFeeds().Where(f => !f.Disabled).Sum(f => counts.TryGetValue(f.Id, out var c) ? c : 0);

    void UpdateTrayIcon()
    {
        if (_tray is null) return;
        // The same counts the tree shows: RefreshTreeCounts reads them just before calling this.
        var total = UnreadTotal(_unread);
        _tray.Icon = _trayIcons.Create(total);
        var tip = Loc.N("Tray.Tip", total);
        // The tray tooltip takes at most 63 characters.
        _tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
    }

    ContextMenuStrip BuildTrayMenu()
    {
        var menu = new ContextMenuStrip();
        var open = Item("Tray.Open", (_, _) => ShowMainWindow());
        open.Font = new Font(open.Font, FontStyle.Bold);
        menu.Items.Add(open);
        menu.Items.Add(Item("Tray.Latest", (_, _) => ShowLatestPopup()));
        menu.Items.Add(Item("Tray.MarkAllRead", (_, _) => MarkEverythingRead()));
        menu.Items.Add(Item("Menu.RefreshAll", async (_, _) => await RefreshAsync(AllFeeds(), true)));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Item("Menu.Exit", (_, _) => ExitApp()));
        // Its images come from ApplyMenuImages, which both callers run after attaching the menu to the tray.
        return menu;
    }

    void ApplyTraySettings()
    {
        if (_tray is not null) _tray.Visible = _settings.ShowTrayIcon;
    }

    /// <summary>
    /// Shows a popup, replacing the previous one of its kind. The update notice (MainForm.Tools) is the
    /// only caller passing a single row with Id 0; a notice row passes <paramref name="isNotice"/>.
    /// </summary>
    void ShowPopup(List<ItemRow> items, int total, Action onMarkAll, Action<ItemRow> onClick, bool isNotice = false, string clickLine = "")
    {
        if (IsDisposed) return;
        var isUpdate = !isNotice && items.Count == 1 && items[0].Id == 0;
        if (isUpdate && clickLine.Length == 0) clickLine = Loc.T("Popup.ClickUpdate");
        var popup = new PopupForm(items, total, new PopupOptions
        {
            Theme = ThemeManager.Current,
            Position = _settings.PopupPosition,
            Seconds = _settings.PopupSeconds,
            IsUpdate = isUpdate,
            IsNotice = isNotice,
            IconFor = feedId => _nodes.FirstOrDefault(n => n.Id == feedId)?.IconPng,
            OnOpen = onClick,
            OnOpenApp = ShowMainWindow,
            OnMarkAll = onMarkAll,
            ClickLine = clickLine
        });
        if (isUpdate)
        {
            _updatePopup?.Close();
            _updatePopup = popup;
            popup.FormClosed += (_, _) => { if (_updatePopup == popup) _updatePopup = null; };
        }
        else
        {
            _popup?.Close();
            _popup = popup;
            popup.FormClosed += (_, _) => { if (_popup == popup) _popup = null; };
        }
        popup.Show();
    }

    void ShowNewItemsPopup(long maxItemIdBefore, int newItems)
    {
        var quiet = new HashSet<int>(_nodes.Where(n => n.IsFeed && n.NoPopup).Select(n => n.Id));
        var rows = _store.GetItemRowsAfter(maxItemIdBefore, newItems)
                         .Where(r => !r.IsRead && !quiet.Contains(r.FeedId)).ToList();
        if (rows.Count == 0) return;
        var ids = rows.Select(r => r.Id).ToList();
        ShowPopup(rows, rows.Count, () => MarkIdsRead(ids), OpenItem);
        NativeTheme.PlayWindowsNotification();
    }

    /// <summary>Tray > Latest: the newest unread items, or the newest items when all are read.</summary>
    void ShowLatestPopup()
    {
        var recent = _store.GetItemRows(AllFeeds().Where(f => !f.Disabled).Select(f => f.Id).ToList(), 200);
        var unread = recent.Where(r => !r.IsRead).ToList();
        ShowPopup(unread.Count > 0 ? unread : recent.Take(6).ToList(), unread.Count > 0 ? UnreadTotal(_store.GetUnreadCounts()) : 0, MarkEverythingRead, OpenItem);
    }

    /// <summary>For the Settings dialog: a popup with a few of the newest items, or a sample line.</summary>
    void ShowTestPopup()
    {
        var rows = _store.GetItemRows(AllFeeds().Select(f => f.Id).ToList(), 3).ToList();
        if (rows.Count == 0)
            rows.Add(new ItemRow { Id = -1, FeedTitle = AppInfo.Name, Title = Loc.T("Popup.TestItem"), SortDateUtc = DateTime.UtcNow });
        ShowPopup(rows, rows.Count, () => { }, _ => { });
    }

    /// <summary>Brings the window up with the item's feed selected (its folders expanded) and the item shown.</summary>
    void OpenItem(ItemRow row)
    {
        ShowMainWindow();
        var expanded = new HashSet<int>(ExpandedIds());
        for (var p = _nodes.FirstOrDefault(n => n.Id == row.FeedId)?.ParentId; p is int id; p = _nodes.FirstOrDefault(n => n.Id == id)?.ParentId)
            expanded.Add(id);
        _keepItemId = row.Id;
        ReloadTree(row.FeedId, expanded, true);
    }

    void ApplyDpi()
    {
        _menu.ImageScalingSize = new Size(S(16), S(16));
        _status.ImageScalingSize = new Size(S(16), S(16));
        _searchBox.Width = S(180);
        _searchScope.Width = S(110);
        ApplyToolbarImages();
        ApplyMenuImages();
        UpdateSpinner();
        UpdateAlert();
    }

    void ApplyToolbarImages()
    {
        var px = S(24);
        _toolbar.ImageScalingSize = new Size(px, px);
        // Mono sizes a horizontal strip to its set Height, not to its items (Windows ignores Height
        // while AutoSize is on): leave room for the image above the text, or Mono drops the image.
        _toolbar.Height = px + _toolbar.Font.Height + S(8);
        SetButtonImage(_btnNewFolder, IconFactory.ToolNewFolder(px));
        SetButtonImage(_btnNewFeed, IconFactory.ToolNewFeed(px));
        if (_btnMarkRead is not null) SetButtonImage(_btnMarkRead, IconFactory.ToolMarkRead(px));
        // Refresh/stop image and the button's fixed width.
        UpdateRefreshButton();
        SetButtonImage(_btnFilters, IconFactory.ToolFilter(px));
    }

    void SetButtonImage(ToolStripItem button, Image image)
    {
        var old = button.Image;
        button.Image = image;
        if (!ReferenceEquals(old, image)) old?.Dispose();
    }
}
