/*
 * Runs HTML through HtmlConverter.ToBlocks and checks the block list: one block per paragraph,
 * heading, list item, quote, preformatted text, rule and image. Runs carry bold, italic and link
 * marks. Whitespace collapses except inside pre, and entities are decoded. Relative links and
 * image sources are resolved against the page address, and script, style, noscript and iframe
 * content is dropped.
 */
using RssCafe.Core;
using Xunit;

namespace RssCafe.Tests;

public class HtmlConverterTests
{
    /// <summary>
    /// Loose text before the first tag becomes a paragraph of its own, and h5 is expected to map to
    /// Heading3.
    /// </summary>
    const string Article = """
        Intro &amp; meer
        <h1>Kop  een</h1><h2>Kop twee</h2><h5>Kleine kop</h5>
        <p>Dit is <b>vet</b>, <em>schuin</em> en
           <a href="/over?a=1&amp;b=2">een   link</a>.<br>Nieuwe regel</p>
        <script>alert('x')</script><style>p { color: red }</style><noscript>geen js</noscript><iframe src="x"></iframe>
        <ul><li>Een</li><li><strong>Twee</strong></li></ul>
        <blockquote><p>Wijs gezegd</p></blockquote>
        <pre>
        if (a &lt; b)
            return;</pre>
        <hr>
        <img src="img/foto.jpg" alt="">
        """;

    [Fact]
    public void ArticleWithEveryBlockKind()
    {
        var blocks = HtmlConverter.ToBlocks(Article, "https://site.example/blog/post.html");
        Assert.Equal(new[]
        {
            BlockKind.Paragraph, BlockKind.Heading1, BlockKind.Heading2, BlockKind.Heading3, BlockKind.Paragraph,
            BlockKind.ListItem, BlockKind.ListItem, BlockKind.Quote, BlockKind.Code, BlockKind.Rule, BlockKind.Image,
        }, blocks.Select(b => b.Kind).ToArray());
        Assert.Equal("Intro & meer", blocks[0].Text);
        Assert.Equal("Kop een", blocks[1].Text);

        var p = blocks[4];
        // The br becomes a newline, while the run of spaces inside the link collapses to one.
        Assert.Equal("Dit is vet, schuin en een link.\nNieuwe regel", p.Text);
        // The runs split the paragraph without loss: joined together, they give exactly the block
        // text.
        Assert.Equal(p.Text, string.Concat(p.Runs!.Select(r => r.Text)));
        Assert.True(p.Runs!.Single(r => r.Text == "vet").Bold);
        Assert.True(p.Runs!.Single(r => r.Text == "schuin").Italic);
        var link = p.Runs!.Single(r => r.Href != null);
        Assert.Equal("een link", link.Text);
        // The root-relative href is resolved against the page's host, and its &amp; entity is
        // decoded.
        Assert.Equal("https://site.example/over?a=1&b=2", link.Href);

        Assert.Equal("Een", blocks[5].Text);
        Assert.True(Assert.Single(blocks[6].Runs!).Bold);
        Assert.Equal("Wijs gezegd", blocks[7].Text);
        // Inside pre the line break and the leading indent are kept and the entity becomes a
        // less-than sign, but the newline right after the opening tag is not kept.
        Assert.Equal("if (a < b)\n    return;", blocks[8].Text);
        // img/foto.jpg is relative to the post's folder, so it lands under /blog/.
        Assert.Equal("https://site.example/blog/img/foto.jpg", blocks[10].ImageUrl);
        Assert.DoesNotContain(blocks, b => b.Text.Contains("alert") || b.Text.Contains("color") || b.Text.Contains("geen js"));
    }

    [Fact]
    public void PlainTextBecomesOneParagraph()
    {
        var block = Assert.Single(HtmlConverter.ToBlocks("  Gewoon\n tekst,  zonder tags ", null));
        Assert.Equal(BlockKind.Paragraph, block.Kind);
        Assert.Equal("Gewoon tekst, zonder tags", block.Text);
        // A null input gives an empty list, not an empty paragraph.
        Assert.Empty(HtmlConverter.ToBlocks(null, null));
    }
}
