using TradeApp.Controls.Render.Commands;

namespace TradeApp.Tests.Controls;

/// <summary>
/// The text caches of the renderer keep shaped texts between frames within a count and a byte
/// budget; when full they evict a text not used since the last pass and release it.
/// </summary>
public class TextCacheTests
{
    private sealed class Shaped(string text)
    {
        public string Text { get; } = text;
    }

    [Fact]
    public void AFullCacheEvictsATextNotUsedSinceTheLastPassAndReleasesIt()
    {
        var released = new List<string>();
        var cache = new TextCache<Shaped>(maxCount: 3, maxBytes: 1_000, value => released.Add(value.Text));
        foreach (var text in new[] { "a", "b", "c" })
            cache.Add((text, 0), new Shaped(text), 10);

        // None was looked up since it was added, so the hand takes the first it meets, "a".
        cache.Add(("d", 0), new Shaped("d"), 10);
        Assert.Equal(["a"], released);

        // "b" is used again, so it gets a second chance and "c" goes instead.
        Assert.True(cache.TryGet(("b", 0), out _));
        cache.Add(("e", 0), new Shaped("e"), 10);
        Assert.Equal(["a", "c"], released);
        Assert.True(cache.TryGet(("b", 0), out var kept));
        Assert.Equal("b", kept.Text);
        Assert.False(cache.TryGet(("c", 0), out _));
        Assert.Equal(3, cache.Count);
    }

    [Fact]
    public void TheByteBudgetEvictsUntilTheNewTextFits()
    {
        var released = new List<string>();
        var cache = new TextCache<Shaped>(maxCount: 10, maxBytes: 100, value => released.Add(value.Text));
        cache.Add(("a", 0), new Shaped("a"), 40);
        cache.Add(("b", 0), new Shaped("b"), 40);

        cache.Add(("c", 0), new Shaped("c"), 70);

        Assert.Equal(["a", "b"], released);
        Assert.Equal(70, cache.Bytes);
        Assert.Equal(2, cache.TakeStatistics().Evictions);
    }
}
