/*
 * Tests SqliteFeedStore on a new database in its own temporary folder per test, both alone and
 * together with FeedRefresher fetching from a local TestServer. Helpers build RSS bodies, items
 * with a chosen publish day, and feeds. They read titles back in ordinal order, so assertions do
 * not depend on the store's sort. The tests cover refresh deduplication and title adoption, ignore
 * and star words, listing, search, read and star flags, tree moves, and purge criteria.
 */
using RssCafe.Core;
using Xunit;

namespace RssCafe.Tests;

public class SqliteFeedStoreTests
{
    /// <summary>
    /// A single HttpClient is shared by every refresh in this class.
    /// </summary>
    static readonly HttpClient Http = new();

    static SqliteFeedStore NewStore() =>
        new(Path.Combine(Path.GetTempPath(), "rsscafe-store-" + Guid.NewGuid().ToString("N"), "feeds.db"));

    /// <summary>
    /// Each item uses its title as guid, so refreshing the same body twice yields the same guids
    /// and no new items.
    /// </summary>
    static string Rss(params string[] titles) =>
        "<rss version=\"2.0\"><channel><title>Echte titel</title>" +
        string.Concat(titles.Select(t => $"<item><title>{t}</title><guid>{t}</guid><description>Over {t}</description></item>")) +
        "</channel></rss>";

    /// <summary>
    /// Refreshes every feed node, passing null as the second argument, and returns the summary
    /// whose NewItems the tests check.
    /// </summary>
    static Task<RefreshSummary> Refresh(SqliteFeedStore store) =>
        new FeedRefresher(store, Http).RefreshAsync(store.GetNodes().Where(n => n.IsFeed).ToList(), null, CancellationToken.None);

    static IEnumerable<string> Titles(SqliteFeedStore store, params int[] feedIds) =>
        store.GetItemRows(feedIds, 100).Select(r => r.Title).OrderBy(t => t, StringComparer.Ordinal);

    /// <summary>
    /// Publish dates differ only by day, so a higher day means a newer item in newest-first
    /// listings.
    /// </summary>
    static FeedItem Item(string title, int day, string? author = null) => new()
    {
        Guid = title, Title = title, Author = author, ContentHtml = "<p>" + title + "</p>", ReceivedUtc = DateTime.UtcNow,
        PublishedUtc = new DateTime(2025, 1, day, 12, 0, 0, DateTimeKind.Utc),
    };

    /// <summary>
    /// Adds a top-level feed whose URL ends in the title and returns its id.
    /// </summary>
    static int Feed(SqliteFeedStore store, string title) => store.AddFeed(null, title, "http://127.0.0.1/" + title, null, null, null).Id;

    [Fact]
    public async Task Refresh_StoresNewItemsOnceAndTakesTheFeedsTitle()
    {
        using var server = new TestServer(new() { ["/feed"] = TestReply.Text("application/rss+xml", Rss("Een", "Twee")) });
        var store = NewStore();
        // The feed's title starts as its URL, and the first refresh replaces it with the channel
        // title.
        var feed = store.AddFeed(null, server.Url("feed"), server.Url("feed"), null, null, null);

        Assert.Equal(2, (await Refresh(store)).NewItems);
        Assert.Equal("Echte titel", store.GetNodes().Single().Title);
        Assert.Equal(0, (await Refresh(store)).NewItems);
        Assert.Equal(["Een", "Twee"], Titles(store, feed.Id));
    }

    [Fact]
    public async Task Refresh_LeavesOutIgnoreWordsAndStarsStarWords()
    {
        using var server = new TestServer(new() { ["/feed"] = TestReply.Text("application/rss+xml", Rss("Sportnieuws", "Weerbericht", "Beurs")) });
        var store = NewStore();
        var feed = store.AddFeed(null, "Mijn naam", server.Url("feed"), null, null, null);
        // The first word list drops items and the second stars them; lists are split on semicolons
        // and match case-insensitively inside titles, so sport removes Sportnieuws, weer stars
        // Weerbericht, and nooit matches nothing.
        store.SetFeedOptions(feed.Id, 0, false, "sport", "weer; nooit");

        await Refresh(store);

        Assert.Equal(["Beurs", "Weerbericht"], Titles(store, feed.Id));
        Assert.Equal("Weerbericht", store.GetItemRows([feed.Id], 10).Single(r => r.IsStarred).Title);
        // A title the user set is kept, unlike the URL title that the previous test replaced.
        Assert.Equal("Mijn naam", store.GetNodes().Single().Title);
    }

    [Fact]
    public void Queries_ListSearchMarkStarAndDelete()
    {
        var store = NewStore();
        int a = Feed(store, "A"), b = Feed(store, "B");
        store.AddItems(a, [Item("Oud nieuws", 1), Item("Korting 100% echt", 3, "Anna")]);
        store.AddItems(b, [Item("Nieuws uit B", 2)]);

        var all = store.GetItemRows([a, b], 10);
        // Rows come newest first across feeds, by day 3, 2, then 1; all[1] is the item from B, so
        // FeedTitle carries that feed's title.
        Assert.Equal(["Korting 100% echt", "Nieuws uit B", "Oud nieuws"], all.Select(r => r.Title));
        Assert.Equal("B", all[1].FeedTitle);
        // A limit of 1 keeps only the newest row.
        Assert.Equal("Korting 100% echt", store.GetItemRows([a, b], 1).Single().Title);
        Assert.Equal(["Korting 100% echt", "Oud nieuws"], store.GetItemRows([a], 10).Select(r => r.Title));
        // Search ignores case. With several words every word must match, extra spaces are ignored,
        // and the author is searched too. A percent sign matches as literal text rather than a
        // wildcard, so n%w finds nothing.
        Assert.Equal(["Nieuws uit B", "Oud nieuws"], store.SearchItemRows([a, b], "NIEUWS", 10).Select(r => r.Title));
        Assert.Equal("Oud nieuws", store.SearchItemRows([a, b], "nieuws  oud", 10).Single().Title);
        Assert.Equal("Korting 100% echt", store.SearchItemRows([a], "anna 100%", 10).Single().Title);
        Assert.Empty(store.SearchItemRows([a, b], "n%w", 10));

        // After these calls only all[2], Oud nieuws in A, is unread, so A has one unread item and
        // B, with none, is left out of the counts.
        store.SetRead(all[0].Id, true);
        store.SetReadMany([all[1].Id, all[2].Id], true);
        store.SetReadMany([all[2].Id], false);
        Assert.Equal([(a, 1)], store.GetUnreadCounts().Select(p => (p.Key, p.Value)));

        store.SetStarred(all[2].Id, true);
        Assert.True(store.GetItemRows([a], 10).Single(r => r.Id == all[2].Id).IsStarred);
        // Deleting the other two rows by id leaves just the starred one.
        store.DeleteItems([all[0].Id, all[1].Id]);
        Assert.Equal([all[2].Id], store.GetItemRows([a, b], 10).Select(r => r.Id));
    }

    [Fact]
    public void MoveNode_ReordersSiblingsAndMovesIntoAFolder()
    {
        var store = NewStore();
        var folder = store.AddFolder(null, "Map");
        int x = Feed(store, "X"), y = Feed(store, "Y");
        store.AddFeed(folder.Id, "In", "http://127.0.0.1/in", null, null, null);
        IEnumerable<string> Children(int? parent) => store.GetNodes().Where(n => n.ParentId == parent).Select(n => n.Title);

        // Top-level order starts as Map, X, Y. Moving Y to index 0 puts it first, and moving X
        // into the folder at index 0 places it before the feed already there.
        store.MoveNode(y, null, 0);
        Assert.Equal(["Y", "Map", "X"], Children(null));
        store.MoveNode(x, folder.Id, 0);
        Assert.Equal(["Y", "Map"], Children(null));
        Assert.Equal(["X", "In"], Children(folder.Id));
    }

    [Fact]
    public void Cleanup_CountsAndDeletesByReadStateAgeAndWordsButKeepsStarred()
    {
        var store = NewStore();
        int a = Feed(store, "A"), b = Feed(store, "B");
        store.AddItems(a, [Item("Oud gelezen", 1), Item("Oud ongelezen", 2), Item("Nieuw gelezen", 20), Item("Oud bewaard", 1)]);
        store.AddItems(b, [Item("Oud gelezen elders", 1)]);
        var ids = store.GetItemRows([a, b], 10).ToDictionary(r => r.Title, r => r.Id);
        store.SetReadMany([ids["Oud gelezen"], ids["Nieuw gelezen"], ids["Oud bewaard"], ids["Oud gelezen elders"]], true);
        store.SetStarred(ids["Oud bewaard"], true);
        // Items published on days 1 and 2 fall before this cutoff, and the day 20 item falls after
        // it.
        var before = new DateTime(2025, 1, 10, 0, 0, 0, DateTimeKind.Utc);

        // In A, read items before the cutoff match only Oud gelezen, because the starred Oud
        // bewaard is never counted. Without a read mode both old unstarred items count. Unread
        // across both feeds finds only Oud ongelezen. All terms must appear, so only Oud gelezen
        // elders matches.
        Assert.Equal(1, store.CountMatching(new PurgeCriteria { FeedIds = [a], ReadMode = PurgeReadMode.Read, BeforeUtc = before }));
        Assert.Equal(2, store.CountMatching(new PurgeCriteria { FeedIds = [a], BeforeUtc = before }));
        Assert.Equal(1, store.CountMatching(new PurgeCriteria { FeedIds = [a, b], ReadMode = PurgeReadMode.Unread }));
        Assert.Equal(1, store.CountMatching(new PurgeCriteria { FeedIds = [a, b], Terms = ["gelezen", "elders"] }));
        // Removes Oud gelezen and Oud gelezen elders, and leaves the newer read item, the starred
        // one and the unread one.
        Assert.Equal(2, store.DeleteMatching(new PurgeCriteria { FeedIds = [a, b], ReadMode = PurgeReadMode.Read, BeforeUtc = before }));
        Assert.Equal(["Nieuw gelezen", "Oud bewaard", "Oud ongelezen"], Titles(store, a, b));
    }
}
