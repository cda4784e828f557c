using RssCafe.Core;

namespace RssCafe;

/// <summary>Tools > Themes: every theme with a live preview; the colours, fonts and icons of a custom theme can be edited and
/// saved (a built-in is copied to a file first). "Use this theme" hands the choice back in <see cref="ChosenThemeId"/>.</summary>
internal sealed class ThemeEditorForm : Form
{
    private static readonly string[] ColorKeys =
    [
        "Window.Back", "Window.Text", "Window.Muted", "Window.Rule", "Tree.Text", "List.Text", "List.NewDot", "List.Star",
        "View.Title", "View.Rule", "Bar.Back", "Bar.Text", "Bar.Hover", "Bar.Border", "Status.Spin", "Status.Stop",
        "Popup.Back", "Popup.HeaderBack", "Popup.Hover", "Popup.Border", "Popup.Text", "Popup.Muted", "Popup.Accent",
    ];
    private static readonly string[] FontKeys = ["Tree.Item", "List.Item"];
    private static readonly string[] IconKeys =
    [
        "Tool.NewFolder", "Tool.NewFeed", "Tool.MarkRead", "Tool.Refresh", "Tool.Stop", "Tool.FiltersActive",
        "Status.Spin", "Status.Stop", "Status.Warning", "Tree.Folder", "Popup.MarkAll",
    ];

    private readonly AppSettings _settings;
    private readonly ListBox _themes = new() { Dock = DockStyle.Top, Height = 150, IntegralHeight = false };
    private readonly Panel _problems = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    private readonly ComboBox _mode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly ThemePreview _preview = new() { Dock = DockStyle.Fill };
    private readonly Label _info = new() { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
    private readonly Button _copy = UiKit.MakeButton(Loc.T("Themes.Copy"));
    private readonly Button _save = UiKit.MakeButton(Loc.T("Themes.Save"));
    private readonly TableLayoutPanel _keys = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 4, Padding = new Padding(0, 0, 12, 12) };
    private readonly ToolTip _tips = new();
    private readonly List<Action> _refreshers = [];
    private readonly List<Control> _editors = [];
    private readonly PreviewMode[] _modes = (PreviewMode[])Enum.GetValues(typeof(PreviewMode));
    private readonly float _scale;
    private Font? _bold;
    private Theme _theme = ThemeManager.Current;
    private bool _dirty, _syncing;

    /// <summary>Id of the theme the user chose with "Use this theme"; null when the dialog was just closed.</summary>
    public string? ChosenThemeId { get; private set; }

    // Only custom themes read from a file can be changed; built-ins must be copied first.
    private bool Editable => !_theme.IsBuiltIn && _theme.FilePath != null;

    public ThemeEditorForm(AppSettings settings)
    {
        _settings = settings;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = Loc.T("Themes.Title");
        Icon = AppInfo.LoadIcon(32);
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent; MinimizeBox = false;
        ClientSize = new Size(1120, 700); MinimumSize = new Size(860, 520); Padding = new Padding(12);
        _scale = CurrentAutoScaleDimensions.Width / 96f;

        // Left: the theme list (with load problems above it), the preview mode and the preview.
        foreach (var m in _modes) _mode.Items.Add(Loc.T("Themes.Mode." + m));
        _mode.SelectedIndex = Array.IndexOf(_modes, _preview.Mode);
        _mode.SelectedIndexChanged += (_, _) => { if (!_syncing && _mode.SelectedIndex >= 0) _preview.Mode = _modes[_mode.SelectedIndex]; };
        _themes.SelectedIndexChanged += (_, _) => OnThemeSelected();
        var modeRow = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(0, 8, 0, 8) };
        modeRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        modeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        modeRow.Controls.Add(new Label { Text = Loc.T("Themes.Preview"), AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        modeRow.Controls.Add(_mode, 1, 0);
        var left = new Panel { Dock = DockStyle.Left, Width = 440, Padding = new Padding(0, 0, 12, 0) };
        // Docking goes in reverse order of adding: problems on top, then the list, the mode row, and the preview fills the rest.
        left.Controls.Add(_preview); left.Controls.Add(modeRow); left.Controls.Add(_themes); left.Controls.Add(_problems);

        // Right: what the selected theme is (and the copy button for built-ins), then one row per editable key.
        AddSection("Themes.Colors");
        foreach (var key in ColorKeys) AddColorRow(key);
        AddSection("Themes.Fonts");
        foreach (var key in FontKeys) AddFontRow(key);
        AddSection("Themes.Icons");
        foreach (var key in IconKeys) AddIconRow(key, Loc.T("ThemeKey." + key));
        AddSection("Themes.MenuIcons");
        // One row per menu, context-menu and tray item with a catalogue glyph.
        var menuRows = MenuIconCatalog.Keys.Select(k => (Key: MenuIconCatalog.ThemeKey(k), Caption: Loc.T(k).Replace("&", ""))).ToList();
        // Items of different menus can share a text; those captions get their key added.
        foreach (var (key, caption) in menuRows)
            AddIconRow(key, menuRows.Count(r => r.Caption == caption) > 1 ? $"{caption} ({key})" : caption);
        var scroll = new ThemedScrollPanel { Dock = DockStyle.Fill, AutoScroll = true, Dark = ThemeManager.Current.IsDark };
        scroll.Controls.Add(_keys);
        var header = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(0, 0, 0, 10) };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.Controls.Add(_info, 0, 0);
        header.Controls.Add(_copy, 1, 0);
        var right = new Panel { Dock = DockStyle.Fill };
        right.Controls.Add(scroll); right.Controls.Add(header);

        var use = UiKit.MakeButton(Loc.T("Themes.Use"));
        var close = UiKit.MakeButton(Loc.T("Themes.Close"), DialogResult.Cancel);
        var buttons = UiKit.ButtonRow(close, use, _save);
        buttons.Dock = DockStyle.Bottom;
        Controls.Add(right); Controls.Add(left); Controls.Add(buttons);
        CancelButton = close;

        _copy.Click += (_, _) => CopyTheme();
        _save.Click += (_, _) => { if (WriteTheme()) Reload(_theme.Id); };
        use.Click += (_, _) => { ChosenThemeId = _theme.Id; DialogResult = DialogResult.OK; };
        // A rescan picks up theme files added since the start and shows their problems.
        Reload(settings.ThemeId);
    }

    private sealed class Entry(Theme theme)
    {
        public Theme Theme { get; } = theme;
        public override string ToString() => Theme.IsBuiltIn ? Loc.T("Themes.BuiltInName", Theme.Name) : Theme.Name;
    }

    // ---------------- rows ----------------
    private void AddSection(string key)
    {
        var label = new Label
        {
            Text = Loc.T(key), AutoSize = true, Font = _bold ??= new Font(Font, FontStyle.Bold),
            Margin = new Padding(0, _keys.RowCount == 0 ? 0 : 14, 0, 6),
        };
        _keys.Controls.Add(label, 0, _keys.RowCount);
        _keys.SetColumnSpan(label, 4);
        _keys.RowCount++;
    }

    // One key: its caption (click to show it in the preview), an editor, the current value and a reset-to-default button.
    private void AddRow(string key, string caption, Control editor, Func<string> value, Func<bool> isSet, Action reset, Action? refresh = null)
    {
        var label = new Label { Text = caption, AutoSize = true, MaximumSize = new Size(260, 0), Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 12, 4), UseMnemonic = false };
        var current = new Label { AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = SystemColors.GrayText, Margin = new Padding(10, 4, 10, 4), UseMnemonic = false };
        var resetButton = new Button { Text = Loc.T("Themes.Reset"), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Anchor = AnchorStyles.Left };
        editor.Anchor = AnchorStyles.Left;
        label.Click += (_, _) => Highlight(key);
        editor.Click += (_, _) => Highlight(key);
        editor.Enter += (_, _) => Highlight(key);
        resetButton.Click += (_, _) => { Highlight(key); reset(); Changed(); };
        _tips.SetToolTip(label, key);
        int row = _keys.RowCount++;
        _keys.Controls.Add(label, 0, row);
        _keys.Controls.Add(editor, 1, row);
        _keys.Controls.Add(current, 2, row);
        _keys.Controls.Add(resetButton, 3, row);
        _editors.Add(editor);
        _refreshers.Add(() => { current.Text = value(); resetButton.Enabled = Editable && isSet(); refresh?.Invoke(); });
    }

    private void AddColorRow(string key)
    {
        var swatch = new ColorSwatch { Size = new Size(48, 22), Margin = new Padding(0, 3, 0, 3) };
        swatch.Click += (_, _) => new ColorPickerDropDown(ThemeDefaults.Effective(_theme, key), _scale, c =>
        {
            _theme.Colors[key] = c.ToArgb();
            Changed();
        }).Show(swatch, new Point(0, swatch.Height + 2));
        // The swatch shows the effective colour; the value says whether the theme sets it or inherits the default.
        AddRow(key, Loc.T("ThemeKey." + key), swatch,
            () => _theme.Colors.TryGetValue(key, out int argb) ? ThemeFile.FormatColor(argb)
                : Loc.T("Themes.DefaultColor", ThemeFile.FormatColor(ThemeDefaults.Effective(_theme, key).ToArgb())),
            () => _theme.Colors.ContainsKey(key), () => _theme.Colors.Remove(key),
            () => swatch.Color = ThemeDefaults.Effective(_theme, key));
    }

    private void AddFontRow(string key)
    {
        var button = new Button { Text = Loc.T("Themes.Choose"), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        button.Click += (_, _) => ChooseFont(key);
        AddRow(key, Loc.T("ThemeKey." + key), button,
            () => _theme.Fonts.TryGetValue(key, out ThemeFont f) ? FontText(f) : Loc.T("Themes.Default"),
            () => _theme.Fonts.ContainsKey(key), () => _theme.Fonts.Remove(key));
    }

    private void AddIconRow(string key, string caption)
    {
        int px = (int)Math.Round(16 * _scale);
        var button = new Button
        {
            Text = Loc.T("Themes.Choose"), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft,
        };
        button.Click += (_, _) => ChooseIcon(key);
        AddRow(key, caption, button,
            () => !_theme.Icons.TryGetValue(key, out ThemeIcon i) ? Loc.T("Themes.Default")
                : !string.IsNullOrWhiteSpace(i.Image) ? i.Image! : $"{i.Glyph} {i.Color}".Trim(),
            () => _theme.Icons.ContainsKey(key), () => _theme.Icons.Remove(key),
            () =>
            {
                var old = button.Image;
                button.Image = ThemeManager.Icon(_theme, key, px);
                old?.Dispose();
            });
    }

    private static string FontText(ThemeFont f)
    {
        var text = Loc.T("Themes.FontValue", f.Family ?? "", f.Size.ToString("0.#", Loc.Culture));
        if (f.Bold) text += ", " + Loc.T("Themes.Bold");
        if (f.Italic) text += ", " + Loc.T("Themes.Italic");
        return text;
    }

    // ---------------- editing ----------------
    private void ChooseFont(string key)
    {
        using var start = ThemeManager.FontFor(_theme, key, Font) ?? (Font)Font.Clone();
        using var dlg = new FontDialog { Font = start, ShowEffects = false, FontMustExist = true, AllowVerticalFonts = false };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var f = dlg.Font;
        _theme.Fonts[key] = new ThemeFont { Family = f.FontFamily.Name, Size = Math.Round(f.SizeInPoints, 1), Bold = f.Bold, Italic = f.Italic };
        Changed();
    }

    private void ChooseIcon(string key)
    {
        _theme.Icons.TryGetValue(key, out ThemeIcon? icon);
        // Start on the theme's glyph, else on the menu item's catalogue glyph; the colour on the theme's, else the text colour it sits on.
        string hex = icon?.Glyph
            ?? (MenuIconCatalog.MenuKeyFromThemeKey(key) is string menuKey && MenuIconCatalog.TryGetGlyph(menuKey, out int cp) ? cp.ToString("X4") : "");
        var color = ThemeFile.TryParseColor(icon?.Color, out int argb) ? Color.FromArgb(argb)
            : ThemeDefaults.Effective(_theme, key.StartsWith("Popup.", StringComparison.Ordinal) ? "Popup.Text" : "Bar.Text");
        using var dlg = new GlyphPickerForm(hex, color);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _theme.Icons[key] = new ThemeIcon { Glyph = dlg.SelectedHex, Color = ThemeFile.FormatColor(dlg.SelectedColor.ToArgb()) };
        Changed();
    }

    private void Changed()
    {
        _dirty = true;
        RefreshRows();
    }

    // Shows the key in the preview: the page that draws it, and the key as highlight (menu items are drawn hovered).
    private void Highlight(string key)
    {
        _preview.HighlightKey = key;
        _preview.Mode = ModeFor(key);
        _syncing = true;
        _mode.SelectedIndex = Array.IndexOf(_modes, _preview.Mode);
        _syncing = false;
    }

    private static PreviewMode ModeFor(string key)
    {
        if (MenuIconCatalog.MenuKeyFromThemeKey(key) != null) return PreviewMode.Menu;
        if (key is "Tool.FiltersActive") return PreviewMode.BarsFilters;
        if (key is "Window.Muted") return PreviewMode.Reading;
        return key.Substring(0, Math.Max(0, key.IndexOf('.'))) switch
        {
            "Tree" => PreviewMode.Tree,
            "List" => PreviewMode.List,
            "View" => PreviewMode.Reading,
            "Bar" or "Tool" or "Status" => PreviewMode.Bars,
            "Popup" => PreviewMode.Popup,
            _ => default, // Window.*: the overview shows them everywhere
        };
    }

    // ---------------- themes ----------------
    // Rescans the theme files (the app's current theme stays the one in the settings) and selects the given id.
    private void Reload(string? selectId)
    {
        ThemeManager.Load(_settings.ThemeId);
        _dirty = false;
        _syncing = true;
        _themes.BeginUpdate();
        _themes.Items.Clear();
        foreach (var t in ThemeManager.All) _themes.Items.Add(new Entry(t));
        _themes.EndUpdate();
        _syncing = false;
        foreach (Control c in _problems.Controls.Cast<Control>().ToList()) c.Dispose();
        if (ThemeManager.Problems.Count > 0)
            // The text gets the panel's width less the warning icon (20 px and its 6 px margin).
            _problems.Controls.Add(UiKit.WarningRow(string.Join(Environment.NewLine, ThemeManager.Problems), _problems.Parent!.DisplayRectangle.Width - 26));
        ShowTheme(ThemeManager.All.FirstOrDefault(t => string.Equals(t.Id, selectId, StringComparison.OrdinalIgnoreCase)) ?? ThemeManager.Current);
    }

    private void ShowTheme(Theme theme)
    {
        _theme = theme;
        _syncing = true;
        _themes.SelectedIndex = _themes.Items.Cast<Entry>().ToList().FindIndex(e => e.Theme == theme);
        _syncing = false;
        _preview.Theme = theme;
        _info.Text = theme.IsBuiltIn ? Loc.T("Themes.BuiltInInfo", theme.Name) : Loc.T("Themes.FileInfo", theme.FilePath ?? "");
        _tips.SetToolTip(_info, _info.Text);
        _copy.Visible = theme.IsBuiltIn;
        RefreshRows();
    }

    private void RefreshRows()
    {
        _keys.SuspendLayout();
        foreach (var editor in _editors) editor.Enabled = Editable;
        foreach (var refresh in _refreshers) refresh();
        _keys.ResumeLayout();
        _save.Enabled = Editable && _dirty;
        _preview.Invalidate();
    }

    private void OnThemeSelected()
    {
        if (_syncing || _themes.SelectedItem is not Entry entry || entry.Theme == _theme) return;
        if (!_dirty) { ShowTheme(entry.Theme); return; }
        // Unsaved edits are saved or dropped before leaving the theme; the rescan then reads every file back.
        if (AskSave(MessageBoxButtons.YesNo) == DialogResult.Yes && !WriteTheme()) { ShowTheme(_theme); return; }
        Reload(entry.Theme.Id);
    }

    private DialogResult AskSave(MessageBoxButtons buttons) =>
        MessageBox.Show(this, Loc.T("Themes.SaveChanges", _theme.Name), Text, buttons, MessageBoxIcon.Question);

    private bool WriteTheme()
    {
        try
        {
            File.WriteAllText(_theme.FilePath!, ThemeFile.ToJson(_theme));
            _dirty = false;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, Loc.T("Themes.SaveFailed", ex.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    // Writes a copy of the selected built-in to a new file in the themes folder and selects it.
    private void CopyTheme()
    {
        var source = _theme;
        string baseName = Loc.T("Themes.CopyName", source.Name), name = baseName, path, id;
        // The file name makes the id, so a number is added until neither the file nor the id exists.
        for (int n = 2; ; n++)
        {
            var file = new string(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
            path = Path.Combine(ThemeManager.ThemesDir, file + ".json");
            id = "file:" + file.ToLowerInvariant();
            if (!File.Exists(path) && !ThemeManager.All.Any(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase))) break;
            name = baseName + " " + n;
        }
        var copy = new Theme { Name = name, Id = id, IsDark = source.IsDark, Created = ThemeFile.FormatTime(DateTime.Now) };
        foreach (var kv in source.Colors) copy.Colors[kv.Key] = kv.Value;
        foreach (var kv in source.Fonts) copy.Fonts[kv.Key] = kv.Value;
        foreach (var kv in source.Icons) copy.Icons[kv.Key] = kv.Value;
        try
        {
            Directory.CreateDirectory(ThemeManager.ThemesDir);
            File.WriteAllText(path, ThemeFile.ToJson(copy));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, Loc.T("Themes.SaveFailed", ex.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        Reload(id);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        if (e.Cancel || !_dirty) return;
        var answer = AskSave(MessageBoxButtons.YesNoCancel);
        if (answer == DialogResult.Cancel || (answer == DialogResult.Yes && !WriteTheme()))
        {
            e.Cancel = true;
            ChosenThemeId = null;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _tips.Dispose(); _bold?.Dispose(); }
        base.Dispose(disposing);
    }
}
