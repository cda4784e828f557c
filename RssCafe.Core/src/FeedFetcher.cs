using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace RssCafe.Core;

/// <summary>What one fetch of a feed gave.</summary>
public sealed class FetchResult
{
    /// <summary>The parsed feed; null when the server answered "not modified" or on an error.</summary>
    public ParsedFeed? Feed { get; init; }
    public string? ETag { get; init; }
    public string? LastModified { get; init; }

    /// <summary>Why the fetch failed; null on success.</summary>
    public string? Error { get; init; }

    /// <summary>The server asked for a login (401 or 403).</summary>
    public bool AuthRequired { get; init; }
}

/// <summary>Fetches one feed over HTTP, politely: with the validators of the last fetch.</summary>
public static class FeedFetcher
{
    /// <summary>
    /// Asks for the feed's address. A 304 gives no feed and no error, and keeps the stored
    /// validators. Network, HTTP and parse failures come back as <see cref="FetchResult.Error"/>;
    /// only cancellation is thrown.
    /// </summary>
    public static async Task<FetchResult> FetchAsync(HttpClient http, Node feed, CancellationToken ct)
    {
        // HttpClient throws on any scheme but http and https (a "feed://" address, say), so those are refused here.
        if (!UrlTools.IsHttpUrl(feed.XmlUrl))
            return new FetchResult { ETag = feed.ETag, LastModified = feed.LastModified, Error = "Ongeldig adres: " + feed.XmlUrl };
        var uri = new Uri(feed.XmlUrl);

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (!string.IsNullOrEmpty(feed.ETag))
            request.Headers.TryAddWithoutValidation("If-None-Match", feed.ETag);
        if (!string.IsNullOrEmpty(feed.LastModified))
            request.Headers.TryAddWithoutValidation("If-Modified-Since", feed.LastModified);
        if (!string.IsNullOrEmpty(feed.AuthUser))
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(feed.AuthUser + ":" + feed.AuthPassword)));

        try
        {
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotModified)
                return new FetchResult { ETag = feed.ETag, LastModified = feed.LastModified };
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return new FetchResult
                {
                    ETag = feed.ETag, LastModified = feed.LastModified, AuthRequired = true,
                    Error = "Inloggen vereist (HTTP " + (int)response.StatusCode + ").",
                };
            if (!response.IsSuccessStatusCode)
                return new FetchResult
                {
                    ETag = feed.ETag, LastModified = feed.LastModified,
                    Error = "HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase,
                };

            var body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            var parsed = FeedParser.Parse(body, response.RequestMessage?.RequestUri ?? uri);
            return new FetchResult
            {
                Feed = parsed,
                ETag = response.Headers.ETag?.ToString(),
                LastModified = response.Content.Headers.LastModified?.ToString("R"),
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or FeedParseException or OperationCanceledException or IOException)
        {
            // A timeout shows up as a cancellation that nobody asked for.
            return new FetchResult { ETag = feed.ETag, LastModified = feed.LastModified, Error = ex is OperationCanceledException ? "Time-out." : ex.Message };
        }
    }
}
