namespace RssCafe.Core;

/// <summary>What a node in the tree is. Stored as an integer in nodes.kind, so the values are fixed.</summary>
public enum NodeKind
{
    Folder = 0,
    Feed = 1,
    Smart = 2,
}

/// <summary>One node of the feed tree: a folder, a feed or a smart folder (a stored search).</summary>
public sealed class Node
{
    public int Id { get; init; }
    public int? ParentId { get; init; }
    public NodeKind Kind { get; init; }
    public string Title { get; set; } = "";

    /// <summary>The feed's address; null for folders and smart folders.</summary>
    public string? XmlUrl { get; init; }
    public string? HtmlUrl { get; init; }

    /// <summary>The feed's description; for a smart folder, its search query.</summary>
    public string? Description { get; init; }
    public byte[]? IconPng { get; init; }
    public int SortOrder { get; init; }
    public string? ETag { get; init; }
    public string? LastModified { get; init; }
    public DateTime? LastFetchedUtc { get; init; }
    public string? LastError { get; init; }
    public string? AuthUser { get; init; }

    /// <summary>Plain text; the store keeps it protected.</summary>
    public string? AuthPassword { get; init; }
    public bool IconCustom { get; init; }
    public bool Disabled { get; init; }

    /// <summary>Minutes between automatic refreshes of this feed; 0 uses the global interval.</summary>
    public int RefreshMinutes { get; init; }
    public bool NoPopup { get; init; }
    public string? IgnoreWords { get; init; }
    public string? StarWords { get; init; }

    public bool IsFeed => Kind == NodeKind.Feed;
    public bool IsFolder => Kind == NodeKind.Folder;
    public bool IsSmart => Kind == NodeKind.Smart;
}
