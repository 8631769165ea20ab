/*
 * Parses one Gate.io order book level from UTF-8 JSON into a GateIoOrderBookEntry. The level must
 * be a two-element array of quoted decimals; for ["10.25","4"] the result has price 10.25 and
 * volume 4. The UTF-16 overload and both Serialize overloads throw NotSupportedException.
 */
using System;
using SpanJson;
using SpanJson.Formatters;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Converters;

internal sealed class GateIoOrderbookEntryConverter : ICustomJsonFormatter<GateIoOrderBookEntry>
{
    public static GateIoOrderbookEntryConverter Default;
    public object Arguments { get; set; } = null!;

    public GateIoOrderBookEntry Deserialize(ref JsonReader<byte> reader)
    {
        reader.ReadBeginArrayOrThrow();
        var span = reader.ReadStringSpan();
        var price = NumericUtility.ParseDecimal(ref span);
        // Moves past the comma separating price and volume.
        reader.SkipNextSegment();
        span = reader.ReadStringSpan();
        var volume = NumericUtility.ParseDecimal(ref span);
        // The array must end here, otherwise this call throws.
        reader.ReadEndArrayOrThrow();

        return new GateIoOrderBookEntry(price, volume);
    }

    public GateIoOrderBookEntry Deserialize(ref JsonReader<char> reader) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<byte> writer, GateIoOrderBookEntry value) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> writer, GateIoOrderBookEntry value) => throw new NotSupportedException();

    static GateIoOrderbookEntryConverter() => Default = new GateIoOrderbookEntryConverter();
}
