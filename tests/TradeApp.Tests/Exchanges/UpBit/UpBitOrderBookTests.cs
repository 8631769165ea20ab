using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.UpBit;
using TradeApp.TradingSystem.Exchanges.UpBit.MarketData;

namespace TradeApp.Tests.Exchanges.UpBit;

public class UpBitOrderBookTests
{
    private static UpBitSpotOrderBook SnapshotBook()
    {
        ExchangeTestKit.EnsureExchanges();
        var book = new UpBitSpotOrderBook(new Symbol("KRW-BTC", ExchangeType.UpBit, SymbolType.Spot) { TickSize = 1m, StepSize = 1m });
        // The REST snapshot, applied before the stream's books are turned into increments.
        book.ForceUpdate(new UpBitSpotOrderBookUpdate { IsSnapshot = true, LastUpdateId = 1, Bids = [new(100, 1), new(99, 2)], Asks = [new(101, 1), new(102, 1)] });
        // Until processing starts, full books stay snapshots (see the last test).
        book.StartProcess();
        return book;
    }

    [AvaloniaFact]
    public async Task EachStreamedFullBook_BecomesTheChangesAgainstTheBookBefore()
    {
        var book = SnapshotBook();
        var full = new UpBitSpotOrderBookUpdate { IsSnapshot = true, LastUpdateId = 2, Bids = [new(99, 2), new(98, 1)], Asks = [new(101, 3), new(102, 1)] };

        // Bids: 98 is new, 100 is gone so it becomes 0, and 99 is unchanged and left out. Asks:
        // 101 goes from 1 to 3, and 102 is unchanged and left out.
        book.ConvertToIncrement(ref full);

        Assert.False(full.IsSnapshot);
        Assert.Equal([new OrderBookEntry(98, 1), new OrderBookEntry(100, 0)], full.Bids);
        Assert.Equal([new OrderBookEntry(101, 3)], full.Asks);
        // Waits until the processed book reaches the expected state.
        Assert.True(await BookDriver.PushAsync(book, () => book.BestBid == 99 && book.BidCount == 2, full));
        Assert.Equal([new OrderBookEntry(99, 2), new OrderBookEntry(98, 1)], book.Bids);
        Assert.Equal(99, book.BestBid);
        book.StopProcess();
    }

    [Fact]
    public void BeforeProcessing_AFullBookStaysASnapshot()
    {
        // Processing is never started, so there is nothing to diff against.
        var book = new UpBitSpotOrderBook(new Symbol("KRW-ETH", ExchangeType.UpBit, SymbolType.Spot));
        var full = new UpBitSpotOrderBookUpdate { IsSnapshot = true, Bids = [new(99, 2)] };

        book.ConvertToIncrement(ref full);

        Assert.True(full.IsSnapshot);
        Assert.Equal([new OrderBookEntry(99, 2)], full.Bids);
    }
}
