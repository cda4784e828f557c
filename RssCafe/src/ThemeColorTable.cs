namespace RssCafe;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RssCafe.Core;

/// <summary>One source of truth for the menu/popup and tray-menu colors.</summary>
internal sealed class ThemeColorTable : ProfessionalColorTable
{
  private readonly Color _back, _hover, _border;
  /// <summary>
  /// UseSystemColors is switched off, otherwise the base table ignores these overrides and paints
  /// system colours.
  /// </summary>
  public ThemeColorTable(Color back, Color hover, Color border) { _back = back; _hover = hover; _border = border; base.UseSystemColors = false; }
  public override Color ToolStripDropDownBackground => _back;
  public override Color MenuStripGradientBegin => _back;
  public override Color MenuStripGradientEnd => _back;
  public override Color ToolStripGradientBegin => _back;
  public override Color ToolStripGradientMiddle => _back;
  public override Color ToolStripGradientEnd => _back;
  public override Color ToolStripContentPanelGradientBegin => _back;
  public override Color ToolStripContentPanelGradientEnd => _back;
  public override Color StatusStripGradientBegin => _back;
  public override Color StatusStripGradientEnd => _back;
  public override Color ImageMarginGradientBegin => _back;
  public override Color ImageMarginGradientMiddle => _back;
  public override Color ImageMarginGradientEnd => _back;
  /// <summary>
  /// Selected, pressed, checked and hovered states all share one colour, so one theme key drives
  /// every highlight.
  /// </summary>
  public override Color MenuItemSelected => _hover;
  public override Color MenuItemSelectedGradientBegin => _hover;
  public override Color MenuItemSelectedGradientEnd => _hover;
  public override Color MenuItemPressedGradientBegin => _hover;
  public override Color MenuItemPressedGradientMiddle => _hover;
  public override Color MenuItemPressedGradientEnd => _hover;
  /// <summary>
  /// All border-type entries share one colour, so menus, buttons, separators and grips outline
  /// alike.
  /// </summary>
  public override Color MenuItemBorder => _border;
  public override Color MenuBorder => _border;
  public override Color ButtonSelectedHighlight => _hover;
  public override Color ButtonSelectedGradientBegin => _hover;
  public override Color ButtonSelectedGradientMiddle => _hover;
  public override Color ButtonSelectedGradientEnd => _hover;
  public override Color ButtonPressedGradientBegin => _hover;
  public override Color ButtonPressedGradientMiddle => _hover;
  public override Color ButtonPressedGradientEnd => _hover;
  public override Color ButtonCheckedGradientBegin => _hover;
  public override Color ButtonCheckedGradientMiddle => _hover;
  public override Color ButtonCheckedGradientEnd => _hover;
  public override Color ButtonSelectedBorder => _border;
  public override Color ButtonPressedBorder => _border;
  public override Color ButtonCheckedHighlight => _hover;
  public override Color CheckBackground => _hover;
  public override Color CheckSelectedBackground => _hover;
  public override Color CheckPressedBackground => _hover;
  public override Color SeparatorDark => _border;
  /// <summary>
  /// The light half of separators and grips takes the background, so only the dark border line
  /// shows.
  /// </summary>
  public override Color SeparatorLight => _back;
  public override Color ToolStripBorder => _border;
  public override Color GripDark => _border;
  public override Color GripLight => _back;
}

/// <summary>Renderer on a given colour set: enabled items in the text colour, disabled ones muted, square edges and no strip border.</summary>
internal sealed class ThemedRenderer : ToolStripProfessionalRenderer
{
  private readonly Color _text, _muted;
  /// <summary>
  /// Rounded edges are off so the square drop-down corners match the flat fill from the colour
  /// table.
  /// </summary>
  public ThemedRenderer(ThemeColorTable table, Color text, Color muted) : base(table) { _text = text; _muted = muted; RoundedEdges = false; }

  protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
  {
    // Disabled items are recoloured here because the base renderer would otherwise pick its own
    // grey, ignoring the theme.
    e.TextColor = e.Item.Enabled ? _text : _muted;
    base.OnRenderItemText(e);
  }
  protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
  {
    // Submenu arrows follow the text colour so they stay visible on dark popup backgrounds.
    e.ArrowColor = _text;
    base.OnRenderArrow(e);
  }

  /// <summary>
  /// Left empty on purpose so strips draw no border line at all.
  /// </summary>
  protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) { }
}

/// <summary>Per-theme colour inheritance: an explicit value per key, else the parent key's effective value, else a literal default.</summary>
internal static class ThemeDefaults
{
  /// <summary>The literal a key falls back to. Single source of truth, not repeated at call sites.</summary>
  public static Color Color(string key) => key switch
  {
    "Window.Back" => SystemColors.Window,
    "Window.Text" or "List.Text" or "Tree.Text" => SystemColors.WindowText,
    "Window.Muted" => SystemColors.GrayText,
    "Window.Rule" => SystemColors.ControlDark,
    "List.NewDot" => System.Drawing.Color.FromArgb(140, 29, 47),
    "List.Star" => System.Drawing.Color.FromArgb(224, 154, 0),
    "Status.Stop" => System.Drawing.Color.FromArgb(200, 45, 45),
    "Bar.Back" => SystemColors.Control,
    "Bar.Text" => SystemColors.ControlText,
    "Bar.Hover" => System.Drawing.Color.FromArgb(229, 243, 255),
    "Bar.Border" => SystemColors.ControlDark,
    "Popup.Back" => System.Drawing.Color.FromArgb(43, 27, 18),
    "Popup.HeaderBack" => System.Drawing.Color.FromArgb(29, 18, 12), // group/title rows darker
    "Popup.Hover" => System.Drawing.Color.FromArgb(62, 41, 27), // selected row
    "Popup.Border" => System.Drawing.Color.FromArgb(90, 60, 40),
    "Popup.Text" => System.Drawing.Color.FromArgb(244, 232, 214),
    "Popup.Muted" => System.Drawing.Color.FromArgb(187, 165, 140),
    "Popup.Accent" => System.Drawing.Color.FromArgb(245, 154, 35),
    _ => SystemColors.WindowText,
  };

  /// <summary>The parent key a child inherits when the theme leaves it blank, one documented pair each.</summary>
  private static string? Parent(string key)
    => key switch
    {
      "List.Text" or "Tree.Text" or "View.Title" => "Window.Text",
      "View.Rule" => "Window.Rule",
      "Status.Spin" => "Bar.Text",
      _ => null,
    };

  /// <summary>A key's default for one theme: the parent's effective value, or the literal.</summary>
  public static Color DefaultFor(Theme theme, string key) => Parent(key) is string p ? Effective(theme, p) : Color(key);

  /// <summary>The theme's own value for the key, else the key's default (parent's or literal), resolved on each call.</summary>
  public static Color Effective(Theme theme, string key) => ThemeManager.Color(theme, key) ?? DefaultFor(theme, key);
}
