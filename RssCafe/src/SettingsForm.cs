namespace RssCafe;

/// <summary>
/// The settings dialog: general, popup, window and update options on four tabs. OK writes the
/// choices into the given settings object; Cancel leaves it untouched.
/// </summary>
internal sealed class SettingsForm : Form
{
    // Popup positions as on a numeric keypad, in the order the list shows them.
    static readonly int[] PositionCodes = [7, 8, 9, 1, 2, 3];

    readonly AppSettings _settings;
    readonly Action _showTestPopup;
    readonly List<(string Code, string Name)> _languages = Loc.AvailableLanguages();
    readonly TabControl _tabs = new();
    readonly ComboBox _language = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly NumericUpDown _refreshMinutes = Number(0, 1440);
    readonly CheckBox _startWithSystem = Check("Settings.StartWithSystem");
    readonly NumericUpDown _cleanupDays = Number(0, 3650);
    readonly CheckBox _popupOnNew = Check("Settings.PopupOnNew");
    readonly ComboBox _popupPosition = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly NumericUpDown _popupSeconds = Number(2, 120);
    readonly CheckBox _showTray = Check("Settings.ShowTray");
    readonly CheckBox _minimizeToTray = Check("Settings.MinimizeToTray");
    readonly CheckBox _closeToTray = Check("Settings.CloseToTray");
    readonly CheckBox _themeTitleBar = Check("Settings.ThemeTitleBar");
    readonly CheckBox _checkUpdates = Check("Settings.CheckUpdates");
    readonly CheckBox _beta = Check("Settings.Beta");
    readonly CheckBox _alpha = Check("Settings.Alpha");
    readonly TextBox _updateUrl = new();

    public SettingsForm(AppSettings settings, Action showTestPopup, int tab)
    {
        _settings = settings;
        _showTestPopup = showTestPopup;
        UiKit.SetupDialog(this, Loc.T("Settings.Title"));
        var root = UiKit.NewRoot();

        // General
        var general = AddPage("Settings.TabGeneral");
        foreach (var (_, name) in _languages) _language.Items.Add(name);
        _language.SelectedIndex = Math.Max(0, _languages.FindIndex(l => l.Code == settings.Language));
        UiKit.AddField(general, Loc.T("Settings.Language"), _language);
        // Language packs that could not be read are named under the choice.
        if (Loc.Problems.Count > 0)
            UiKit.AddControl(general, UiKit.WarningRow(string.Join(Environment.NewLine, Loc.Problems), 380));
        AddNumber(general, "Settings.RefreshMinutes", _refreshMinutes, settings.RefreshMinutes);
        AddNumber(general, "Settings.CleanupDays", _cleanupDays, settings.CleanupDays);
        _startWithSystem.Checked = settings.StartWithWindows;
        UiKit.AddControl(general, _startWithSystem);

        // Popups
        var popups = AddPage("Settings.TabPopups");
        _popupOnNew.Checked = settings.PopupOnNewItems;
        UiKit.AddControl(popups, _popupOnNew);
        foreach (var code in PositionCodes) _popupPosition.Items.Add(Loc.T("Settings.Position" + code));
        // A code the list doesn't know shows the default position.
        var position = Array.IndexOf(PositionCodes, settings.PopupPosition);
        _popupPosition.SelectedIndex = position >= 0 ? position : Array.IndexOf(PositionCodes, new AppSettings().PopupPosition);
        UiKit.AddField(popups, Loc.T("Settings.PopupPosition"), _popupPosition);
        AddNumber(popups, "Settings.PopupSeconds", _popupSeconds, settings.PopupSeconds);
        var test = UiKit.MakeButton(Loc.T("Settings.TestPopup"));
        test.Margin = new Padding(0, 4, 0, 0);
        test.Click += (_, _) => ShowTestPopup();
        UiKit.AddControl(popups, test);

        // Window
        var window = AddPage("Settings.TabWindow");
        _showTray.Checked = settings.ShowTrayIcon;
        _minimizeToTray.Checked = settings.MinimizeToTray;
        _closeToTray.Checked = settings.CloseToTray;
        _themeTitleBar.Checked = settings.ThemeTitleBar;
        // Minimising or closing to the tray needs the tray icon to come back from.
        _showTray.CheckedChanged += (_, _) => SyncTray();
        SyncTray();
        _minimizeToTray.Margin = _closeToTray.Margin = new Padding(20, 0, 0, 6);
        foreach (var box in new[] { _showTray, _minimizeToTray, _closeToTray, _themeTitleBar })
            UiKit.AddControl(window, box);

        // Updates
        var updates = AddPage("Settings.TabUpdates");
        _checkUpdates.Checked = settings.CheckUpdatesOnStartup;
        _beta.Checked = settings.UpdateBeta;
        _alpha.Checked = settings.UpdateAlpha;
        foreach (var box in new[] { _checkUpdates, _beta, _alpha })
            UiKit.AddControl(updates, box);
        _alpha.Margin = new Padding(0, 0, 0, 14);
        _updateUrl.Text = settings.UpdateBaseUrl ?? "";
        UiKit.AddField(updates, Loc.T("Settings.UpdateUrl"), _updateUrl);

        _tabs.SelectedIndex = Math.Max(0, Math.Min(tab, _tabs.TabCount - 1));
        UiKit.AddControl(root, _tabs);
        UiKit.AddOkCancel(this, root, Accept);
        // The pages are measured once the form has scaled its controls to the screen's DPI.
        Load += (_, _) => FitTabs();
        UiKit.Finish(this, root);
    }

    static CheckBox Check(string key) =>
        new() { Text = Loc.T(key), AutoSize = true, Margin = new Padding(0, 0, 0, 6) };

    static NumericUpDown Number(int min, int max) => new() { Minimum = min, Maximum = max };

    TableLayoutPanel AddPage(string key)
    {
        var page = new TabPage(Loc.T(key)) { UseVisualStyleBackColor = true };
        var content = UiKit.NewRoot();
        // Rows keep their own height instead of the last one taking the rest of the page.
        content.Dock = DockStyle.None;
        page.Controls.Add(content);
        _tabs.TabPages.Add(page);
        return content;
    }

    static void AddNumber(TableLayoutPanel page, string key, NumericUpDown input, int value)
    {
        input.Value = Math.Max(input.Minimum, Math.Min(input.Maximum, value));
        UiKit.AddField(page, Loc.T(key), input);
        // A number needs no full-width box.
        input.Anchor = AnchorStyles.Left;
        input.MinimumSize = new Size(90, 0);
        input.Width = 90;
    }

    void SyncTray() => _minimizeToTray.Enabled = _closeToTray.Enabled = _showTray.Checked;

    // The tab control does not size itself: it takes the largest page's content plus its tab strip.
    void FitTabs()
    {
        var content = _tabs.TabPages.Cast<TabPage>().Select(p => p.Controls[0].GetPreferredSize(Size.Empty)).ToList();
        var extra = _tabs.Size - _tabs.DisplayRectangle.Size;
        _tabs.Size = new Size(content.Max(s => s.Width) + extra.Width, content.Max(s => s.Height) + extra.Height);
    }

    void ApplyPopup()
    {
        _settings.PopupOnNewItems = _popupOnNew.Checked;
        _settings.PopupPosition = PositionCodes[_popupPosition.SelectedIndex];
        _settings.PopupSeconds = (int)UiKit.TypedValue(_popupSeconds);
    }

    // The test popup reads the settings when it opens, so the current choices are put in for the
    // call and taken out again, leaving Cancel free to change nothing.
    void ShowTestPopup()
    {
        var (onNew, position, seconds) = (_settings.PopupOnNewItems, _settings.PopupPosition, _settings.PopupSeconds);
        ApplyPopup();
        try { _showTestPopup(); }
        finally { (_settings.PopupOnNewItems, _settings.PopupPosition, _settings.PopupSeconds) = (onNew, position, seconds); }
    }

    void Accept()
    {
        var url = _updateUrl.Text.Trim();
        _settings.Language = _languages[_language.SelectedIndex].Code;
        _settings.RefreshMinutes = (int)UiKit.TypedValue(_refreshMinutes);
        _settings.CleanupDays = (int)UiKit.TypedValue(_cleanupDays);
        _settings.StartWithWindows = _startWithSystem.Checked;
        ApplyPopup();
        _settings.ShowTrayIcon = _showTray.Checked;
        _settings.MinimizeToTray = _minimizeToTray.Checked;
        _settings.CloseToTray = _closeToTray.Checked;
        _settings.ThemeTitleBar = _themeTitleBar.Checked;
        _settings.CheckUpdatesOnStartup = _checkUpdates.Checked;
        _settings.UpdateBeta = _beta.Checked;
        _settings.UpdateAlpha = _alpha.Checked;
        _settings.UpdateBaseUrl = url.Length > 0 ? url : null;
        DialogResult = DialogResult.OK;
    }
}
