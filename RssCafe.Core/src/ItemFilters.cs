namespace RssCafe.Core;

/// <summary>
/// A feed's ignore and star words. A word list is one text with the words separated by commas,
/// semicolons or line breaks ("sport, weer; beurs"); blanks around a word don't count and a word
/// may hold spaces ("formule 1"). A word matches anywhere in an item's title or content,
/// whatever its case.
/// </summary>
public static class ItemFilters
{
    private static readonly char[] Separators = { ',', ';', '\r', '\n' };

    /// <summary>The words of a word list, trimmed, blanks left out.</summary>
    public static List<string> Words(string? list) =>
        (list ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim()).Where(w => w.Length > 0).ToList();

    /// <summary>Leaves out the items holding an ignore word and stars the ones holding a star word.</summary>
    public static List<FeedItem> Apply(List<FeedItem> items, string? ignoreWords, string? starWords)
    {
        var ignore = Words(ignoreWords);
        var star = Words(starWords);
        if (ignore.Count == 0 && star.Count == 0) return items;

        var kept = new List<FeedItem>(items.Count);
        foreach (var item in items)
        {
            var text = item.Title + "\n" + item.ContentHtml;
            if (ignore.Any(w => text.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
            if (star.Any(w => text.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) item.IsStarred = true;
            kept.Add(item);
        }
        return kept;
    }
}
