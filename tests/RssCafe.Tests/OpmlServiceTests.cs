/*
 * Checks OPML reading and writing. Parse builds a tree of OpmlEntry values from nested outlines
 * and throws OpmlException for XML that is not OPML, is cut off, or has no body. Import adds feeds
 * to a store and skips an address already seen in the same run. Export writes the store's folders
 * and feeds so that parsing the output gives back the same tree, without smart folders. FakeStore
 * keeps its nodes in a list, so import and export can be checked without a database.
 */
using System.Text;
using RssCafe.Core;
using Xunit;

namespace RssCafe.Tests;

public class OpmlServiceTests
{
    /// <summary>
    /// The sample files sit under Data next to the test binaries.
    /// </summary>
    static string DataFile(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);

    static List<OpmlEntry> ParseFile(string name)
    {
        using var stream = File.OpenRead(DataFile(name));
        return OpmlService.Parse(stream);
    }

    [Fact]
    public void Parse_ReadsNestedFoldersAndFeeds()
    {
        var entries = ParseFile("opml-nested.opml");

        Assert.Equal(2, entries.Count);
        var news = entries[0];
        Assert.True(news.IsFolder);
        Assert.Equal("Nieuws", news.Title);
        var nu = news.Children[0];
        // A feed outline carries a title, feed address, site address and description.
        Assert.Equal(("NU.nl", "https://www.nu.nl/rss", "https://www.nu.nl/", "Het laatste nieuws"),
            (nu.Title, nu.XmlUrl, nu.HtmlUrl, nu.Description));
        Assert.Equal("Binnenland", news.Children[1].Title);
        // Folders nest: Binnenland is a folder inside Nieuws holding one feed.
        Assert.Equal("https://feeds.nos.nl/nosnieuwsbinnenland", news.Children[1].Children[0].XmlUrl);
        Assert.False(entries[1].IsFolder);
    }

    [Theory]
    [InlineData("opml-not-opml.xml")]
    [InlineData(null)]
    public void Parse_RejectsWhatIsNotOpml(string? file)
    {
        // The null case is unfinished XML, which must also end in OpmlException and not in an XML
        // reader exception, since Assert.Throws demands that exact type.
        Stream stream = file == null ? new MemoryStream(Encoding.UTF8.GetBytes("<opml><head>")) : File.OpenRead(DataFile(file));
        using (stream)
            Assert.Throws<OpmlException>(() => OpmlService.Parse(stream));
    }

    [Fact]
    public void Parse_RejectsOpmlWithoutBody()
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes("<opml version=\"2.0\"><head/></opml>"));
        Assert.Throws<OpmlException>(() => OpmlService.Parse(stream));
    }

    [Fact]
    public void Import_SkipsDuplicateWithinOneRun()
    {
        var feed = new OpmlEntry { Title = "A", XmlUrl = "https://example.org/feed" };
        // Differs only by the trailing slash, so the importer must treat it as the same address.
        var again = new OpmlEntry { Title = "A again", XmlUrl = "https://example.org/feed/" };

        var result = OpmlService.Import(new FakeStore(), [feed, again]);

        // One added and one skipped; FakeStore starts with no feeds, so the duplicate can only be
        // found within this run.
        Assert.Equal((1, 1), (result.FeedsAdded, result.FeedsSkipped));
    }

    [Fact]
    public void Export_RoundTripsTreeAndLeavesOutSmartFolders()
    {
        var store = new FakeStore();
        OpmlService.Import(store, ParseFile("opml-nested.opml"));
        // Added after the import as a top-level node.
        store.AddSmart("Gezocht");

        using var buffer = new MemoryStream();
        // Export works from the plain node list; the buffer is rewound before it is parsed back.
        OpmlService.Export(store.Nodes, buffer, "RSS Café");
        buffer.Position = 0;
        var entries = OpmlService.Parse(buffer);

        // Only the two top-level entries of the sample file come back, in file order.
        Assert.Equal(["Nieuws", "Tweakers"], entries.Select(e => e.Title));
        Assert.Equal(["NU.nl", "Binnenland"], entries[0].Children.Select(e => e.Title));
        Assert.Equal("https://www.nu.nl/", entries[0].Children[0].HtmlUrl);
        Assert.Equal("https://feeds.nos.nl/nosnieuwsbinnenland", entries[0].Children[1].Children.Single().XmlUrl);
    }

    /// <summary>
    /// Implements only what Import and Export use. Ids are the list length plus one, so they count
    /// up from 1 while nothing is removed, and SortOrder records insertion order.
    /// </summary>
    sealed class FakeStore : IFeedStore
    {
        public List<Node> Nodes { get; } = [];

        public IReadOnlyList<Node> GetNodes() => Nodes.ToList();

        Node Add(Node node)
        {
            Nodes.Add(node);
            return node;
        }

        public Node AddFolder(int? parentId, string title) =>
            Add(new Node { Id = Nodes.Count + 1, ParentId = parentId, Kind = NodeKind.Folder, Title = title, SortOrder = Nodes.Count });

        public Node AddFeed(int? parentId, string title, string xmlUrl, string? htmlUrl, string? description, byte[]? iconPng) =>
            Add(new Node { Id = Nodes.Count + 1, ParentId = parentId, Kind = NodeKind.Feed, Title = title, XmlUrl = xmlUrl,
                HtmlUrl = htmlUrl, Description = description, SortOrder = Nodes.Count });

        /// <summary>
        /// Has a description and no parent like an ordinary node, so only its Smart kind can keep
        /// it out of the export.
        /// </summary>
        public void AddSmart(string title) =>
            Add(new Node { Id = Nodes.Count + 1, Kind = NodeKind.Smart, Title = title, Description = "café", SortOrder = -1 });

        public void RenameNode(int id, string title) => Nodes.Single(n => n.Id == id).Title = title;

        /// <summary>
        /// Items and fetch state play no part in OPML, so these calls do nothing.
        /// </summary>
        public int AddItems(int feedId, IReadOnlyList<FeedItem> items) => 0;

        public void UpdateFeedFetchState(int feedId, DateTime fetchedUtc, string? etag, string? lastModified, string? error) { }
    }
}
