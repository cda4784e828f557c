using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Threading;
using RssCafe.Core;

namespace RssCafe;

/// <summary>
/// De vertaler en de brug naar .resx-lokalisatie. De ingebouwde stringtabellen zitten in
/// Resources\Strings (Engels en Nederlands). T(key) gebruikt de actieve taal.
/// </summary>
internal static class Loc
{
    private static readonly ResourceManager Manager = new("RssCafe.Resources.Strings", typeof(Loc).Assembly);
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en");
    private static readonly CultureInfo Dutch = CultureInfo.GetCultureInfo("nl");
    /// <summary>Actieve cultuur voor opmaak en de UI.</summary>
    public static CultureInfo Culture { get; private set; } = Dutch;
    private static LanguagePack? _active;
    private static List<LanguagePack> _packs = new();

    /// <summary>Waarschuwingen van de taalpakket-lader.</summary>
    public static List<string> Problems { get; } = new();

    /// <summary>Geladen externe taalpakketten. nl + en zitten embedded – niet hierin.</summary>
    public static IReadOnlyList<LanguagePack> External => _packs;

    /// <summary>Scant de gegeven mappen op taalbestanden.</summary>
    public static void LoadLanguageFiles(IEnumerable<string> folders)
    {
        Problems.Clear();
        // Packs coded "nl" or "en" are dropped so they can't shadow the embedded tables; Problems
        // is cleared first so warnings cover only this load.
        _packs = LanguagePack.LoadFolders(folders, Problems).Where(p => p.Code is not ("nl" or "en")).ToList();
    }

    /// <summary>Controleert of er een geladen pakket is voor een code.</summary>
    public static bool HasLanguage(string code) => _packs.Any(p => p.Code == code);

    /// <summary>Talen om te kiezen: embedded nl/en plus geladen pakketten.</summary>
    public static List<(string Code, string Name)> AvailableLanguages()
    {
        var list = new List<(string, string)> { ("nl", "Nederlands"), ("en", "English") };
        list.AddRange(_packs.Select(p => (p.Code, p.Name)));
        return list;
    }

    /// <summary>Past een taal toe; een onbekende code zonder pakket valt terug op Nederlands.</summary>
    public static void Apply(string languageCode)
    {
        _active = _packs.FirstOrDefault(p => p.Code == languageCode);
        // A code with neither a pack nor "en" becomes "nl", so Culture and lookups stay on an
        // embedded table.
        var code = _active is not null ? languageCode : (languageCode is "en" ? "en" : "nl");
        try { Culture = CultureInfo.GetCultureInfo(code); }
        catch (CultureNotFoundException) { Culture = _active is not null ? English : Dutch; }
        // Sets the default for threads created later as well as the current one.
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
        Thread.CurrentThread.CurrentUICulture = Culture;
    }

    /// <summary>Resolve: actief pakket eerst, bij ontbreken terug op Engels, dan Nederlands.</summary>
    public static string T(string key) => Raw(key).Replace("{app}", AppInfo.Name);

    private static string Raw(string key)
    {
        if (_active is not null)
        {
            if (_active.Strings.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v)) return v;
            // Key present in the pack but empty counts as missing, so the embedded English and
            // then Dutch tables fill in; an unknown key returns the key itself.
            return Manager.GetString(key, English) ?? Manager.GetString(key, Dutch) ?? key;
        }
        // Without a pack, Culture is only "nl" or "en", so the ResourceManager's own culture
        // fallback applies.
        return Manager.GetString(key, Culture) ?? key;
    }

    private static string Fallback(string key) => (Manager.GetString(key, English) ?? Manager.GetString(key, Dutch) ?? key).Replace("{app}", AppInfo.Name);

    /// <summary>Vult de tekst in de actieve taal met {0}, {1}, ... – met terugval op Engels bij een placeholder-mismatch.</summary>
    public static string T(string key, params object[] args)
    {
        // If the active text's placeholders don't match args, the English (then Dutch) text is
        // formatted with the English culture; a FormatException there is not caught.
        try { return string.Format(Culture, T(key), args); }
        catch (FormatException) { return string.Format(English, Fallback(key), args); }
    }

    /// <summary>Meervoud: "{key}.One" bij count 1, anders "{key}.Many".
    /// De tekst krijgt count als eerste format-arg ({0}); extra args verschuiven met 1.</summary>
    public static string N(string key, int count, params object[] extra)
    {
        // Count goes first as {0}; e.g. N("x", 3, "a") formats "x.Many" with args 3, "a".
        var args = new object[extra.Length + 1];
        args[0] = count;
        System.Array.Copy(extra, 0, args, 1, extra.Length);
        // Zero and negative counts take the ".Many" form.
        return T(count == 1 ? key + ".One" : key + ".Many", args);
    }
}
