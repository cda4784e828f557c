using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RssCafe.Core;

/// <summary>
/// Reads and writes theme files. A theme file is UTF-8 JSON:
/// <code>
/// { "name": "Licht", "dark": false, "created": "2026-12-14 13:05",
///   "colors": { "Window.Back": "#FFFFFF", "Popup.Back": "#E62B1B12" },
///   "fonts":  { "List.Item": { "family": "Segoe UI", "size": 9, "bold": false, "italic": false } },
///   "icons":  { "Tool.Refresh": { "glyph": "E72C", "color": "#202020" }, "Tree.Folder": { "image": "folder.png" } } }
/// </code>
/// "name" is required; everything else is optional, and a key left out falls back to the program's default.
/// Colours are "#RRGGBB" (opaque) or "#AARRGGBB". A font's size is in points; an empty family keeps the base font.
/// An icon is an image file (PNG, relative to the theme file's folder) or a glyph: a hexadecimal Segoe MDL2 Assets
/// code point ("E72C", also "U+E72C" or "0xE72C") drawn in its colour; with both, the image wins when it can be read.
/// "created" is informational ("yyyy-MM-dd HH:mm"). Comments and trailing commas are tolerated when reading.
/// </summary>
public static class ThemeFile
{
    private static readonly JsonDocumentOptions ReadOptions = new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

    /// <summary>The theme in the text, or null with a readable <paramref name="error"/> for bad JSON, a missing name,
    /// or a value of the wrong kind (such as colour text that is not a colour).</summary>
    public static Theme? Parse(string json, out string error)
    {
        error = "";
        try
        {
            using var doc = JsonDocument.Parse(json, ReadOptions);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw Bad("het bestand is geen JSON-object { … }");
            var name = Text(root, "name", "name");
            if (string.IsNullOrWhiteSpace(name)) throw Bad("de naam (\"name\") ontbreekt");
            var theme = new Theme { Name = name!.Trim(), IsDark = Flag(root, "dark", "dark"), Created = Text(root, "created", "created") };

            foreach (var p in Members(root, "colors"))
            {
                var text = Text(p.Value, null, "colors." + p.Name);
                if (!TryParseColor(text, out var argb))
                    throw Bad($"kleur \"{p.Name}\": \"{text}\" is geen #RRGGBB of #AARRGGBB");
                theme.Colors[p.Name] = argb;
            }
            foreach (var p in Members(root, "fonts"))
            {
                var where = "fonts." + p.Name;
                if (p.Value.ValueKind != JsonValueKind.Object) throw Bad($"\"{where}\" moet een object {{ … }} zijn");
                theme.Fonts[p.Name] = new ThemeFont
                {
                    Family = Text(p.Value, "family", where + ".family"),
                    Size = Number(p.Value, "size", where + ".size"),
                    Bold = Flag(p.Value, "bold", where + ".bold"),
                    Italic = Flag(p.Value, "italic", where + ".italic"),
                };
            }
            foreach (var p in Members(root, "icons"))
            {
                var where = "icons." + p.Name;
                if (p.Value.ValueKind != JsonValueKind.Object) throw Bad($"\"{where}\" moet een object {{ … }} zijn");
                var icon = new ThemeIcon
                {
                    Image = Text(p.Value, "image", where + ".image"),
                    Glyph = Text(p.Value, "glyph", where + ".glyph"),
                    Color = Text(p.Value, "color", where + ".color"),
                };
                if (icon.Glyph != null && !TryParseGlyph(icon.Glyph, out _))
                    throw Bad($"pictogram \"{p.Name}\": \"{icon.Glyph}\" is geen hexadecimale tekencode (zoals E72C)");
                if (icon.Color != null && !TryParseColor(icon.Color, out _))
                    throw Bad($"pictogram \"{p.Name}\": kleur \"{icon.Color}\" is geen #RRGGBB of #AARRGGBB");
                theme.Icons[p.Name] = icon;
            }
            return theme;
        }
        catch (JsonException ex)
        {
            error = "Ongeldige JSON: " + ex.Message;
        }
        catch (InvalidDataException ex)
        {
            error = ex.Message;
        }
        return null;
    }

    private static InvalidDataException Bad(string message) => new("Ongeldig thema: " + message + ".");

    private static IEnumerable<JsonProperty> Members(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind == JsonValueKind.Null) return [];
        if (el.ValueKind != JsonValueKind.Object) throw Bad($"\"{name}\" moet een object {{ … }} zijn");
        return el.EnumerateObject();
    }

    /// <summary>The string at <paramref name="name"/> (or the element itself when null); null when absent.</summary>
    private static string? Text(JsonElement el, string? name, string where)
    {
        if (name != null && !el.TryGetProperty(name, out el)) return null;
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.Null => null,
            _ => throw Bad($"\"{where}\" moet tekst tussen aanhalingstekens zijn"),
        };
    }

    private static bool Flag(JsonElement el, string name, string where) =>
        el.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False or JsonValueKind.Null => false,
            _ => throw Bad($"\"{where}\" moet true of false zijn"),
        } : false;

    private static double Number(JsonElement el, string name, string where) =>
        el.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.Number => v.GetDouble(),
            JsonValueKind.Null => 0,
            _ => throw Bad($"\"{where}\" moet een getal zijn"),
        } : 0;

    /// <summary>The theme as theme-file JSON (indented, keys in ordinal order).</summary>
    public static string ToJson(Theme theme)
    {
        using var buffer = new MemoryStream();
        using (var w = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject();
            w.WriteString("name", theme.Name);
            w.WriteBoolean("dark", theme.IsDark);
            if (theme.Created != null) w.WriteString("created", theme.Created);
            w.WriteStartObject("colors");
            foreach (var c in theme.Colors.OrderBy(c => c.Key, StringComparer.Ordinal)) w.WriteString(c.Key, FormatColor(c.Value));
            w.WriteEndObject();
            w.WriteStartObject("fonts");
            foreach (var f in theme.Fonts.OrderBy(f => f.Key, StringComparer.Ordinal))
            {
                w.WriteStartObject(f.Key);
                if (f.Value.Family != null) w.WriteString("family", f.Value.Family);
                w.WriteNumber("size", f.Value.Size);
                w.WriteBoolean("bold", f.Value.Bold);
                w.WriteBoolean("italic", f.Value.Italic);
                w.WriteEndObject();
            }
            w.WriteEndObject();
            w.WriteStartObject("icons");
            foreach (var i in theme.Icons.OrderBy(i => i.Key, StringComparer.Ordinal))
            {
                w.WriteStartObject(i.Key);
                if (i.Value.Image != null) w.WriteString("image", i.Value.Image);
                if (i.Value.Glyph != null) w.WriteString("glyph", i.Value.Glyph);
                if (i.Value.Color != null) w.WriteString("color", i.Value.Color);
                w.WriteEndObject();
            }
            w.WriteEndObject();
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>The "created" form of a local time: "yyyy-MM-dd HH:mm".</summary>
    public static string FormatTime(DateTime localTime) => localTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Reads a hexadecimal code point such as "E8A5", "U+E8A5" or "0xE8A5".</summary>
    public static bool TryParseGlyph(string? text, out int codePoint)
    {
        codePoint = 0;
        var t = (text ?? "").Trim();
        if (t.StartsWith("U+", StringComparison.OrdinalIgnoreCase) || t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) t = t.Substring(2);
        return t.Length is > 0 and <= 6 && t.All(Uri.IsHexDigit)
            && int.TryParse(t, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out codePoint)
            && codePoint is > 0 and <= 0x10FFFF and not (>= 0xD800 and <= 0xDFFF);
    }

    /// <summary>Reads "#RRGGBB" (alpha FF) or "#AARRGGBB" into an ARGB value.</summary>
    public static bool TryParseColor(string? text, out int argb)
    {
        argb = 0;
        var t = (text ?? "").Trim();
        if (!t.StartsWith("#", StringComparison.Ordinal) || t.Length is not (7 or 9) || !t.Skip(1).All(Uri.IsHexDigit)) return false;
        var value = uint.Parse(t.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        argb = unchecked((int)(t.Length == 7 ? 0xFF000000u | value : value));
        return true;
    }

    /// <summary>"#RRGGBB" for an opaque colour, else "#AARRGGBB".</summary>
    public static string FormatColor(int argb) =>
        (uint)argb >> 24 == 0xFF ? "#" + (argb & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture) : "#" + argb.ToString("X8", CultureInfo.InvariantCulture);
}
