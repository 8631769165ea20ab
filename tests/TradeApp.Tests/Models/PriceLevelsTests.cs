using Avalonia.Media;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.PriceLevels;
using DashStyle = TradeApp.Core.Enums.DashStyle;

namespace TradeApp.Tests.Models;

/// <summary>
/// Signal levels of the DOM and chart: when a tick crosses one it fires (PriceLevelsStorage asks
/// each level), once, or once a minute when repeatable.
/// </summary>
public sealed class PriceLevelsTests
{
    private static PriceLevel Level(PriceLevelType type, bool repeatable = false) =>
        new(Guid.NewGuid(), "BTCUSDT", ExchangeType.Binance, SymbolType.Future, type, DateTime.UtcNow, 100.5m,
            Colors.Red, 1, repeatable, false, 2, DashStyle.Solid);

    [Fact]
    public void ASignalLevelFiresOnceWhenThePriceReachesIt()
    {
        var level = Level(PriceLevelType.Signal);

        Assert.Equal(10050, level.PriceLong);
        Assert.False(level.CrossesPrice(10040, 10049));
        Assert.True(level.CrossesPrice(10040, 10050));
        Assert.True(level.CrossesPrice(10070, 10030));
        // Leaving the level is not reaching it; no price before is no cross.
        Assert.False(level.CrossesPrice(10050, 10060));
        Assert.False(level.CrossesPrice(0, 10060));

        var now = DateTime.UtcNow;
        Assert.True(level.TryActivate(now));
        Assert.True(level.IsActivated);
        Assert.False(level.TryActivate(now.AddMinutes(5)));
    }

    [Fact]
    public void ARepeatableLevelFiresAgainAfterAMinuteAndASimpleLevelNever()
    {
        var level = Level(PriceLevelType.Signal, repeatable: true);
        var now = DateTime.UtcNow;

        Assert.True(level.TryActivate(now));
        Assert.False(level.TryActivate(now.AddSeconds(59)));
        Assert.True(level.TryActivate(now.AddSeconds(61)));
        Assert.False(Level(PriceLevelType.Simple).TryActivate(now));
    }
}
