using TradeApp.Windows.DOM.Elements.Quotes;

namespace TradeApp.Tests.Windows;

/// <summary>The order book ruler's ticks and profit/loss between the anchored and the cursor price.</summary>
public sealed class DomRulerTests
{
    [Fact]
    public void Ticks_are_counted_either_way_and_refused_past_the_limit()
    {
        Assert.True(DOMRulerCalculator.TryGetTickCount(1_250, 1_000, 5, out int down));
        Assert.True(DOMRulerCalculator.TryGetTickCount(1_000, 1_250, 5, out int up));
        Assert.Equal(50, down);
        Assert.Equal(50, up);

        Assert.False(DOMRulerCalculator.TryGetTickCount(0, 10_001, 1, out _));
        Assert.False(DOMRulerCalculator.TryGetTickCount(long.MinValue, long.MaxValue, 1, out _));
        Assert.False(DOMRulerCalculator.TryGetTickCount(0, 10, 0, out _));
    }

    [Fact]
    public void Profit_follows_the_position_side_and_potential_is_its_size()
    {
        // Long 3 from 100 to 102, step 0.5 worth 10: 4 steps * 10 * 3.
        Assert.Equal(120m, DOMRulerCalculator.CalculatePnl(100m, 102m, 3m, false, 0.5m, 10m));
        // A short (negative quantity) loses on the same move.
        Assert.Equal(-120m, DOMRulerCalculator.CalculatePnl(100m, 102m, -3m, true, 0.5m, 10m));
        Assert.Equal(120m, DOMRulerCalculator.CalculatePotentialPnl(102m, 100m, 3m, 0.5m, 10m));
        Assert.Equal(0m, DOMRulerCalculator.CalculatePnl(100m, 102m, 3m, false, 0m, 10m));
    }
}
