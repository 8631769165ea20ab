/*
 * Reads one level of an OKX socket order book, a four-string array, into an OKXOrderBookEntry.
 * Only UTF-8 reading is supported; the other paths throw NotSupportedException.
 */
using System;
using SpanJson;
using Braroro.Utils;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;

namespace TradeApp.TradingSystem.Exchanges.OKX.Converters;

// Deserialize: "bids":[["40479.2","1","0","9"]...]
internal sealed class OKXSocketOrderBookEntryConverter : ICustomJsonFormatter<OKXOrderBookEntry>
{
    public static OKXSocketOrderBookEntryConverter Default = new();
    public object Arguments { get; set; }

    public OKXOrderBookEntry Deserialize(ref JsonReader<byte> reader)
    {
        reader.ReadBeginArrayOrThrow();
        var priceSpan = reader.ReadStringSpan();
        // Price goes through SpanRawDecimalConverter and quantity through NumericUtility, both
        // from raw spans.
        var price = global::Braroro.JSON.SpanRawDecimalConverter.Parse(in priceSpan);
        reader.SkipNextSegment();
        var quantitySpan = reader.ReadStringSpan();
        var quantity = NumericUtility.ParseDecimal(ref quantitySpan);
        reader.SkipNextSegment(); // 0_the liquidated order at this price level is without a crossing price order
        // The third element is read rather than skipped and, like the orders count below, is
        // discarded, so only price and quantity reach the entry. Exactly four elements are
        // required, since the closing bracket must follow the count.
        quantitySpan = reader.ReadStringSpan();
        reader.SkipNextSegment();
        quantitySpan = reader.ReadStringSpan(); // ordersCount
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
