namespace RssCafe.Core;

/// <summary>Where feeds and items are kept; the library's services work through this.</summary>
public interface IFeedStore
{
    /// <summary>All nodes, in tree order (sort order, then id).</summary>
    IReadOnlyList<Node> GetNodes();

    Node AddFolder(int? parentId, string title);

    Node AddFeed(int? parentId, string title, string xmlUrl, string? htmlUrl, string? description, byte[]? iconPng);

    void RenameNode(int id, string title);

    /// <summary>Stores the items that are new for the feed; returns how many were added.</summary>
    int AddItems(int feedId, IReadOnlyList<FeedItem> items);

    void UpdateFeedFetchState(int feedId, DateTime fetchedUtc, string? etag, string? lastModified, string? error);
}
