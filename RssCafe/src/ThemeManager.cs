namespace RssCafe;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using RssCafe.Core;

/// <summary>The active theme (colours + icons), built-ins embedded and customs from Settings\Themes. Colours are optional per key and
/// fall back to a key-specific default; icons are always backfilled. A bad custom file is skipped and named, never half-applied.</summary>
internal static class ThemeManager
{
  public static IReadOnlyList<Theme> All => Loaded;
  public static Theme Current { get; private set; } = new() { Name = "Licht", Id = "licht", IsBuiltIn = true };
  public static List<string> Problems { get; } = [];
  private static readonly List<Theme> Loaded = [];

  public static string ThemesDir => Path.Combine(Program.DataDir, "Themes");

  /// <summary>Rescan: builtins in resource order, then Settings-folder custom themes and app-folder custom themes, each alphabetical.</summary>
  public static void Load(string? selectedId)
  {
    Loaded.Clear();
    Problems.Clear();
    Assembly asm = typeof(ThemeManager).Assembly;
    // Ordinal sort keeps the built-in order stable across cultures; the first one here is what
    // Find falls back to when "licht" is absent.
    foreach (string name in asm.GetManifestResourceNames().Where(n => n.StartsWith("RssCafe.Themes.", StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.Ordinal)).OrderBy(n => n))
    {
      using Stream? s = asm.GetManifestResourceStream(name);
      if (s == null)
      {
        continue;
      }

      using var reader = new StreamReader(s);
      Theme? t = ThemeFile.Parse(reader.ReadToEnd(), out string error);
      if (t == null)
      {
        Problems.Add(name + ": " + error);
        continue;
      }

      t.IsBuiltIn = true;
      // A built-in's id is its lower-cased name, so renaming a built-in theme changes the id saved
      // settings point at.
      t.Id = t.Name.ToLowerInvariant();
      Loaded.Add(t);
    }
    // The two folders are de-duplicated first so one folder that is both settings and exe home is
    // not scanned twice; the settings folder comes first, so its files claim an id before the app
    // folder's copy.
    foreach (string dir in new[] { ThemesDir, Path.Combine(Program.ExeDir, "Themes") }.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists))
    {
      foreach (string file in Directory.EnumerateFiles(dir, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
      {
        try
        {
          Theme? t = ThemeFile.Parse(File.ReadAllText(file), out string error);
          if (t == null)
          {
            Problems.Add(Path.GetFileName(file) + ": " + error);
            continue;
          }

          t.Folder = Path.GetDirectoryName(file);
          t.FilePath = file;
          // Custom ids carry a "file:" prefix and come from the file name, so they never collide
          // with a built-in id taken from the theme name.
          t.Id = "file:" + Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
          if (Loaded.Any(x => x.Id == t.Id))
          {
            continue; // Settings folder wins over the app folder on a name clash.
          }

          Loaded.Add(t);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
          Problems.Add(Path.GetFileName(file) + ": " + ex.Message);
        }
      }
    }
    if (Loaded.Count == 0)
    {
      // Find relies on the list holding at least one theme; First would throw on an empty list.
      Loaded.Add(Current); // every built-in broken (never): never empty.
    }

    // Re-selecting after every rescan replaces Current with the freshly parsed instance, so an
    // unknown or deleted id lands on the fallback.
    Select(selectedId);
  }

  /// <summary>Place the example theme file on first run (after that the user owns it, even deleting it). True if this call wrote it,
  /// so the caller can show the reveal popup once.</summary>
  public static bool EnsureExample(AppSettings settings)
  {
    if (settings.ExampleThemeWritten)
    {
      return false;
    }

    try
    {
      using Stream? r = typeof(ThemeManager).Assembly.GetManifestResourceStream("RssCafe.Template.Example theme.json");
      if (r == null)
      {
        return false;
      }

      using var reader = new StreamReader(r);
      string json = reader.ReadToEnd().Replace("@NOW@", ThemeFile.FormatTime(DateTime.Now));
      Directory.CreateDirectory(ThemesDir);
      var dst = Path.Combine(ThemesDir, "Example theme.json");
      // An existing file is kept untouched, yet the flag is still set below, so a user's edited
      // copy is never overwritten.
      if (!File.Exists(dst))
      {
        File.WriteAllText(dst, json);
      }

      // The flag is set only on the in-memory settings; persisting it is left to the caller.
      settings.ExampleThemeWritten = true;
      return true;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      // An I/O failure leaves the flag unset, so the next start tries again.
      return false;
    }
  }

  /// <summary>A named UI font from the theme or null. Family falls back to the supplied base, size is clamped, parse failures null
  /// (caller keeps the base size).</summary>
  public static Font? FontFor(Theme theme, string key, Font baseFont)
  {
    if (!theme.Fonts.TryGetValue(key, out ThemeFont f))
    {
      return null;
    }

    try
    {
      var fam = string.IsNullOrWhiteSpace(f.Family) ? baseFont.FontFamily.Name : f.Family;
      // Sizes outside 5 to 72 points, including zero or negative, use the base size; for example 4
      // gives the base size and 12 gives 12.
      float sz = f.Size is >= 5 and <= 72 ? (float)f.Size : baseFont.SizeInPoints;
      FontStyle style = (f.Bold ? FontStyle.Bold : FontStyle.Regular) | (f.Italic ? FontStyle.Italic : FontStyle.Regular);
      return new Font(fam, sz, style, GraphicsUnit.Point);
    }
    catch (ArgumentException)
    {
      return null; // unknown family or bad combo: keep the base font.
    }
  }

  /// <summary>Lookup by id, falling back to licht: never null.</summary>
  public static Theme Find(string? id) =>
    Loaded.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)) ?? Loaded.FirstOrDefault(t => t.Id == "licht") ?? Loaded.First(t => t.IsBuiltIn);

  public static void Select(string? id) => Current = Find(id);

  /// <summary>A theme colour or null when not defined (caller falls back).</summary>
  public static Color? Color(Theme theme, string key) => theme.GetColor(key) is int c ? System.Drawing.Color.FromArgb(c) : null;

  /// <summary>Colour with a literal active-theme fallback.</summary>
  public static Color Color(string key, Color fallback) => Color(Current, key) ?? fallback;

  /// <summary>Icon from the supplied theme (for live preview), silent null if anything's off.</summary>
  public static Bitmap? Icon(Theme theme, string key, int size)
  {
    if (!theme.Icons.TryGetValue(key, out ThemeIcon i))
    {
      return null;
    }

    try
    {
      if (!string.IsNullOrWhiteSpace(i.Image))
      {
        // A null folder (built-in themes) makes the image path relative to the current directory.
        var p = Path.Combine(theme.Folder ?? "", i.Image);
        if (File.Exists(p))
        {
          Bitmap? b = IconFactory.FromPng(File.ReadAllBytes(p), size);
          if (b != null)
          {
            return b;
          }
        }
      }

      // An image that is missing or fails to decode falls through to the glyph, so a theme can
      // give both.
      if (ThemeFile.TryParseGlyph(i.Glyph, out int code))
      {
        // An absent or unreadable icon colour draws in the system control text colour.
        Color c = ThemeFile.TryParseColor(i.Color, out int argb) ? System.Drawing.Color.FromArgb(argb) : SystemColors.ControlText;
        return IconFactory.Glyph(size, code, c);
      }
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    { }
    return null;
  }

  public static Bitmap? Icon(string key, int size) => Icon(Current, key, size);
}
