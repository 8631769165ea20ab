/*
 * Parses a Kucoin futures order-book change into a KucoinFuturesOrderBookChange. The change
 * arrives as one comma-separated JSON string of price, side and quantity. Only byte input is
 * supported.
 */
using SpanJson;
using SpanJson.Internal;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures;
using Braroro;
using Braroro.Enums;
using Braroro.JSON;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.JsonFormatters;

internal sealed class KucoinFuturesOrderBookChangeFormatter :
    ICustomJsonFormatter<KucoinFuturesOrderBookChange>
{
    public static readonly KucoinFuturesOrderBookChangeFormatter Default = new();
    public object? Arguments { get; set; }

    public KucoinFuturesOrderBookChange Deserialize(
        ref JsonReader<byte> reader)
    {
        var utf8StringSpan = reader.ReadUtf8StringSpan();

        // The text must hold at least two commas. With fewer, IndexOf gives -1 and the slice
        // throws, and nothing here catches it.
        var idx = utf8StringSpan.IndexOf((byte)',');
        var needPart = utf8StringSpan[..idx];
        utf8StringSpan = utf8StringSpan[(idx + 1)..];

        var idx2 = utf8StringSpan.IndexOf((byte)',');

        var sideSpan = utf8StringSpan[..idx2];

        utf8StringSpan = utf8StringSpan[(idx2 + 1)..];
        var price = SpanRawDecimalConverter.Parse(needPart);
        var quantity = NumericUtility.ParseDecimal(ref utf8StringSpan);

        // Side is chosen by length alone: four bytes means Sell, anything else Buy. For example,
        // "3988.5,sell,12" gives price 3988.5, side Sell and quantity 12.
        var side = sideSpan.Length == 4 ? OrderSide.Sell : OrderSide.Buy;

        return new KucoinFuturesOrderBookChange(price, quantity, side);
    }

    public void Serialize(ref JsonWriter<byte> writer,
        KucoinFuturesOrderBookChange value)
    {
        throw new NotSupportedException();
    }

    public void Serialize(ref JsonWriter<char> writer,
        KucoinFuturesOrderBookChange value)
    {
        throw new NotSupportedException();
    }

    public KucoinFuturesOrderBookChange Deserialize(
        ref JsonReader<char> reader)
    {
        throw new NotSupportedException();
    }
}
