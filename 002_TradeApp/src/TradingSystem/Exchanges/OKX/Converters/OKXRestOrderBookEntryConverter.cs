/*
 * Reads one level of an OKX REST order book, a four-string array, into an OKXOrderBookEntry that
 * keeps only price and quantity. Only UTF-8 reading is supported; the other paths throw.
 */
using System;
using SpanJson;
using Braroro.Utils;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

namespace TradeApp.TradingSystem.Exchanges.OKX.Converters;

// Deserialize: {"bids":[["1335.45","28.1079","0","32"],...]}
internal sealed class OKXRestOrderBookEntryConverter : ICustomJsonFormatter<OKXOrderBookEntry>
{
    public static OKXRestOrderBookEntryConverter Default = new();
    public object Arguments { get; set; }

    public OKXOrderBookEntry Deserialize(ref JsonReader<byte> reader)
    {
        reader.ReadBeginArrayOrThrow();
        var priceSpan = reader.ReadStringSpan();
        // The price is parsed with SpanRawDecimalConverter and the quantity with NumericUtility,
        // both from raw spans.
        var price = global::Braroro.JSON.SpanRawDecimalConverter.Parse(in priceSpan);
        reader.SkipNextSegment();
        var quantitySpan = reader.ReadStringSpan();
        var quantity = NumericUtility.ParseDecimal(ref quantitySpan);
        reader.SkipNextSegment();
        reader.SkipNextSegment(); // 0_the liquidated order at this price level is without a crossing price order
        // After the quantity, the skips step past a separator, the third element and another
        // separator, so the fourth element is read and discarded, and the closing bracket must
        // follow it.
        reader.SkipNextSegment();
        quantitySpan = reader.ReadStringSpan();
        reader.ReadEndArrayOrThrow();

        return new OKXOrderBookEntry(price, quantity);
    }

    public OKXOrderBookEntry Deserialize(ref JsonReader<char> reader)
        => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<byte> writer, OKXOrderBookEntry value)
        => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> writer, OKXOrderBookEntry value)
        => throw new NotSupportedException();
}
