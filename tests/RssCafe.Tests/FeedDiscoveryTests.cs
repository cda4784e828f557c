/*
 * Checks feed discovery against a local test server. An HTML page yields its alternate feed links,
 * and an address that already answers with a feed yields itself with the feed's own title. A page
 * without feed links yields an empty list, and an address with no host throws. Each test builds a
 * TestServer from a route table, passes its address to DiscoverAsync with the shared HttpClient,
 * and compares the returned URLs and titles.
 */
using RssCafe.Core;
using Xunit;

namespace RssCafe.Tests;

public class FeedDiscoveryTests
{
    /// <summary>
    /// Shared by all tests in the class; each test passes in the address of its own server.
    /// </summary>
    static readonly HttpClient Http = new();

    [Fact]
    public async Task PageGivesItsAlternateLinksOnce()
    {
        // Five link tags, of which only two should count. The third repeats the first address with
        // a trailing slash, and the stylesheet and the text/html alternate are not feed types. The
        // relative href atom.xml is expected to be resolved against the page address.
        using var server = new TestServer(new()
        {
            ["/"] = TestReply.Text("text/html", """
                <html><head>
                <link rel="alternate" type="application/rss+xml" title="Berichten &amp; meer" href="/feed.xml">
                <link rel="alternate" type="application/atom+xml" href="atom.xml">
                <link rel="alternate" type="application/rss+xml" href="/feed.xml/">
                <link rel="stylesheet" type="text/css" href="/site.css">
                <link rel="alternate" type="text/html" hreflang="en" href="/en/">
                </head><body>Hallo</body></html>
                """),
        });
        var found = await FeedDiscovery.DiscoverAsync(Http, server.BaseUrl, CancellationToken.None);
        // The order follows the page, and the duplicate with the trailing slash is not listed a
        // second time.
        Assert.Equal(new[] { server.Url("feed.xml"), server.Url("atom.xml") }, found.Select(f => f.Url));
        // The title attribute comes back with its HTML entity decoded.
        Assert.Equal("Berichten & meer", found[0].Title);
    }

    [Fact]
    public async Task FeedAddressGivesItself()
    {
        using var server = new TestServer(new()
        {
            ["/rss"] = TestReply.Text("application/xml", "<rss version=\"2.0\"><channel><title>Eigen feed</title></channel></rss>"),
        });
        // When the address itself answers with a feed, the result is that address with the channel
        // title read from the XML.
        var found = Assert.Single(await FeedDiscovery.DiscoverAsync(Http, server.Url("rss"), CancellationToken.None));
        Assert.Equal(server.Url("rss"), found.Url);
        Assert.Equal("Eigen feed", found.Title);
    }

    [Fact]
    public async Task PageWithoutFeedsGivesNothing()
    {
        using var server = new TestServer(new() { ["/"] = TestReply.Text("text/html", "<html><body>Geen feeds</body></html>") });
        Assert.Empty(await FeedDiscovery.DiscoverAsync(Http, server.BaseUrl, CancellationToken.None));
    }

    [Fact]
    public async Task MalformedAddressThrows()
    {
        await Assert.ThrowsAsync<UriFormatException>(() => FeedDiscovery.DiscoverAsync(Http, "http://", CancellationToken.None));
    }
}
