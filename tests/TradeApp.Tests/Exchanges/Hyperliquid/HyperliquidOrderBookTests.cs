using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid;
using TradeApp.TradingSystem.Exchanges.Hyperliquid.MarketData;

namespace TradeApp.Tests.Exchanges.Hyperliquid;

public class HyperliquidOrderBookTests
{
    [AvaloniaFact]
    public async Task FirstStreamedBookIsTheSnapshot_LaterOnesOnlyTheirChanges()
    {
        ExchangeTestKit.EnsureExchanges();
        var book = new HyperliquidOrderBook(new Symbol("BTC", ExchangeType.Hyperliquid, SymbolType.Future) { TickSize = 1m, StepSize = 1m });
        book.StartProcess();
        var first = new HyperliquidOrderBookUpdate { IsSnapshot = true, LastUpdateId = 1, Bids = [new(100, 1), new(99, 2)], Asks = [new(101, 1)] };
        book.ConvertToIncrement(ref first);
        Assert.True(first.IsSnapshot);
        Assert.True(await BookDriver.PushAsync(book, () => book.SnapshotSet, first));

        var next = new HyperliquidOrderBookUpdate { IsSnapshot = true, LastUpdateId = 2, Bids = [new(99, 3)], Asks = [new(101, 1)] };
        book.ConvertToIncrement(ref next);

        Assert.False(next.IsSnapshot);
        Assert.Equal([new OrderBookEntry(99, 3), new OrderBookEntry(100, 0)], next.Bids);
        Assert.Empty(next.Asks);
        Assert.True(await BookDriver.PushAsync(book, () => book.BidCount == 1, next));
        Assert.Equal([new OrderBookEntry(99, 3)], book.Bids);
        book.StopProcess();
    }

    [AvaloniaFact]
    public async Task StreamedBookAfterASnapshotMessage_RemovesTheLevelsItLacks()
    {
        ExchangeTestKit.EnsureExchanges();
        var book = new HyperliquidOrderBook(new Symbol("ETH", ExchangeType.Hyperliquid, SymbolType.Future) { TickSize = 1m, StepSize = 1m });
        book.StartProcess();
        // The snapshot channel's book is applied whole (ToOrderBookSnapshot does not diff it).
        Assert.True(await BookDriver.PushAsync(book, () => book.SnapshotSet,
            new HyperliquidOrderBookUpdate { IsSnapshot = true, LastUpdateId = 1, Bids = [new(100, 1), new(99, 2)], Asks = [new(101, 1)] }));

        var next = new HyperliquidOrderBookUpdate { IsSnapshot = true, LastUpdateId = 2, Bids = [new(99, 2)], Asks = [new(101, 1)] };
        book.ConvertToIncrement(ref next);

        Assert.True(await BookDriver.PushAsync(book, () => book.BidCount == 1, next));
        Assert.Equal([new OrderBookEntry(99, 2)], book.Bids);
        book.StopProcess();
    }
}
