/*
 * Checks how FeedFetcher turns one HTTP exchange into a result. A 200 gives the parsed feed plus
 * the ETag and Last-Modified validators. A 304 sends the node's stored validators as conditional
 * headers and hands them back with no feed. A 401 sends Basic credentials and flags that a login
 * is needed, while a 500 or a non-HTTP scheme gives an error text instead of an exception. The
 * test server records the last request's headers so the tests can see what was sent.
 */
using System.Text;
using RssCafe.Core;
using Xunit;

namespace RssCafe.Tests;

public class FeedFetcherTests
{
    /// <summary>
    /// One item with a guid, enough for the parser to return exactly one item.
    /// </summary>
    const string Rss = "<rss version=\"2.0\"><channel><title>Test</title><item><title>Een</title><guid>1</guid></item></channel></rss>";
    const string LastModified = "Wed, 01 Jan 2025 10:00:00 GMT";
    static readonly HttpClient Http = new();

    [Fact]
    public async Task OkGivesFeedAndValidators()
    {
        using var server = new TestServer(new()
        {
            ["/feed"] = TestReply.Text("application/rss+xml", Rss, headers: new() { ["ETag"] = "\"v1\"", ["Last-Modified"] = LastModified }),
        });
        var result = await FeedFetcher.FetchAsync(Http, new Node { Kind = NodeKind.Feed, XmlUrl = server.Url("feed") }, CancellationToken.None);
        Assert.Null(result.Error);
        Assert.Equal("Een", Assert.Single(result.Feed!.Items).Title);
        Assert.Equal("\"v1\"", result.ETag);
        Assert.Equal(LastModified, result.LastModified);
    }

    [Fact]
    public async Task NotModifiedKeepsValidators()
    {
        // An empty 304 reply without headers, so any validators in the result can only come from
        // the node.
        using var server = new TestServer(new() { ["/feed"] = new TestReply(304, "", []) });
        var node = new Node { Kind = NodeKind.Feed, XmlUrl = server.Url("feed"), ETag = "\"v1\"", LastModified = LastModified };
        var result = await FeedFetcher.FetchAsync(Http, node, CancellationToken.None);
        // The stored ETag and date go out as If-None-Match and If-Modified-Since.
        Assert.Equal("\"v1\"", server.LastHeaders!["If-None-Match"]);
        Assert.Equal(LastModified, server.LastHeaders["If-Modified-Since"]);
        Assert.Null(result.Feed);
        Assert.Null(result.Error);
        Assert.Equal("\"v1\"", result.ETag);
        Assert.Equal(LastModified, result.LastModified);
    }

    [Fact]
    public async Task UnauthorizedAsksForLoginAndBasicAuthIsSent()
    {
        using var server = new TestServer(new() { ["/feed"] = TestReply.Text("text/plain", "nee", 401) });
        var node = new Node { Kind = NodeKind.Feed, XmlUrl = server.Url("feed"), AuthUser = "anna", AuthPassword = "geheim" };
        var result = await FeedFetcher.FetchAsync(Http, node, CancellationToken.None);
        // The expected header follows the Basic scheme: user and password joined by a colon,
        // encoded as UTF-8, then Base64.
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("anna:geheim")), server.LastHeaders!["Authorization"]);
        Assert.True(result.AuthRequired);
        Assert.NotNull(result.Error);
    }

    [Fact]
    public async Task ServerErrorGivesError()
    {
        using var server = new TestServer(new() { ["/feed"] = TestReply.Text("text/plain", "stuk", 500) });
        var result = await FeedFetcher.FetchAsync(Http, new Node { Kind = NodeKind.Feed, XmlUrl = server.Url("feed") }, CancellationToken.None);
        Assert.Null(result.Feed);
        Assert.False(result.AuthRequired);
        // The status code has to appear in the error text.
        Assert.Contains("500", result.Error);
    }

    [Fact]
    public async Task AddressThatIsNotHttpGivesErrorInsteadOfThrowing()
    {
        // A feed: address is not HTTP, so no request can be made; the problem must come back in
        // the result instead of escaping as an exception.
        var result = await FeedFetcher.FetchAsync(Http, new Node { Kind = NodeKind.Feed, XmlUrl = "feed://127.0.0.1/feed" }, CancellationToken.None);
        Assert.Null(result.Feed);
        Assert.StartsWith("Ongeldig adres", result.Error);
    }
}
