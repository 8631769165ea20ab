using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Exchanges.Bitget.MarketData;

namespace TradeApp.Tests.Exchanges.Base;

public class OrderBookBaseTests
{
    private static BitgetOrderBook SnapshotBook(out Symbol symbol)
    {
        // A restore logs through ProgramCore, which starts in the product the exchanges are registered in.
        ExchangeTestKit.EnsureExchanges();
        symbol = new Symbol("BASEUSDT", ExchangeType.Bitget, SymbolType.Spot) { TickSize = 1m, StepSize = 1m };
        var book = new BitgetOrderBook(symbol);
        book.ForceUpdate(new BitgetOrderBookUpdate { IsSnapshot = true, LastUpdateId = 100, Asks = [new(101, 5), new(102, 6)], Bids = [new(99, 4), new(98, 3)] });
        return book;
    }

    [AvaloniaFact]
    public async Task SnapshotThenChainedIncrement_ChangesRemovesAndAddsLevels()
    {
        var book = SnapshotBook(out _);

        // The sequence number moves before the levels do, so the wait is on the last side written.
        Assert.True(await BookDriver.PushAsync(book, () => book.BestBid == 100,
            new BitgetOrderBookUpdate { PreviousUpdateID = 100, LastUpdateId = 101, Asks = [new(101, 0), new(103, 1)], Bids = [new(100, 2)] }));

        Assert.Equal([new OrderBookEntry(102, 6), new OrderBookEntry(103, 1)], book.Asks);
        Assert.Equal([new OrderBookEntry(100, 2), new OrderBookEntry(99, 4), new OrderBookEntry(98, 3)], book.Bids);
        Assert.Equal(102, book.BestAsk);
        Assert.Equal(100, book.BestBid);
        book.StopProcess();
    }

    [AvaloniaFact]
    public async Task StaleIncrement_IsDroppedWithoutTouchingTheBook()
    {
        var book = SnapshotBook(out _);

        Assert.True(await BookDriver.PushAsync(book, () => book.BestBid == 100,
            new BitgetOrderBookUpdate { PreviousUpdateID = 90, LastUpdateId = 95, Asks = [new(101, 0)] },
            new BitgetOrderBookUpdate { PreviousUpdateID = 100, LastUpdateId = 101, Bids = [new(100, 1)] }));

        Assert.Equal(2, book.AskCount);
        Assert.Equal(101, book.BestAsk);
        book.StopProcess();
    }

    [AvaloniaTheory]
    [InlineData(105L, 99L)]
    [InlineData(101L, 102L)]
    public async Task SequenceGapOrCrossedBook_ClearsTheBookForAResync(long previous, long bidPrice)
    {
        // After the chained 101, previous 105 skips ids; a bid at 102 crosses the best ask 101.
        var book = SnapshotBook(out _);

        Assert.True(await BookDriver.PushAsync(book, () => book.AskCount == 0 && book.BidCount == 0,
            new BitgetOrderBookUpdate { PreviousUpdateID = 100, LastUpdateId = 101, Asks = [new(103, 1)] },
            new BitgetOrderBookUpdate { PreviousUpdateID = previous, LastUpdateId = 110, Bids = [new(bidPrice, 1)] }));

        // The snapshot request then goes to the symbol's market data provider, which this book has not.
        Assert.False(book.SnapshotSet);
        Assert.Equal(0, book.BestAsk);
    }

    [AvaloniaFact]
    public async Task IncrementEmptyingTheAskSide_KeepsTheBook()
    {
        // With no asks left the best ask is 0, which is not a crossed book.
        var book = SnapshotBook(out _);

        Assert.True(await BookDriver.PushAsync(book, () => book.BestBid == 100,
            new BitgetOrderBookUpdate { PreviousUpdateID = 100, LastUpdateId = 101, Asks = [new(101, 0), new(102, 0)] },
            new BitgetOrderBookUpdate { PreviousUpdateID = 101, LastUpdateId = 102, Bids = [new(100, 1)] }));

        Assert.Equal(0, book.AskCount);
        Assert.Equal(3, book.BidCount);
        book.StopProcess();
    }

    [Fact]
    public void QuotesUpdate_KeepsTheBestLevelWhenItIsRemovedOrBettered()
    {
        var asks = new SortedDictionary<long, OrderBookEntry> { [101] = new(101, 1), [102] = new(102, 1) };

        Assert.Equal(102, OrderBook.ApplyQuotesUpdate(asks, [new(101, 0)], 101));
        Assert.Equal(100, OrderBook.ApplyQuotesUpdate(asks, [new(100, 3), new(105, 1)], 102));
        Assert.Equal(0, OrderBook.ApplyQuotesUpdate(asks, [new(100, 0), new(102, 0), new(105, 0)], 100));
    }

    [Fact]
    public void CombinedUpdates_KeepTheirOwnLevelOnASharedPrice()
    {
        var first = new BitgetOrderBookUpdate { Asks = [new(101, 1)], Bids = [new(99, 1)] };

        first.CombineUpdates(new BitgetOrderBookUpdate { Asks = [new(101, 7), new(102, 2)] });

        Assert.Equal([new OrderBookEntry(101, 1), new OrderBookEntry(102, 2)], first.Asks);
        Assert.Equal([new OrderBookEntry(99, 1)], first.Bids);
    }
}
