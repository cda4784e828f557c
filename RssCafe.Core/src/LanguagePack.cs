using System.Text;

namespace RssCafe.Core;

/// <summary>
/// An extra language from a plain UTF-8 text file <c>*.lang</c>:
/// <code>
/// # Deutsch für RSS Café
/// code = de
/// name = Deutsch
/// Menu.File = &amp;Datei
/// Update.PopupDefault = Eine neue Version ist da.\nJetzt herunterladen?
/// </code>
/// The file begins with <c>code = xx</c> (the language code) and <c>name = …</c> (the language's own name), then one
/// <c>Key = text</c> line per string table key. Lines starting with <c>#</c> and blank lines are skipped; in a text,
/// <c>\n</c> is a line break and <c>\\</c> a backslash. A key left out keeps the built-in English text.
/// </summary>
public sealed class LanguagePack
{
    public string Code { get; }
    public string Name { get; }
    public IReadOnlyDictionary<string, string> Strings { get; }

    private LanguagePack(string code, string name, IReadOnlyDictionary<string, string> strings) => (Code, Name, Strings) = (code, name, strings);

    /// <summary>Every readable pack in the folders (missing folders are passed over), in file name order; a file without
    /// code or name, with a bad line, or with a code already loaded is skipped and named in <paramref name="problems"/>.</summary>
    public static IEnumerable<LanguagePack> LoadFolders(IEnumerable<string> folders, List<string> problems)
    {
        var packs = new List<LanguagePack>();
        foreach (var folder in folders.Where(Directory.Exists))
        {
            foreach (var file in Directory.GetFiles(folder, "*.lang").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var pack = Read(File.ReadAllLines(file, Encoding.UTF8));
                    if (packs.Any(p => p.Code == pack.Code))
                        throw new InvalidDataException("de taalcode " + pack.Code + " is al geladen");
                    packs.Add(pack);
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
                {
                    problems.Add(Path.GetFileName(file) + ": " + ex.Message);
                }
            }
        }
        return packs;
    }

    private static LanguagePack Read(string[] lines)
    {
        string? code = null, name = null;
        var strings = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            var eq = line.IndexOf('=');
            if (eq <= 0) throw new InvalidDataException($"regel {i + 1} is geen 'Sleutel = tekst'");
            var key = line.Substring(0, eq).Trim();
            var text = Unescape(line.Substring(eq + 1).Trim());
            if (key == "code") code = text;
            else if (key == "name") name = text;
            else strings[key] = text;
        }
        if (string.IsNullOrEmpty(code) || !code!.All(c => char.IsLetterOrDigit(c) || c == '-'))
            throw new InvalidDataException("de regel 'code = …' ontbreekt of is ongeldig");
        if (string.IsNullOrEmpty(name)) throw new InvalidDataException("de regel 'name = …' ontbreekt");
        return new LanguagePack(code!, name!, strings);
    }

    private static string Unescape(string text)
    {
        if (text.IndexOf('\\') < 0) return text;
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\\' && i + 1 < text.Length && text[i + 1] is 'n' or '\\')
                sb.Append(text[++i] == 'n' ? '\n' : '\\');
            else sb.Append(text[i]);
        }
        return sb.ToString();
    }
}
