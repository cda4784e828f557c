/*
 * Tests UrlTools: resolving possibly relative links against a feed's address, normalising feed
 * URLs so that equivalent spellings compare equal, and recognising http and https.
 */
using RssCafe.Core;
using Xunit;

namespace RssCafe.Tests;

public class UrlToolsTests
{
    static readonly Uri Base = new("https://site.example/blog/feed.xml");

    [Fact]
    public void ResolveMakesRelativeAbsolute()
    {
        // Input is trimmed first. A relative path resolves against the base's folder, a leading
        // slash against its host, and a leading // keeps only the base's scheme.
        Assert.Equal("https://site.example/blog/post/1", UrlTools.Resolve("post/1", Base));
        Assert.Equal("https://site.example/img/a.png", UrlTools.Resolve(" /img/a.png ", Base));
        Assert.Equal("https://cdn.example/x.png", UrlTools.Resolve("//cdn.example/x.png", Base));
    }

    [Fact]
    public void ResolveKeepsAbsoluteAndGivesNullForBlank()
    {
        Assert.Equal("http://other.example/a", UrlTools.Resolve("http://other.example/a", Base));
        Assert.Null(UrlTools.Resolve(null, Base));
        Assert.Null(UrlTools.Resolve("  ", Base));
        // Without a base, a relative link comes back unchanged.
        Assert.Equal("post/1", UrlTools.Resolve("post/1", null));
    }

    [Fact]
    public void NormalizeFeedUrlMakesEqualFormsEqual()
    {
        var expected = UrlTools.NormalizeFeedUrl("http://site.example/feed");
        // Normalising lowercases the scheme and host, trims spaces, and drops a trailing slash,
        // the default port and the fragment. It adds http when no scheme is given but keeps path
        // case and the difference between http and https.
        Assert.Equal(expected, UrlTools.NormalizeFeedUrl(" HTTP://Site.Example/feed/ "));
        Assert.Equal(expected, UrlTools.NormalizeFeedUrl("site.example/feed"));
        Assert.Equal(expected, UrlTools.NormalizeFeedUrl("http://site.example:80/feed#top"));
        Assert.NotEqual(expected, UrlTools.NormalizeFeedUrl("http://site.example/Feed"));
        Assert.NotEqual(expected, UrlTools.NormalizeFeedUrl("https://site.example/feed"));
    }

    [Fact]
    public void IsHttpUrlOnlyForHttpAndHttps()
    {
        Assert.True(UrlTools.IsHttpUrl("https://a.example/x"));
        Assert.False(UrlTools.IsHttpUrl("ftp://a.example/"));
    }
}
