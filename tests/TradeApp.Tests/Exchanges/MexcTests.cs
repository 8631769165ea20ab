using System.Text;
using Google.Protobuf;
using Mexc.Protobuf;
using TradeApp.Models.TradingSystem.Exchanges.Mexc;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;

namespace TradeApp.Tests.Exchanges;

public class MexcTests
{
    /// <summary>
    /// SpanJson's UTF-8 reader is used, so what is tested is the models' SpanJson mapping.
    /// </summary>
    private static T Read<T>(string json) => SpanJson.JsonSerializer.Generic.Utf8.Deserialize<T>(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void SpotKlineRows_ReadInTheExchangeFieldOrder()
    {
        // /api/v3/klines rows: open time, open, high, low, close, volume, close time, quote volume.
        var klines = Read<MexcSpotKline[]>("""[[1700000000000,"100","102","99.5","101.5","12.5",1700000059999,"1262.5"]]""");

        // Times come as JSON numbers and prices and volumes as strings; both forms have to read
        // into the same row.
        var kline = Assert.Single(klines);
        Assert.Equal(1700000000000L, kline.OpenTime);
        Assert.Equal(100m, kline.OpenPrice);
        Assert.Equal(102m, kline.HighPrice);
        Assert.Equal(99.5m, kline.LowPrice);
        Assert.Equal(101.5m, kline.ClosePrice);
        Assert.Equal(12.5m, kline.Volume);
        Assert.Equal(1700000059999L, kline.CloseTime);
        Assert.Equal(1262.5m, kline.QuoteAssetVolume);
    }

    [Fact]
    public void SpotIncrementCoveringTheSnapshot_IsNotDroppedByTheDom_OneItHoldsIs()
    {
        // The first update after a snapshot of version 101 covers it (101..105); the DOM that
        // took that snapshot must not drop it, or every later update, one past it, is dropped too.
        var update = new MexcSpotOrderBookUpdate { FromVersion = 101, ToVersion = 105, LastUpdateId = 105 };

        // 101 is the lower edge of 101..105 and still counts as covered by this update.
        Assert.True(update.IsFirstProcessedIncrementUpdateValid(101));
        Assert.False(update.ShouldBeDroppedByDOM(101));
        // Once the DOM holds version 105, the same update adds nothing and is dropped.
        Assert.True(update.ShouldBeDroppedByDOM(105));
    }

    [Fact]
    public void SpotOrderBookSnapshot_KeepsLevelsAndUpdateId()
    {
        // /api/v3/depth: levels are [price, quantity] strings.
        var book = Read<MexcSpotOrderBookResponse>("""{"lastUpdateId":377,"bids":[["99.5","1.25"]],"asks":[["100.5","3"],["101","0.001"]]}""");

        Assert.Equal(377L, book.LastUpdateId);
        Assert.Equal(99.5m, ToDecimal(book.Bids[0].Price));
        Assert.Equal(1.25m, ToDecimal(book.Bids[0].Quantity));
        Assert.Equal(2, book.Asks.Length);
        Assert.Equal(0.001m, ToDecimal(book.Asks[1].Quantity));
    }

    [Fact]
    public void PushFrameOfDeals_ReadsTheDealsBody()
    {
        // A spot@public.aggre.deals frame as the exchange encodes it: symbol (field 3), send time (6)
        // and the deals body (field 314) holding one deal: price, quantity, trade type, time.
        var deal = Concat(Text(1, "100.5"), Text(2, "2"), Varint(3, 1), Varint(4, 1700000000000));
        // The deals body holds its deals as repeated field 1.
        var body = Bytes(1, deal);
        var frame = Concat(Text(1, "spot@public.aggre.deals.v3.api.pb@100ms@BTCUSDT"), Text(3, "BTCUSDT"), Varint(6, 1700000000005), Bytes(314, body));

        var wrapper = PushDataV3ApiWrapper.Parser.ParseFrom(frame);

        Assert.Equal(PushDataV3ApiWrapper.BodyOneofCase.PublicAggreDeals, wrapper.BodyCase);
        Assert.Equal("BTCUSDT", wrapper.Symbol);
        Assert.Equal(1700000000005L, wrapper.SendTime);
        var item = Assert.Single(wrapper.PublicAggreDeals.Deals);
        Assert.Equal("100.5", item.Price);
        Assert.Equal("2", item.Quantity);
        Assert.Equal(1, item.TradeType);
        Assert.Equal(1700000000000L, item.Time);
    }

    [Fact]
    public void TruncatedPushFrame_IsRejected()
    {
        // Three nested length-delimited fields whose prefixes count the bytes that follow.
        var frame = Bytes(314, Bytes(1, Text(1, "100.5")));
        // Cutting the last three bytes leaves length prefixes that claim more than remains, so
        // parsing throws instead of returning a partial message.
        Assert.Throws<InvalidProtocolBufferException>(() => PushDataV3ApiWrapper.Parser.ParseFrom(frame[..^3]));
    }

    /// <summary>
    /// RawDecimal keeps an integer and a count of decimals: Value 995 with Decimals 1 gives 99.5.
    /// </summary>
    private static decimal ToDecimal(Braroro.RawDecimal value) => value.Value / (decimal)Math.Pow(10, value.Decimals);

    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    /// <summary>
    /// Protobuf tag: field number shifted left 3, ORed with the wire type. Field 314 with type 2
    /// gives 2514, written as D2 13.
    /// </summary>
    private static byte[] Key(int field, int wireType) => VarintBytes(((ulong)field << 3) | (uint)wireType);

    /// <summary>
    /// Wire type 0: the tag, then the value as a varint. Values here are positive; a negative long
    /// would take ten bytes.
    /// </summary>
    private static byte[] Varint(int field, long value) => Concat(Key(field, 0), VarintBytes((ulong)value));

    /// <summary>
    /// Wire type 2: the tag, the byte length as a varint, then the bytes.
    /// </summary>
    private static byte[] Bytes(int field, byte[] value) => Concat(Key(field, 2), VarintBytes((ulong)value.Length), value);

    private static byte[] Text(int field, string value) => Bytes(field, Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Base-128 varint, low 7 bits first, high bit set on every byte but the last: 300 gives AC 02.
    /// The do-while writes a single 00 for zero.
    /// </summary>
    private static byte[] VarintBytes(ulong value)
    {
        var result = new List<byte>();
        do
        {
            var b = (byte)(value & 0x7F);
            value >>= 7;
            result.Add(value == 0 ? b : (byte)(b | 0x80));
        } while (value != 0);
        return result.ToArray();
    }
}
