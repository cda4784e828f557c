using System.Text;
using HtmlAgilityPack;

namespace RssCafe.Core;

/// <summary>A feed found behind an address.</summary>
public sealed class DiscoveredFeed
{
    public string Url { get; init; } = "";

    /// <summary>The name the page or the feed gives; the address when neither gives one.</summary>
    public string Title { get; init; } = "";
}

/// <summary>
/// Finds the feeds behind an address the user typed: the address itself when it is a feed, else
/// the feeds a web page announces with <c>&lt;link rel="alternate" type="application/rss+xml"&gt;</c>.
/// </summary>
public static class FeedDiscovery
{
    private static readonly string[] FeedTypes = { "application/rss+xml", "application/atom+xml", "application/rdf+xml" };

    /// <summary>
    /// The feeds at <paramref name="url"/>; empty when there are none. An address without a scheme
    /// is tried with https, then with http when https can't be reached. Network failures throw
    /// <see cref="HttpRequestException"/>, a malformed address <see cref="UriFormatException"/>.
    /// </summary>
    public static async Task<List<DiscoveredFeed>> DiscoverAsync(HttpClient http, string url, CancellationToken ct)
    {
        var text = url.Trim();
        if (text.Contains("://")) return await DiscoverAtAsync(http, HttpUri(text), ct).ConfigureAwait(false);
        try { return await DiscoverAtAsync(http, HttpUri("https://" + text), ct).ConfigureAwait(false); }
        catch (HttpRequestException) { return await DiscoverAtAsync(http, HttpUri("http://" + text), ct).ConfigureAwait(false); }
    }

    private static Uri HttpUri(string text) =>
        UrlTools.IsHttpUrl(text) ? new Uri(text, UriKind.Absolute) : throw new UriFormatException("Geen http- of https-adres: " + text);

    private static async Task<List<DiscoveredFeed>> DiscoverAtAsync(HttpClient http, Uri uri, CancellationToken ct)
    {
        using var response = await http.GetAsync(uri, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return [];
        var body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        var at = response.RequestMessage?.RequestUri ?? uri;
        try
        {
            var feed = FeedParser.Parse(body, at);
            return [new DiscoveredFeed { Url = at.ToString(), Title = feed.Title ?? at.ToString() }];
        }
        catch (FeedParseException) { }

        var doc = new HtmlDocument();
        doc.LoadHtml(Decode(body, response.Content.Headers.ContentType?.CharSet));
        var found = new List<DiscoveredFeed>();
        var seen = new HashSet<string>();
        foreach (var link in doc.DocumentNode.Descendants("link"))
        {
            var type = link.GetAttributeValue("type", "").Split(';')[0].Trim();
            if (!RelTokens(link).Contains("alternate") || !FeedTypes.Contains(type, StringComparer.OrdinalIgnoreCase)) continue;
            var href = UrlTools.Resolve(HtmlEntity.DeEntitize(link.GetAttributeValue("href", "")), at);
            if (!UrlTools.IsHttpUrl(href) || !seen.Add(UrlTools.NormalizeFeedUrl(href))) continue;
            var title = HtmlEntity.DeEntitize(link.GetAttributeValue("title", "")).Trim();
            found.Add(new DiscoveredFeed { Url = href, Title = title.Length > 0 ? title : href });
        }
        return found;
    }

    /// <summary>The words of a link's rel attribute, in lower case.</summary>
    internal static string[] RelTokens(HtmlNode link) =>
        link.GetAttributeValue("rel", "").ToLowerInvariant().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>A page's text in the charset the server named, else UTF-8.</summary>
    internal static string Decode(byte[] body, string? charset)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(charset)) return Encoding.GetEncoding(charset!.Trim('"', ' ')).GetString(body);
        }
        catch (ArgumentException) { }
        return Encoding.UTF8.GetString(body);
    }
}
