using RssCafe.Core;
using Xunit;

namespace RssCafe.Tests;

public class ItemFiltersTests
{
    static List<FeedItem> Items() =>
    [
        new FeedItem { Title = "Uitslagen SPORT van vandaag" },
        new FeedItem { Title = "Beurs sluit hoger", ContentHtml = "<p>De AEX steeg.</p>" },
        new FeedItem { Title = "Het weer" },
    ];

    [Fact]
    public void IgnoreWordDropsItemWhateverTheCase()
    {
        var kept = ItemFilters.Apply(Items(), "sport", null);
        Assert.Equal(new[] { "Beurs sluit hoger", "Het weer" }, kept.Select(i => i.Title));
    }

    [Fact]
    public void StarWordStarsItemAlsoInContent()
    {
        var kept = ItemFilters.Apply(Items(), null, "aex");
        Assert.Equal(3, kept.Count);
        Assert.Equal(new[] { false, true, false }, kept.Select(i => i.IsStarred));
    }

    [Fact]
    public void WordListsSplitOnCommaSemicolonAndLineBreak()
    {
        Assert.Equal(new[] { "sport", "weer", "formule 1", "beurs" }, ItemFilters.Words(" sport, weer;formule 1\r\n beurs ,, "));
        Assert.Empty(ItemFilters.Apply(Items(), "sport;\nbeurs, weer", null));
    }
}
