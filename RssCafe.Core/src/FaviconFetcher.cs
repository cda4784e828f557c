using System.Net;
using System.Text;
using HtmlAgilityPack;

namespace RssCafe.Core;

/// <summary>
/// Fetches a site's icon: the first icon its home page names (rel "icon", "shortcut icon" or
/// "apple-touch-icon") that downloads, else /favicon.ico of the host.
/// </summary>
public static class FaviconFetcher
{
    private const int MaxIconBytes = 256 * 1024;
    // Only the page's head is needed, so a long page is read no further than this.
    private const int MaxPageBytes = 1024 * 1024;

    private sealed record Reply(byte[] Body, string? MediaType, string? CharSet, Uri At);

    /// <summary>The icon's bytes as served (ICO, PNG, …), or null when the site has none that downloads.
    /// Only cancellation throws.</summary>
    public static async Task<byte[]?> FetchAsync(HttpClient http, string siteUrl, CancellationToken ct)
    {
        if (!UrlTools.IsHttpUrl(siteUrl)) return null;
        var site = new Uri(siteUrl);
        var candidates = new List<string>();
        if (await GetAsync(http, site, MaxPageBytes, ct).ConfigureAwait(false) is { } page)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(FeedDiscovery.Decode(page.Body, page.CharSet));
            foreach (var link in doc.DocumentNode.Descendants("link"))
            {
                var rel = FeedDiscovery.RelTokens(link);
                if (!rel.Contains("icon") && !rel.Contains("apple-touch-icon")) continue;
                var href = UrlTools.Resolve(HtmlEntity.DeEntitize(link.GetAttributeValue("href", "")), page.At);
                if (UrlTools.IsHttpUrl(href)) candidates.Add(href);
            }
        }
        candidates.Add(site.GetLeftPart(UriPartial.Authority) + "/favicon.ico");

        foreach (var url in candidates.Distinct())
        {
            var icon = await GetAsync(http, new Uri(url), MaxIconBytes, ct).ConfigureAwait(false);
            if (icon != null && icon.Body.Length is > 0 and <= MaxIconBytes && !IsHtml(icon)) return icon.Body;
        }
        return null;
    }

    /// <summary>A successful reply, read up to just past <paramref name="limit"/> bytes; null on any failure but cancellation.</summary>
    private static async Task<Reply?> GetAsync(HttpClient http, Uri uri, int limit, CancellationToken ct)
    {
        try
        {
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[16384];
            int n;
            while (buffer.Length <= limit && (n = await stream.ReadAsync(chunk, 0, chunk.Length, ct).ConfigureAwait(false)) > 0)
                buffer.Write(chunk, 0, n);
            var type = response.Content.Headers.ContentType;
            return new Reply(buffer.ToArray(), type?.MediaType, type?.CharSet, response.RequestMessage?.RequestUri ?? uri);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or WebException or OperationCanceledException)
        {
            // A timeout shows up as a cancellation nobody asked for.
            return null;
        }
    }

    /// <summary>True for an error or home page served in place of an icon.</summary>
    private static bool IsHtml(Reply reply)
    {
        if (reply.MediaType?.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        var head = Encoding.ASCII.GetString(reply.Body, 0, Math.Min(64, reply.Body.Length)).TrimStart();
        return head.StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase)
               || head.StartsWith("<html", StringComparison.OrdinalIgnoreCase);
    }
}
