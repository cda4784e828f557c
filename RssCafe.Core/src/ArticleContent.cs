namespace RssCafe.Core;

/// <summary>What the article view shows: a title, a meta line (feed, author, date) with an optional icon, and the body as blocks.</summary>
public sealed class ArticleContent
{
    public string Title { get; init; } = "";

    /// <summary>The line under the title; empty shows none.</summary>
    public string Meta { get; init; } = "";

    /// <summary>The icon drawn before the meta line (the feed's favicon as PNG), or null.</summary>
    public byte[]? MetaIconPng { get; init; }
    public IReadOnlyList<HtmlBlock> Blocks { get; init; } = [];
}

/// <summary>The kind of one block of an article; the view picks font, indent and decoration by it.</summary>
public enum BlockKind
{
    Paragraph,
    Heading1,
    Heading2,
    Heading3,
    ListItem,
    Quote,
    Code,
    Rule,
    Image,
}

/// <summary>One block of an article: a run of styled text, a code block, a rule or an image.</summary>
public sealed class HtmlBlock
{
    public BlockKind Kind { get; set; }

    /// <summary>The block's plain text: the runs' texts joined, or the code as written; a line break is "\n".</summary>
    public string Text { get; set; } = "";

    /// <summary>The absolute address of an <see cref="BlockKind.Image"/> block.</summary>
    public string? ImageUrl { get; set; }

    /// <summary>The styled pieces of a text block; null for code, rules and images.</summary>
    public IReadOnlyList<HtmlRun>? Runs { get; set; }
}

/// <summary>A piece of text with one style: bold, italic, and/or a link.</summary>
public sealed class HtmlRun
{
    public string Text { get; set; } = "";
    public bool Bold { get; set; }
    public bool Italic { get; set; }

    /// <summary>The link's absolute address; null for plain text.</summary>
    public string? Href { get; set; }
}
