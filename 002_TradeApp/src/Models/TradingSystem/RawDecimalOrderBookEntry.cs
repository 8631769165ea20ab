/*
 * Turns one order book entry, written as a JSON array of exactly three elements, into a price and
 * quantity pair. The array's first and third elements must be strings. The reader is passed by
 * ref, so the caller's reader ends up just past the array.
 */
using SpanJson;
using Braroro;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem;

internal readonly struct RawDecimalOrderBookEntry
{
    public RawDecimalOrderBookEntry(RawDecimal price, RawDecimal quantity)
    {
        Price = price;
        Quantity = quantity;
    }

    public RawDecimal Price { get; }
    public RawDecimal Quantity { get; }

    internal static RawDecimalOrderBookEntry ReadEntry(ref JsonReader<byte> reader)
    {
        reader.ReadBeginArrayOrThrow();

        ReadOnlySpan<byte> priceSpan = reader.ReadUtf8StringSpan();
        var price = SpanRawDecimalConverter.Parse(in priceSpan);

        // The middle element is skipped unread, so its value and type do not matter.
        reader.SkipNextSegment();

        ReadOnlySpan<byte> quantitySpan = reader.ReadUtf8StringSpan();
        var quantity = SpanRawDecimalConverter.Parse(in quantitySpan);

        reader.ReadEndArrayOrThrow();

        return new RawDecimalOrderBookEntry(price, quantity);
    }
}
