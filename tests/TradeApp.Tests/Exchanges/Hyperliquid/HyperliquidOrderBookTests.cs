using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket;
using TradeApp.Tests.TradingSystem;
using TradeApp.TradingSystem.Exchanges.Hyperliquid.MarketData;

namespace TradeApp.Tests.Exchanges.Hyperliquid;

public class HyperliquidOrderBookTests
{
    [AvaloniaFact]
    public async Task FirstStreamedBookIsTheSnapshot_LaterOnesOnlyTheirChanges()
    {
        ExchangeTestKit.EnsureExchanges();
        // A tick and step of 1 keep the raw prices and sizes equal to the numbers written here.
        var book = new HyperliquidOrderBook(new Symbol("BTC", ExchangeType.Hyperliquid, SymbolType.Future) { TickSize = 1m, StepSize = 1m });
        book.StartProcess();
        var first = new HyperliquidOrderBookUpdate { IsSnapshot = true, LastUpdateId = 1, Bids = [new(100, 1), new(99, 2)], Asks = [new(101, 1)] };
        // No book has been seen yet, so the first streamed book passes through whole, still marked
        // as a snapshot.
        book.ConvertToIncrement(ref first);
        Assert.True(first.IsSnapshot);
        Assert.True(await BookDriver.PushAsync(book, () => book.SnapshotSet, first));

        var next = new HyperliquidOrderBookUpdate { IsSnapshot = true, LastUpdateId = 2, Bids = [new(99, 3)], Asks = [new(101, 1)] };
        // This is diffed against the previous streamed book: 99 changes from 2 to 3, 100 is
        // missing and is sent with size 0, and the unchanged asks send nothing.
        book.ConvertToIncrement(ref next);

        Assert.False(next.IsSnapshot);
        Assert.Equal([new OrderBookEntry(99, 3), new OrderBookEntry(100, 0)], next.Bids);
        Assert.Empty(next.Asks);
        // After the 0-size entry is applied, only the 99 level is left.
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
        // The diff base is the book from the snapshot message, so its 100 level, missing here, is
        // removed.
        book.ConvertToIncrement(ref next);

        Assert.True(await BookDriver.PushAsync(book, () => book.BidCount == 1, next));
        Assert.Equal([new OrderBookEntry(99, 2)], book.Bids);
        book.StopProcess();
    }

    /// <summary>A coin priced under 1 takes its tick size from its first book's price, and the book's prices keep their decimals.</summary>
    [AvaloniaFact]
    public void ABookOfACoinUnderOne_SetsItsTickSizeFromTheFirstPrice()
    {
        ExchangeTestKit.EnsureExchanges();
        // (a new tick size is told to the symbols manager, which keeps to the user's services' clock)
        TestModeSetup.StartUserServices();
        var symbol = new Symbol("DOGE", ExchangeType.Hyperliquid, SymbolType.Future) { TickSize = 1m, StepSize = 1m };
        // A raw price of 16543 with 5 decimals is 0.16543, so the tick size becomes 0.00001.
        HyperliquidOrderBookEntry Level(long price) => new() { Price = new Braroro.RawDecimal(price, 5), Quantity = new Braroro.RawDecimal(100, 0) };
        var message = new HyperliquidOrderBookMessage { Symbol = "DOGE", Timestamp = 1, Levels = [[Level(16543)], [Level(16544)]] };

        var update = message.ToOrderBookSnapshot(symbol)!;

        Assert.Equal(0.00001m, symbol.TickSize);
        // The entries stay at 16543 because they are already counted in the new 0.00001 tick.
        Assert.Equal([new OrderBookEntry(16543, 100)], update.Bids);
        Assert.Equal([new OrderBookEntry(16544, 100)], update.Asks);
    }
}
