using Braroro.Enums;
using TradeApp.Models.TradingSystem.VolumeDensity;

namespace TradeApp.Tests.Models;

/// <summary>
/// The default size from which the DOM shows how long a density has stood (its settings start
/// from it), by exchange and symbol type.
/// </summary>
public sealed class DensityLifetimeThresholdsTests
{
    [Fact]
    public void DefaultsFollowTheExchangeOfTheDensityService()
    {
        Assert.True(DensityLifetimeThresholds.TryGetDefault(ExchangeType.Bybit, SymbolType.Future, out var bybitFutures));
        Assert.Equal((20_000m, 10_000m), (bybitFutures, DensityLifetimeThresholds.GetDefaultOrZero(ExchangeType.Bybit, SymbolType.Spot)));
        // The Braroro link of an exchange uses that exchange's defaults.
        Assert.Equal(DensityLifetimeThresholds.GetDefaultOrZero(ExchangeType.Bitget, SymbolType.Future),
            DensityLifetimeThresholds.GetDefaultOrZero(ExchangeType.BitgetBraroro, SymbolType.Future));
    }

    [Fact]
    public void NoDefaultWithoutTheServiceOrForOtherSymbolTypes()
    {
        Assert.False(DensityLifetimeThresholds.TryGetDefault(ExchangeType.Kraken, SymbolType.Spot, out var kraken));
        Assert.Equal(0m, kraken);
        Assert.False(DensityLifetimeThresholds.TryGetDefault(ExchangeType.OKX, SymbolType.Unified, out _));
    }
}
