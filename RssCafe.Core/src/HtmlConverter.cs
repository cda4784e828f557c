using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace RssCafe.Core;

/// <summary>
/// Turns an item's HTML into the flat list of blocks the article view draws: paragraphs of styled
/// runs, headings, list items, quotes, code, rules and images. Entities are decoded, white space
/// is collapsed (except in code), addresses are made absolute, and scripts, styles and frames are
/// left out.
/// </summary>
public static class HtmlConverter
{
    private static readonly HashSet<string> Dropped = new(StringComparer.OrdinalIgnoreCase)
        { "script", "style", "noscript", "iframe", "head", "template" };

    /// <summary>Elements that end the text before them and start a block of their own.</summary>
    private static readonly HashSet<string> BlockElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "section", "article", "header", "footer", "main", "aside", "nav", "address", "center",
        "figure", "figcaption", "details", "summary", "fieldset", "form", "table", "caption", "thead", "tbody",
        "tfoot", "tr", "td", "th", "ul", "ol", "dl", "dt", "dd", "li", "blockquote",
        "h1", "h2", "h3", "h4", "h5", "h6",
    };

    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    /// <summary>The blocks of <paramref name="html"/>; relative addresses resolve against <paramref name="baseUrl"/>.</summary>
    public static List<HtmlBlock> ToBlocks(string? html, string? baseUrl)
    {
        var blocks = new List<HtmlBlock>();
        if (string.IsNullOrWhiteSpace(html)) return blocks;
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri);
        var builder = new Builder(blocks, baseUri);
        builder.Walk(doc.DocumentNode, default);
        builder.Flush();
        return blocks;
    }

    private readonly record struct Style(bool Bold, bool Italic, string? Href);

    /// <summary>Walks the tree, gathering inline text as runs until a block boundary flushes them.</summary>
    private sealed class Builder(List<HtmlBlock> blocks, Uri? baseUri)
    {
        private readonly List<HtmlRun> _runs = [];
        // The kind the gathered text gets: Paragraph, or the heading, list item or quote it sits in.
        private BlockKind _kind = BlockKind.Paragraph;

        public void Walk(HtmlNode node, Style style)
        {
            foreach (var child in node.ChildNodes) Visit(child, style);
        }

        private void Visit(HtmlNode node, Style style)
        {
            if (node.NodeType == HtmlNodeType.Text)
            {
                AddText(Spaces.Replace(HtmlEntity.DeEntitize(((HtmlTextNode)node).Text), " "), style);
                return;
            }
            if (node.NodeType != HtmlNodeType.Element) return;
            var name = node.Name.ToLowerInvariant();
            if (Dropped.Contains(name)) return;
            switch (name)
            {
                case "br":
                    AddText("\n", style);
                    return;
                case "hr":
                    Flush();
                    blocks.Add(new HtmlBlock { Kind = BlockKind.Rule });
                    return;
                case "img":
                    if (Url(node, "src") is { } src)
                    {
                        Flush();
                        blocks.Add(new HtmlBlock { Kind = BlockKind.Image, ImageUrl = src });
                    }
                    return;
                case "pre":
                    Flush();
                    AddCode(RawText(node));
                    return;
                case "code":
                    // A code element spanning several lines is a code block even without <pre>.
                    var raw = RawText(node);
                    if (raw.Trim().Contains('\n')) { Flush(); AddCode(raw); }
                    else Walk(node, style);
                    return;
                case "b" or "strong":
                    Walk(node, style with { Bold = true });
                    return;
                case "i" or "em":
                    Walk(node, style with { Italic = true });
                    return;
                case "a":
                    Walk(node, style with { Href = Url(node, "href") ?? style.Href });
                    return;
            }
            if (!BlockElements.Contains(name))
            {
                Walk(node, style);
                return;
            }
            Flush();
            var outer = _kind;
            _kind = name switch
            {
                "h1" => BlockKind.Heading1,
                "h2" => BlockKind.Heading2,
                "h3" or "h4" or "h5" or "h6" => BlockKind.Heading3,
                "li" => BlockKind.ListItem,
                "blockquote" => BlockKind.Quote,
                _ => _kind,
            };
            Walk(node, style);
            Flush();
            _kind = outer;
        }

        /// <summary>An attribute as an absolute http(s) address, or null.</summary>
        private string? Url(HtmlNode node, string attribute)
        {
            var url = UrlTools.Resolve(HtmlEntity.DeEntitize(node.GetAttributeValue(attribute, "")), baseUri);
            return UrlTools.IsHttpUrl(url) ? url : null;
        }

        private void AddText(string text, Style style)
        {
            // No white space at the start of a block, no space at the start of a line or after
            // another space, and none left before a line break.
            if (_runs.Count == 0) text = text.TrimStart(' ', '\n');
            else if (text.StartsWith(" ", StringComparison.Ordinal) && _runs[^1].Text[^1] is ' ' or '\n') text = text[1..];
            if (text.StartsWith("\n", StringComparison.Ordinal)) TrimEnd(' ');
            if (text.Length == 0) return;
            var last = _runs.Count > 0 ? _runs[^1] : null;
            if (last != null && last.Bold == style.Bold && last.Italic == style.Italic && last.Href == style.Href)
                last.Text += text;
            else
                _runs.Add(new HtmlRun { Text = text, Bold = style.Bold, Italic = style.Italic, Href = style.Href });
        }

        /// <summary>Trims the end of the gathered text, dropping runs that become empty.</summary>
        private void TrimEnd(params char[] chars)
        {
            while (_runs.Count > 0)
            {
                var run = _runs[^1];
                run.Text = run.Text.TrimEnd(chars);
                if (run.Text.Length > 0) return;
                _runs.RemoveAt(_runs.Count - 1);
            }
        }

        /// <summary>Ends the gathered text as a block of the current kind.</summary>
        public void Flush()
        {
            TrimEnd(' ', '\n');
            if (_runs.Count == 0) return;
            blocks.Add(new HtmlBlock { Kind = _kind, Text = string.Concat(_runs.Select(r => r.Text)), Runs = _runs.ToList() });
            _runs.Clear();
        }

        private void AddCode(string raw)
        {
            // The line break right after <pre> and the blank end don't count; indents do.
            var text = raw.Replace("\r\n", "\n").TrimStart('\n').TrimEnd();
            if (text.Length > 0) blocks.Add(new HtmlBlock { Kind = BlockKind.Code, Text = text });
        }

        /// <summary>The text under a node as written, with &lt;br&gt; as a line break.</summary>
        private static string RawText(HtmlNode node)
        {
            var sb = new StringBuilder();
            void Collect(HtmlNode parent)
            {
                foreach (var child in parent.ChildNodes)
                    if (child.NodeType == HtmlNodeType.Text) sb.Append(HtmlEntity.DeEntitize(((HtmlTextNode)child).Text));
                    else if (child.NodeType != HtmlNodeType.Element || Dropped.Contains(child.Name)) continue;
                    else if (child.Name.Equals("br", StringComparison.OrdinalIgnoreCase)) sb.Append('\n');
                    else Collect(child);
            }
            Collect(node);
            return sb.ToString();
        }
    }
}
