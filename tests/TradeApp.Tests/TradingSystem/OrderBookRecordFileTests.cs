using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Recording;

namespace TradeApp.Tests.TradingSystem;

// A recorded order book (.obrec) is read back as written: snapshots and increments with their
// sides, and auction prices (none shown is kept apart from a price); version 1 files, which have
// no entry kind, read as order book entries; a file of another kind is refused.
public class OrderBookRecordFileTests
{
    private static readonly DateTime Start = new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

    [Fact]
    public void WriteThenRead_KeepsOrderBookAndAuctionEntries()
    {
        var record = new OrderBookRecord(ExchangeType.Binance, SymbolType.Future, "BTCUSDT", Start,
        [
            OrderBookRecordEntry.ForOrderBook(TimeSpan.Zero, 10, true, [new OrderBookEntry(100, 5)], [new OrderBookEntry(101, 7), new OrderBookEntry(102, 1)]),
            OrderBookRecordEntry.ForAuctionPrice(TimeSpan.FromSeconds(1), 0),
            OrderBookRecordEntry.ForAuctionPrice(TimeSpan.FromSeconds(2), null),
            OrderBookRecordEntry.ForOrderBook(TimeSpan.FromSeconds(3), 11, false, [], [new OrderBookEntry(101, 0)]),
        ]);
        using var stream = new MemoryStream();
        OrderBookRecordFile.Write(stream, record);
        stream.Position = 0;

        var read = OrderBookRecordFile.Read(stream);

        Assert.Equal((ExchangeType.Binance, SymbolType.Future, "BTCUSDT", Start), (read.Exchange, read.SymbolType, read.SymbolName, read.StartTimeUtc));
        Assert.Equal(4, read.Entries.Count);
        Assert.Equal(record.Entries[0].Asks, read.Entries[0].Asks);
        Assert.Equal((10L, true), (read.Entries[0].UpdateId, read.Entries[0].IsSnapshot));
        Assert.Equal((OrderBookRecordEntryKind.AuctionPrice, (long?)0), (read.Entries[1].Kind, read.Entries[1].AuctionPrice));
        Assert.Null(read.Entries[2].AuctionPrice);
        Assert.Equal((TimeSpan.FromSeconds(3), 11L, false), (read.Entries[3].Elapsed, read.Entries[3].UpdateId, read.Entries[3].IsSnapshot));
        Assert.Empty(read.Entries[3].Bids);
    }

    [Fact]
    public void Read_VersionOneEntriesAreOrderBooks_AndOtherFilesAreRefused()
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(0x4352424F);
            writer.Write(1);
            writer.Write((int)ExchangeType.Bybit);
            writer.Write((int)SymbolType.Spot);
            writer.Write("ETHUSDT");
            writer.Write(Start.Ticks);
            writer.Write(1);
            writer.Write(TimeSpan.FromSeconds(4).Ticks);
            writer.Write(7L);
            writer.Write(false);
            writer.Write(1);
            writer.Write(200L);
            writer.Write(3L);
            writer.Write(0);
        }
        stream.Position = 0;

        var entry = Assert.Single(OrderBookRecordFile.Read(stream).Entries);
        Assert.Equal((OrderBookRecordEntryKind.OrderBook, 7L), (entry.Kind, entry.UpdateId));
        Assert.Equal([new OrderBookEntry(200, 3)], entry.Bids);

        Assert.Throws<InvalidDataException>(() => OrderBookRecordFile.Read(new MemoryStream(new byte[16])));
    }
}

// The auction simulation turns one book into a record: the bids shifted to cross the asks by
// CrossedLevels ticks, indicative prices above the best ask, then the original book back.
public class AuctionSimulationTests
{
    [Fact]
    public void Create_CrossesTheBookThenRestoresIt()
    {
        OrderBookEntry[] bids = [new(100, 2), new(99, 4)], asks = [new(101, 3), new(103, 1)];

        var record = AuctionSimulation.Create(ExchangeType.Binance, SymbolType.Spot, "BTCUSDT", 1, bids, asks)!;

        var crossed = record.Entries[2];
        Assert.Equal([new OrderBookEntry(105, 2), new OrderBookEntry(104, 4)], crossed.Bids);
        Assert.Equal((long?)102, record.Entries[3].AuctionPrice);
        Assert.Equal(bids, record.Entries[^3].Bids);
        Assert.Null(record.Entries[^1].AuctionPrice);
        Assert.Null(AuctionSimulation.Create(ExchangeType.Binance, SymbolType.Spot, "BTCUSDT", 1, bids, []));
    }
}
