/*
 * Reads one MEXC spot order-book level, a two-string JSON array, into a MexcSpotOrderBookEntry.
 * Only UTF-8 reading is supported; every other path throws NotSupportedException.
 */
using System;
using SpanJson;
using Braroro.Utils;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;

namespace TradeApp.TradingSystem.Exchanges.Mexc.Converters;

/// <summary>
/// Конвертер для массива данных в формате [price, quantity] для MEXC orderbook
/// </summary>
internal sealed class MexcSpotOrderbookEntryConverter : ICustomJsonFormatter<MexcSpotOrderBookEntry>
{
    public static MexcSpotOrderbookEntryConverter Default = new();
    public object Arguments { get; set; }

    public MexcSpotOrderBookEntry Deserialize(ref JsonReader<byte> reader)
    {
        reader.ReadBeginArrayOrThrow();
        // Both values are parsed straight from the raw string span without building a string, and
        // the skip moves past the separator to the quantity.
        var priceSpan = reader.ReadStringSpan();
        var price = NumericUtility.ParseDecimal(ref priceSpan);
        reader.SkipNextSegment();
        
        var quantitySpan = reader.ReadStringSpan();
        var quantity = NumericUtility.ParseDecimal(ref quantitySpan);
        
        // An array with more than two elements throws here, because the closing bracket must
        // follow the quantity.
        reader.ReadEndArrayOrThrow();

        return new MexcSpotOrderBookEntry(price, quantity);
    }

    public MexcSpotOrderBookEntry Deserialize(ref JsonReader<char> reader)
        => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<byte> writer, MexcSpotOrderBookEntry value)
        => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> writer, MexcSpotOrderBookEntry value)
        => throw new NotSupportedException();
}
