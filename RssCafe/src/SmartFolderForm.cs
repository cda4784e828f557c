using System.Drawing.Imaging;
using RssCafe.Core;

namespace RssCafe;

/// <summary>A smart folder's properties: its name and its icon (a glyph, or none).</summary>
internal sealed class SmartFolderForm : Form
{
    // The glyph colour last chosen, offered again by the next glyph picker.
    private static Color _glyphColor = Color.FromArgb(0, 120, 215);

    private readonly TextBox _name = new();
    private readonly PictureBox _icon = new() { Size = new Size(32, 32), SizeMode = PictureBoxSizeMode.Zoom };

    /// <summary>The name typed, trimmed (never empty once OK was pressed).</summary>
    public string FolderName => _name.Text.Trim();

    /// <summary>True when the icon was chosen or cleared.</summary>
    public bool IconChanged { get; private set; }

    /// <summary>The new icon as PNG; null for none. Only meaningful when <see cref="IconChanged"/>.</summary>
    public byte[]? IconPng { get; private set; }

    public SmartFolderForm(Node smartFolder)
    {
        UiKit.SetupDialog(this, Loc.T("Smart.Title"));
        var root = UiKit.NewRoot();
        _name.Text = smartFolder.Title;
        UiKit.AddField(root, Loc.T("Smart.Name"), _name);

        IconPng = smartFolder.IconPng;
        ShowPng(_icon, IconPng);
        var glyph = UiKit.MakeButton(Loc.T("Icon.Glyph"));
        var clear = UiKit.MakeButton(Loc.T("Icon.Clear"));
        glyph.Click += (_, _) =>
        {
            if (PickGlyph(this) is not { } png) return;
            IconPng = png; IconChanged = true; ShowPng(_icon, png);
        };
        clear.Click += (_, _) => { IconPng = null; IconChanged = true; ShowPng(_icon, null); };
        UiKit.AddField(root, Loc.T("Icon.Caption"), IconRow(_icon, glyph, clear));

        // An empty name is refused: the field gets the focus again.
        UiKit.AddOkCancel(this, root, () => { if (FolderName.Length > 0) DialogResult = DialogResult.OK; else _name.Focus(); });
        UiKit.Finish(this, root);
    }

    /// <summary>A row with the icon preview followed by the given controls.</summary>
    internal static FlowLayoutPanel IconRow(PictureBox icon, params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        icon.Margin = new Padding(0, 0, 10, 0);
        icon.BorderStyle = BorderStyle.FixedSingle;
        row.Controls.Add(icon);
        row.Controls.AddRange(controls);
        return row;
    }

    /// <summary>Shows a PNG icon in the preview box, or nothing for null or unreadable data.</summary>
    internal static void ShowPng(PictureBox box, byte[]? png)
    {
        var old = box.Image;
        box.Image = png is null ? null : IconFactory.FromPng(png, 32);
        old?.Dispose();
    }

    /// <summary>Lets the user pick a glyph and its colour (GlyphPickerForm in colour mode) and draws it
    /// as a 32-pixel PNG; null when cancelled.</summary>
    internal static byte[]? PickGlyph(IWin32Window owner)
    {
        using var picker = new GlyphPickerForm("", _glyphColor);
        if (picker.ShowDialog(owner) != DialogResult.OK || !ThemeFile.TryParseGlyph(picker.SelectedHex, out int cp)) return null;
        _glyphColor = picker.SelectedColor;
        using var bmp = IconFactory.Glyph(32, cp, _glyphColor);
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }
}
