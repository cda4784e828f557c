using RssCafe.Core;
using Xunit;

namespace RssCafe.Tests;

public class FaviconFetcherTests
{
    static readonly HttpClient Http = new();
    static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
    static readonly byte[] Ico = [0, 0, 1, 0, 1, 0, 16, 16];

    [Fact]
    public async Task IconLinkOfThePageWins()
    {
        using var server = new TestServer(new()
        {
            ["/"] = TestReply.Text("text/html", """
                <html><head><link rel="stylesheet" href="/s.css">
                <link rel="shortcut icon" href="/missing.png"><link rel="icon" href="img/logo.png"></head></html>
                """),
            ["/img/logo.png"] = new TestReply(200, "image/png", Png),
            ["/favicon.ico"] = new TestReply(200, "image/x-icon", Ico),
        });
        Assert.Equal(Png, await FaviconFetcher.FetchAsync(Http, server.BaseUrl, CancellationToken.None));
        Assert.Contains("/missing.png", server.Requests);
    }

    [Fact]
    public async Task WithoutIconLinkFaviconIcoIsUsed()
    {
        using var server = new TestServer(new()
        {
            ["/"] = TestReply.Text("text/html", "<html><head><title>x</title></head></html>"),
            ["/favicon.ico"] = new TestReply(200, "image/x-icon", Ico),
        });
        Assert.Equal(Ico, await FaviconFetcher.FetchAsync(Http, server.BaseUrl, CancellationToken.None));
    }

    [Fact]
    public async Task MissingOrHtmlOrOversizedIconGivesNull()
    {
        using var server = new TestServer(new() { ["/"] = TestReply.Text("text/html", "<html></html>") });
        Assert.Null(await FaviconFetcher.FetchAsync(Http, server.BaseUrl, CancellationToken.None));
        server.Replies["/favicon.ico"] = TestReply.Text("application/octet-stream", "<!DOCTYPE html><html>Niet gevonden</html>");
        Assert.Null(await FaviconFetcher.FetchAsync(Http, server.BaseUrl, CancellationToken.None));
        server.Replies["/favicon.ico"] = new TestReply(200, "image/x-icon", new byte[300 * 1024]);
        Assert.Null(await FaviconFetcher.FetchAsync(Http, server.BaseUrl, CancellationToken.None));
    }
}
