/*
 * Parses sample feeds from the Data folder next to the test binaries and checks the fields the
 * parser fills. The samples are RSS 2.0 in Latin-1 with zone-name dates, RSS 1.0 RDF, and Atom
 * with relative links. Dates must come out as UTC DateTime values, and an item without a guid
 * takes its link as its guid. Input that is not a feed throws FeedParseException.
 */
using System.Text;
using RssCafe.Core;
using Xunit;

namespace RssCafe.Tests;

public class FeedParserTests
{
    /// <summary>
    /// Reads raw bytes, so the parser itself has to honour the encoding named in the XML
    /// declaration.
    /// </summary>
    static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", name));

    [Fact]
    public void Rss2InLatin1WithZoneNameDates()
    {
        // The feed address passed here is the base on which the expected absolute links are built.
        var feed = FeedParser.Parse(Data("rss2-latin1.xml"), new Uri("http://cafe.example/feed.xml"));
        Assert.Equal("Café Nieuws", feed.Title);
        Assert.Equal("http://cafe.example/", feed.Link);
        Assert.Equal(2, feed.Items.Count);
        var first = feed.Items[0];
        Assert.Equal("Crème brûlée op de kaart", first.Title);
        Assert.Equal("http://cafe.example/berichten/creme", first.Link);
        Assert.Equal("creme-1", first.Guid);
        // A zone-name date in the file must be converted to UTC, and the Kind must say so as well,
        // as the next line checks.
        Assert.Equal(new DateTime(2003, 6, 10, 9, 0, 0, DateTimeKind.Utc), first.PublishedUtc);
        Assert.Equal(DateTimeKind.Utc, first.PublishedUtc!.Value.Kind);
        Assert.Equal("<p>Vanaf maandag.</p>", first.ContentHtml);
        Assert.Equal(new DateTime(2003, 6, 12, 5, 15, 0, DateTimeKind.Utc), feed.Items[1].PublishedUtc);
        // Without a guid the link identifies the item.
        Assert.Equal("http://cafe.example/berichten/bonen", feed.Items[1].Guid);
        // Already decoded text keeps its accents whatever encoding its declaration names.
        var text = Encoding.GetEncoding("ISO-8859-1").GetString(Data("rss2-latin1.xml"));
        // Parse also accepts a string; decoding the bytes as ISO-8859-1 first means the string
        // already holds the accented characters.
        Assert.Equal("Crème brûlée op de kaart", FeedParser.Parse(text).Items[0].Title);
    }

    [Fact]
    public void Rss1Rdf()
    {
        var feed = FeedParser.Parse(Data("rss1.rdf"));
        Assert.Equal("RDF Journaal", feed.Title);
        Assert.Equal(new[] { "Eerste bericht", "Tweede bericht" }, feed.Items.Select(i => i.Title));
        Assert.Equal("http://rdf.example/a", feed.Items[0].Link);
        Assert.Equal("Piet", feed.Items[0].Author);
        // The RDF date must also end up as a UTC value.
        Assert.Equal(new DateTime(2024, 3, 1, 11, 30, 0, DateTimeKind.Utc), feed.Items[0].PublishedUtc);
    }

    [Fact]
    public void Atom()
    {
        var feed = FeedParser.Parse(Data("atom.xml"), new Uri("http://atom.example/feed.xml"));
        Assert.Equal("Atom Weblog", feed.Title);
        Assert.Equal("http://atom.example/", feed.Link);
        var entry = Assert.Single(feed.Items);
        Assert.Equal("Hallo & welkom", entry.Title);
        Assert.Equal("http://atom.example/posts/1", entry.Link);
        Assert.Equal("tag:atom.example,2024:1", entry.Guid);
        Assert.Equal("Anna", entry.Author);
        Assert.Equal(new DateTime(2024, 5, 2, 8, 0, 0, DateTimeKind.Utc), entry.PublishedUtc);
        // The image link is expected to be absolute, under the host of the feed address given to
        // Parse.
        Assert.Equal("http://atom.example/img/a.png", entry.ImageUrl);
    }

    [Fact]
    public void NonFeedThrowsFeedParseException()
    {
        // An HTML page is readable but is no feed, and plain text is not XML at all; both must
        // raise the same exception type.
        Assert.Throws<FeedParseException>(() => FeedParser.Parse(Data("not-a-feed.html")));
        Assert.Throws<FeedParseException>(() => FeedParser.Parse("dit is geen xml"));
    }
}
