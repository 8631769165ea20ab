using System.Text;
using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Kraken;
using TradeApp.TradingSystem.Exchanges.Kraken.MarketData;

namespace TradeApp.Tests.Exchanges.Kraken;

public class KrakenOrderBookTests
{
    // Levels as the exchange sends them (price precision 1, quantity precision 8); the checksum text is
    // each top-10 ask then bid, price and quantity without the dot and without leading zeros.
    private const string ChecksumText = "452852" + "100000" + "452864" + "154571953" + "452835" + "50000000" + "452813" + "200000";

    private static KrakenSpotOrderBook SnapshotBook(int depth)
    {
        ExchangeTestKit.EnsureExchanges();
        // A tick of 0.1 and a step of 0.00000001 make 452852 stand for 45285.2 and 100000 for
        // 0.001.
        var symbol = new Symbol("XBT/USD", ExchangeType.Kraken, SymbolType.Spot) { TickSize = 0.1m, StepSize = 0.00000001m };
        var book = new KrakenSpotOrderBook(symbol, depth);
        book.ForceUpdate(new KrakenSpotOrderBookUpdate
        {
            IsSnapshot = true,
            Asks = [new(452852, 100000), new(452864, 154571953)],
            Bids = [new(452835, 50000000), new(452813, 200000)],
        });
        return book;
    }

    // The book checks one increment in 21 within two seconds, so a run of 21 is always checked.
    private static KrakenSpotOrderBookUpdate[] Increments(uint checksum) =>
        Enumerable.Range(1, 21).Select(i => new KrakenSpotOrderBookUpdate { LastUpdateId = i, Checksum = checksum }).ToArray();

    [AvaloniaFact]
    public async Task IncrementsCarryingTheExchangesCrc32_KeepTheBook()
    {
        var book = SnapshotBook(10);

        // A sequence of 21 means every increment was applied, so none failed its check.
        Assert.True(await BookDriver.PushAsync(book, () => book.LastSequenceNumber == 21, Increments(Crc32(ChecksumText))));

        Assert.Equal(2, book.AskCount);
        Assert.Equal(452835, book.BestBid);
        book.StopProcess();
    }

    [AvaloniaFact]
    public async Task ChecksumMismatch_ClearsTheBookForAResync()
    {
        var book = SnapshotBook(10);

        // XOR with 1 flips the lowest bit, so the checksum can never match.
        Assert.True(await BookDriver.PushAsync(book, () => book.AskCount == 0 && book.BidCount == 0, Increments(Crc32(ChecksumText) ^ 1)));
    }

    [AvaloniaFact]
    public async Task LevelsBeyondTheSubscribedDepth_AreTrimmed()
    {
        var book = SnapshotBook(2);

        // With depth 2, the better levels 452850 and 452840 push out 452864 and 452813.
        Assert.True(await BookDriver.PushAsync(book, () => book.BestBid == 452840 && book.BidCount == 2,
            new KrakenSpotOrderBookUpdate { LastUpdateId = 1, Asks = [new(452850, 1)], Bids = [new(452840, 1)] }));

        Assert.Equal([new OrderBookEntry(452850, 1), new OrderBookEntry(452852, 100000)], book.Asks);
        Assert.Equal([new OrderBookEntry(452840, 1), new OrderBookEntry(452835, 50000000)], book.Bids);
        book.StopProcess();
    }

    /// <summary>
    /// CRC-32 with the reflected polynomial 0xEDB88320, all-ones start and final complement, the
    /// same as zlib's.
    /// </summary>
    private static uint Crc32(string text)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in Encoding.ASCII.GetBytes(text))
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc;
    }
}
