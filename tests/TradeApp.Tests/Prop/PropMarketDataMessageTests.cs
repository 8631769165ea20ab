using System.IO.Compression;
using System.Text;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure.Protocol;
using TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData;
using TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History;

namespace TradeApp.Tests.Prop;

public class PropMarketDataMessageTests
{
    private static byte[] Write(Action<BinaryWriter> body)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            body(writer);
        return stream.ToArray();
    }

    /// <summary>A market data message 101 carrying a security (ticker) row: bid, ask and last fields (bits 0, 2, 4).</summary>
    private static byte[] Ticker(byte dataType, long sequence, long bid, long ask, long last) => Write(w =>
    {
        w.Write((byte)101);
        w.Write(dataType);
        PropSignedLeb128.Write(w, 7);
        PropSignedLeb128.Write(w, sequence);
        // An int literal, so the mask is written as 4 little-endian bytes.
        w.Write(0b10101);
        PropSignedLeb128.Write(w, bid);
        PropSignedLeb128.Write(w, ask);
        PropSignedLeb128.Write(w, last);
    });

    [Fact]
    public void Tickers_SnapshotThenDeltas_AccumulateAndResyncOnGap()
    {
        var decoder = new PropTickersDecoder(7);

        // A delta (type 1) before any snapshot is not applied.
        Assert.Equal(PropSecurityDecodeStatus.WaitingForSnapshot, decoder.Decode(Ticker(1, 1, 1, 1, 1)).Status);

        var snapshot = decoder.Decode(Ticker(4, 10, 1000, 1002, 1001));
        Assert.True(snapshot.IsApplied);
        Assert.Equal((1000, 1002, 1001), (snapshot.BidPrice, snapshot.AskPrice, snapshot.LastPrice));

        // Deltas add to the last values: 1000-1=999, 1002+1=1003, 1001+2=1003.
        var delta = decoder.Decode(Ticker(1, 11, -1, 1, 2));
        Assert.Equal((999, 1003, 1003), (delta.BidPrice, delta.AskPrice, delta.LastPrice));

        // Sequence 13 after 11 skips 12, so the decoder asks for a resync.
        Assert.True(decoder.Decode(Ticker(1, 13, 1, 1, 1)).RequiresResynchronization);
        // After a gap, deltas are held back until the next snapshot.
        Assert.Equal(PropSecurityDecodeStatus.WaitingForSnapshot, decoder.Decode(Ticker(1, 14, 1, 1, 1)).Status);
    }

    [Fact]
    public void Tickers_UnknownFieldFlag_IsRejected()
    {
        var frame = Ticker(4, 1, 1, 1, 1);
        frame[4 + 3] = 0x40; // sets bit 30 of the presence mask (header is 101, 4, 7, 1)

        Assert.Throws<InvalidDataException>(() => new PropTickersDecoder(7).Decode(frame));
    }

    /// <summary>A market data message 101 of instrument 7: header, then the fields the body writes.</summary>
    private static byte[] Message(byte dataType, long sequence, Action<BinaryWriter> body) => Write(w =>
    {
        w.Write((byte)101);
        w.Write(dataType);
        PropSignedLeb128.Write(w, 7);
        PropSignedLeb128.Write(w, sequence);
        body(w);
    });

    /// <summary>One side of a depth message: the count, then price delta and size per level.</summary>
    private static void Side(BinaryWriter w, params (long PriceDelta, long Size)[] levels)
    {
        // The level count is itself signed LEB128; zero gives an empty side.
        PropSignedLeb128.Write(w, levels.Length);
        foreach (var (priceDelta, size) in levels)
        {
            PropSignedLeb128.Write(w, priceDelta);
            PropSignedLeb128.Write(w, size);
        }
    }

    [Fact]
    public void OrderBook_SnapshotReplacesTheBook_IncrementsChangeAndRemoveLevels_AGapWaitsForASnapshot()
    {
        var decoder = new PropOrderBookDecoder(7);
        // An increment (type 2) before a snapshot is not applied.
        Assert.Equal(PropMarketDepthDecodeStatus.WaitingForSnapshot, decoder.Decode(Message(2, 1, w => { Side(w); Side(w); })).Status);

        // Prices run on per side as deltas: bids 100 and 98, asks 101 and 103.
        var snapshot = decoder.Decode(Message(5, 10, w => { Side(w, (98, 4), (2, 5)); Side(w, (103, 1), (-2, 2)); }));
        // Bids are read as 98 then 98+2=100 and come back best first; asks 103 then 103-2=101,
        // lowest first.
        Assert.Equal([(100L, 5L), (98L, 4L)], snapshot.Bids.Select(l => (l.RawPrice, l.Size)));
        Assert.Equal([(101L, 2L), (103L, 1L)], snapshot.Asks.Select(l => (l.RawPrice, l.Size)));

        // The running ask price goes on from 101: 101 is removed, 102 is added.
        var increment = decoder.Decode(Message(2, 11, w => { Side(w); Side(w, (0, 0), (1, 6)); }));
        Assert.Equal([(101L, 0L), (102L, 6L)], increment.Asks.Select(l => (l.RawPrice, l.Size)));
        // A side with no levels yields no changes for it.
        Assert.Empty(increment.Bids);

        // A negative level size is rejected.
        Assert.Throws<InvalidDataException>(() => decoder.Decode(Message(2, 12, w => { Side(w, (1, -1)); Side(w); })));
        // The message after the rejected one is reported as needing a resync.
        Assert.True(decoder.Decode(Message(2, 13, w => { Side(w); Side(w); })).RequiresResynchronization);
        // A new snapshot replaces the whole book, so the earlier asks are gone.
        var again = decoder.Decode(Message(5, 20, w => { Side(w, (99, 1)); Side(w); }));
        Assert.Equal([(99L, 1L)], again.Bids.Select(l => (l.RawPrice, l.Size)));
        Assert.Empty(again.Asks);
    }

    [Fact]
    public void Trades_SnapshotThenDeltas_PriceAndIdAccumulate_SizeIsAbsolute()
    {
        var decoder = new PropTradeDecoder(7);
        // Presence mask: bit 0 buy, then time, price, size and trade id (bits 1 to 4).
        var first = decoder.Decode(Message(6, 5, w => { w.Write((byte)0b11111); foreach (var v in new long[] { 1000, 25050, 3, 70 }) PropSignedLeb128.Write(w, v); }));
        Assert.Equal((true, 1000L, 25050L, 3L, true), (first.IsSnapshot, first.Time.Ticks, first.RawPrice, first.Size, first.IsBuy));

        // Buy bit and id left out: time 1000+10=1010, price 25050-2=25048, while the size 4 is
        // taken as is.
        var next = decoder.Decode(Message(3, 6, w => { w.Write((byte)0b01110); foreach (var v in new long[] { 10, -2, 4 }) PropSignedLeb128.Write(w, v); }));
        Assert.Equal((1010L, 25048L, 4L, false), (next.Time.Ticks, next.RawPrice, next.Size, next.IsBuy));

        Assert.Throws<InvalidDataException>(() => decoder.Decode(Message(3, 7, w => { w.Write((byte)0b00100); PropSignedLeb128.Write(w, 1); w.Write((byte)0); })));
        // Sequence 9 after 7 skips 8.
        Assert.Equal(PropTickDecodeStatus.SequenceGap, decoder.Decode(Message(3, 9, w => w.Write((byte)0))).Status);
        Assert.Equal(PropTickDecodeStatus.WaitingForSnapshot, decoder.Decode(Message(3, 10, w => w.Write((byte)0))).Status);
    }

    [Fact]
    public void History_GzippedBarsResult_IsUnpackedAndReadAsDeltas()
    {
        var bars = Write(w =>
        {
            w.Write(0.5d);
            // Each value is a delta from the one before it, across bars: open 10, high 10+2=12,
            // low 12-3=9, close 9+2=11; the next bar's time is 1000+60=1060 and its open 11+1=12.
            foreach (var (time, open, high, low, close) in new[] { (1000L, 10, 2, -3, 2), (60L, 1, 0, 0, 0) })
            {
                PropSignedLeb128.Write(w, time);
                foreach (var v in new[] { open, high, low, close, 0, 0, 5, 0 })
                    PropSignedLeb128.Write(w, v);
            }
        });
        using var packed = new MemoryStream();
        // The gzip stream is disposed before packed.Length is read so its footer is written.
        using (var gzip = new GZipStream(packed, CompressionLevel.Fastest, leaveOpen: true))
            gzip.Write(bars);
        var message = Write(w =>
        {
            w.Write((byte)101);
            w.Write(1);
            w.Write("req-1");
            w.Write(false);
            w.Write(false);
            w.Write(1);
            w.Write(1);
            w.Write(false);
            w.Write("20260101");
            w.Write("h");
            // The compressed data is preceded by its byte count as a 4-byte int.
            w.Write((int)packed.Length);
            w.Write(packed.ToArray());
        });

        // Type byte 101 is read as a data result here, while 100 is read as a login result.
        var result = Assert.IsType<PropBraroroHistoryServerMsgGetDataResult>(PropBraroroHistoryMsgReader.Read(message));
        Assert.Equal("req-1", result.RequestID);

        using var reader = new PropBraroroHistoryBarReader(result.Data);
        Assert.True(reader.Read());
        Assert.Equal((1000L, 10, 12, 9, 11), (reader.LastItem.Time.Ticks, reader.LastItem.Open, reader.LastItem.High, reader.LastItem.Low, reader.LastItem.Close));
        Assert.True(reader.Read());
        Assert.Equal((1060L, 12, 12), (reader.LastItem.Time.Ticks, reader.LastItem.Open, reader.LastItem.Close));
        Assert.Equal(0.5d, reader.LastItem.Step);
        Assert.False(reader.Read());
    }

    [Fact]
    public void History_LoginResult_IsRead()
    {
        var message = Write(w => { w.Write((byte)100); w.Write(false); w.Write("expired"); });

        var result = Assert.IsType<PropBraroroHistoryServerMsgLoginResult>(PropBraroroHistoryMsgReader.Read(message));
        Assert.False(result.IsValid);
        Assert.Equal("expired", result.Message);
    }
}
