using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Tests.Exchanges;
using TradeApp.TradingSystem;

namespace TradeApp.Tests.Models;

/// <summary>
/// A position's average price in each mode the settings offer, rebuilt from its trades when the
/// account merges an update into the position it holds (Position.Map).
/// </summary>
public sealed class AveragePricesTests
{
    private static readonly Symbol Btc = new("BTCUSDT", ExchangeType.Binance, SymbolType.Future) { TickSize = 1m, StepSize = 1m };

    private static Position Merged(params (OrderSide Side, long Quantity, long Price)[] trades)
    {
        var update = new Position(Btc);
        foreach (var (side, quantity, price) in trades)
            update.Trades.Add(new Trade(Btc, price, quantity, DateTime.UtcNow, side));

        var held = new Position(Btc);
        update.Map(held);
        return held;
    }

    [Fact]
    public void APartlyClosedPositionKeepsTheAverageOfEachMode()
    {
        // Bought 2 at 100 and 1 at 130, sold 1 at 120.
        var position = Merged((OrderSide.Buy, 2, 100), (OrderSide.Buy, 1, 130), (OrderSide.Sell, 1, 120));

        Assert.Equal(110, position.GetAveragePrice(CalculateAveragePriceType.AverageFixed));
        // The break-even price takes in the profit taken: (330 - 120) / 2.
        Assert.Equal(105, position.GetAveragePrice(CalculateAveragePriceType.Dynamic));
        Assert.Equal(115, position.GetAveragePrice(CalculateAveragePriceType.FirstDeal));
        Assert.Equal(100, position.GetAveragePrice(CalculateAveragePriceType.LastDeal));
    }

    [Fact]
    public void AShortPositionsBreakEvenRisesWithTheProfitTaken()
    {
        // Sold 2 at 100, bought 1 back at 90: the one left breaks even at 110.
        var position = Merged((OrderSide.Sell, 2, 100), (OrderSide.Buy, 1, 90));

        Assert.Equal(110, position.GetAveragePrice(CalculateAveragePriceType.Dynamic));
        Assert.Equal(100, position.GetAveragePrice(CalculateAveragePriceType.AverageFixed));
    }

    [AvaloniaFact]
    public void ARestoredShortPositionIsAveragedWithItsNextTrade()
    {
        // A trade values the position on the symbol's book, which its exchange makes.
        ExchangeTestKit.EnsureExchanges();
        var btc = new Symbol("BTCUSDT", ExchangeType.Binance, SymbolType.Future) { TickSize = 1m, StepSize = 1m };
        btc.Initialize(TradingCore.ExchangeStorage[ExchangeType.Binance].MarketDataProvider[SymbolType.Future]);
        // Read as 5 short at 100 with no trades, then sold 5 more at 120.
        var position = new Position(btc) { Quantity = -5, EntryPrice = 100 };
        position.AddTrade(new Trade(btc, 120, 5, DateTime.UtcNow, OrderSide.Sell));

        Assert.Equal((-10L, 2), (position.Quantity, position.Trades.Count));
        Assert.Equal(110, position.GetAveragePrice(CalculateAveragePriceType.AverageFixed));
    }
}
