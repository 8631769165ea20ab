/*
 * Converts a Kucoin spot order book change into a KucoinSpotOrderBookMessageEntry that keeps the
 * price and volume as strings. The change arrives as a JSON array of strings. Both UTF-8 and
 * UTF-16 input are read with SpanJson's string-array formatters and passed to CreateModel, and
 * serialising throws NotSupportedException.
 */
using System;
using SpanJson;
using SpanJson.Formatters;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.Converters;

internal sealed class KucoinSpotOrderBookMessageEntryConverter : ICustomJsonFormatter<KucoinSpotOrderBookMessageEntry>
{
    public static KucoinSpotOrderBookMessageEntryConverter Default;

    public object Arguments { get; set; } = null!;

    public KucoinSpotOrderBookMessageEntry Deserialize(ref JsonReader<byte> reader)
        => CreateModel(SpanJson.Formatters.StringUtf8ArrayFormatter.Default!.Deserialize(ref reader)!);

    public KucoinSpotOrderBookMessageEntry Deserialize(ref JsonReader<char> reader)
        => CreateModel(SpanJson.Formatters.StringUtf16ArrayFormatter.Default!.Deserialize(ref reader)!);

    public void Serialize(ref JsonWriter<byte> writer, KucoinSpotOrderBookMessageEntry value)
        => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> writer, KucoinSpotOrderBookMessageEntry value)
        => throw new NotSupportedException();

    private static KucoinSpotOrderBookMessageEntry CreateModel(string[] values)
    {
        // Exactly three elements are required, so an array with two or four elements throws
        // InvalidOperationException.
        if (values.Length != 3)
        {
            throw new InvalidOperationException("Invalid value.");
        }

        // Only the first two strings are kept: ["1.2","3","7"] gives price "1.2" and volume "3",
        // and the third element is dropped.
        var price = values[0];
        var volume = values[1];

        return new KucoinSpotOrderBookMessageEntry(price, volume);
    }

    static KucoinSpotOrderBookMessageEntryConverter() => Default = new KucoinSpotOrderBookMessageEntryConverter();
}
