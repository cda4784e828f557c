using RssCafe.Core;

namespace RssCafe;

/// <summary>A drop-down colour picker: 40 preset swatches, a hex field (#RRGGBB or #AARRGGBB, Enter applies) and a button
/// for the system colour dialog. Picking calls the callback once and closes the drop-down; the caller shows it with Show(control, point).</summary>
internal sealed class ColorPickerDropDown : ToolStripDropDown
{
    // Row 1 greys, then eight hues (red, orange, yellow, green, teal, blue, purple, pink) from light to dark.
    private const string Presets =
        "FFFFFF F2F2F2 D9D9D9 BFBFBF 8C8C8C 595959 262626 000000 " +
        "FADBD8 FDEBD0 FCF3CF D5F5E3 D1F2EB D6EAF8 E8DAEF FADADD " +
        "F1948A F8C471 F7DC6F 82E0AA 76D7C4 85C1E9 BB8FCE F1A7B5 " +
        "E74C3C E67E22 F1C40F 27AE60 16A085 2E86C1 8E44AD D63384 " +
        "922B21 A04000 9A7D0A 196F3D 0E6655 1B4F72 5B2C6F 8C1D2F";

    private static ColorPickerDropDown? _previous;
    private readonly Color _initial;
    private readonly Action<Color> _onPicked;
    private readonly TextBox _hex = new();

    public ColorPickerDropDown(Color initial, float scale, Action<Color> onPicked)
    {
        // Callers make a new drop-down per click and never keep it; the closed one before is disposed here (disposing
        // from its own Closed event breaks Mono's message loop).
        _previous?.Dispose();
        _previous = this;
        _initial = initial;
        _onPicked = onPicked;
        int S(int v) => (int)Math.Round(v * scale);
        int cell = S(20), gap = S(4);
        const int cols = 8;
        var panel = new Panel { BackColor = SystemColors.Window };
        var codes = Presets.Split(' ');
        for (int i = 0; i < codes.Length; i++)
        {
            var swatch = new ColorSwatch
            {
                Color = Color.FromArgb(unchecked((int)(0xFF000000u | Convert.ToUInt32(codes[i], 16)))),
                Size = new Size(cell, cell), TabStop = false,
                Location = new Point(gap + i % cols * (cell + gap), gap + i / cols * (cell + gap)),
            };
            swatch.Click += (_, _) => Pick(swatch.Color);
            panel.Controls.Add(swatch);
        }
        int width = cols * (cell + gap) - gap, y = gap + (codes.Length + cols - 1) / cols * (cell + gap) + gap;
        _hex.Text = ThemeFile.FormatColor(initial.ToArgb());
        _hex.SetBounds(gap, y, width, _hex.Height);
        _hex.TextChanged += (_, _) => _hex.ForeColor = TryParse(out _) ? SystemColors.WindowText : UiKit.WarningColor;
        _hex.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.Handled = e.SuppressKeyPress = true;
            if (TryParse(out var c)) Pick(c);
        };
        var more = new Button { Text = Loc.T("ColorPicker.More"), FlatStyle = FlatStyle.System };
        more.SetBounds(gap, _hex.Bottom + gap, width, Math.Max(S(26), _hex.Height + 2));
        more.Click += (_, _) => MoreColors();
        panel.Controls.Add(_hex);
        panel.Controls.Add(more);
        panel.Size = new Size(width + 2 * gap, more.Bottom + gap);

        Padding = Padding.Empty;
        Items.Add(new ToolStripControlHost(panel) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = panel.Size });
        Opened += (_, _) => { _hex.Focus(); _hex.SelectAll(); };
    }

    // The field accepts the colour with or without the leading '#'.
    private bool TryParse(out Color color)
    {
        var text = _hex.Text.Trim();
        bool ok = ThemeFile.TryParseColor(text.StartsWith("#", StringComparison.Ordinal) ? text : "#" + text, out int argb);
        color = ok ? Color.FromArgb(argb) : Color.Empty;
        return ok;
    }

    private void Pick(Color color)
    {
        Close(ToolStripDropDownCloseReason.ItemClicked);
        _onPicked(color);
    }

    // The drop-down closes first: it would otherwise stay on top of the modal dialog.
    private void MoreColors()
    {
        Close(ToolStripDropDownCloseReason.ItemClicked);
        using var dlg = new ColorDialog { Color = Color.FromArgb(255, _initial), FullOpen = true, AnyColor = true };
        if (dlg.ShowDialog() == DialogResult.OK) _onPicked(dlg.Color);
    }
}
