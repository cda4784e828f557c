namespace RssCafe.Core;

/// <summary>Which items a cleanup takes, by their read state.</summary>
public enum PurgeReadMode
{
    Any,
    Read,
    Unread,
}

/// <summary>What a cleanup deletes: items of these feeds, in this read state, older than a time, holding any of the words.</summary>
public sealed class PurgeCriteria
{
    public IReadOnlyCollection<int> FeedIds { get; init; } = Array.Empty<int>();
    public PurgeReadMode ReadMode { get; init; }

    /// <summary>Only items sorted before this time; null for any age.</summary>
    public DateTime? BeforeUtc { get; init; }

    /// <summary>Words that must each appear in an item (title, content or author); empty for any.</summary>
    public IReadOnlyList<string> Terms { get; init; } = Array.Empty<string>();
}
