namespace RssCafe.Core;

/// <summary>A colour theme: colours (ARGB) per key, fonts and icons, all optional per key. Read and written by <see cref="ThemeFile"/>.</summary>
public sealed class Theme
{
    public string Name { get; set; } = "";

    /// <summary>The id settings point at: a built-in's lower-cased name, or "file:" plus the file name.</summary>
    public string Id { get; set; } = "";
    public bool IsBuiltIn { get; set; }
    public bool IsDark { get; set; }

    /// <summary>The file's "created" text, as written there (see <see cref="ThemeFile.FormatTime"/>).</summary>
    public string? Created { get; set; }

    /// <summary>The folder icon images are relative to; null for built-ins.</summary>
    public string? Folder { get; set; }
    public string? FilePath { get; set; }
    public Dictionary<string, int> Colors { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, ThemeFont> Fonts { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, ThemeIcon> Icons { get; } = new(StringComparer.Ordinal);

    /// <summary>The theme's ARGB colour for the key, or null when the theme leaves it to the default.</summary>
    public int? GetColor(string key) => Colors.TryGetValue(key, out var c) ? c : null;
}

/// <summary>A font a theme sets for one key; an empty family keeps the base font's family.</summary>
public sealed class ThemeFont
{
    public string? Family { get; set; }

    /// <summary>Size in points.</summary>
    public double Size { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
}

/// <summary>An icon a theme sets for one key: an image file (relative to the theme's folder), or a glyph drawn in a colour.</summary>
public sealed class ThemeIcon
{
    public string? Image { get; set; }

    /// <summary>Hex code point in Segoe MDL2 Assets, e.g. "E72C".</summary>
    public string? Glyph { get; set; }

    /// <summary>"#RRGGBB" or "#AARRGGBB".</summary>
    public string? Color { get; set; }
}
