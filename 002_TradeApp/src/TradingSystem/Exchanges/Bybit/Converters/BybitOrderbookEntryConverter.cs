/*
 * Reads one Bybit order book level from UTF-8 JSON into a BybitOrderbookEntry. The level is a
 * two-element array of quoted numbers, so ["25.5","0.3"] gives price 25.5 and volume 0.3. UTF-16
 * reading and all writing throw NotSupportedException.
 */
using System;
using SpanJson;
using SpanJson.Formatters;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Bybit.Converters;

internal sealed class BybitOrderbookEntryConverter : ICustomJsonFormatter<BybitOrderbookEntry>
{
    public static BybitOrderbookEntryConverter Default;
    public object Arguments { get; set; } = null!;

    public BybitOrderbookEntry Deserialize(ref JsonReader<byte> reader)
    {
        reader.ReadBeginArrayOrThrow();
        var span = reader.ReadStringSpan();
        var price = NumericUtility.ParseDecimal(ref span);
        // Steps over the comma, so the next read starts on the volume string.
        reader.SkipNextSegment();
        span = reader.ReadStringSpan();
        var volume = NumericUtility.ParseDecimal(ref span);
        // Throws unless the array closes right after the volume, so a level with a third element
        // fails instead of being cut short.
        reader.ReadEndArrayOrThrow();

        return new BybitOrderbookEntry(price, volume);
    }

    public BybitOrderbookEntry Deserialize(ref JsonReader<char> reader) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<byte> writer, BybitOrderbookEntry value) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> writer, BybitOrderbookEntry value) => throw new NotSupportedException();

    static BybitOrderbookEntryConverter() => Default = new BybitOrderbookEntryConverter();
}
