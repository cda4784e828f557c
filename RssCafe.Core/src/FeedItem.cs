namespace RssCafe.Core;

/// <summary>One stored item of a feed, whole.</summary>
public sealed class FeedItem
{
    public long Id { get; init; }
    public int FeedId { get; init; }
    public string Guid { get; init; } = "";
    public string Title { get; init; } = "";
    public string? Link { get; init; }
    public string? Author { get; init; }
    public DateTime? PublishedUtc { get; init; }
    public DateTime ReceivedUtc { get; init; }
    public string? ContentHtml { get; init; }
    public string? ImageUrl { get; init; }
    public bool IsRead { get; init; }
    public bool IsStarred { get; set; }

    /// <summary>The time the lists sort on: the publication time, or the receive time when the feed gave none.</summary>
    public DateTime SortDateUtc => PublishedUtc ?? ReceivedUtc;
}

/// <summary>One line of the item list: just what the list shows.</summary>
public sealed class ItemRow
{
    public long Id { get; init; }
    public int FeedId { get; init; }
    public string FeedTitle { get; init; } = "";
    public string Title { get; init; } = "";
    public DateTime SortDateUtc { get; init; }
    public bool IsRead { get; set; }
    public string Author { get; init; } = "";
    public bool IsStarred { get; set; }
}
