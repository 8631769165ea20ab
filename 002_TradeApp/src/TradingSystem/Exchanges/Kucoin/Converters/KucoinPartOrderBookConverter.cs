/*
 * Parses one Kucoin spot order book level from UTF-8 JSON into a KucoinPartOrderBookEntry. The
 * level must be a two-element array of quoted decimals; for ["3.1","0.75"] the result has price
 * 3.1 and volume 0.75. UTF-16 reading and serialising throw NotSupportedException.
 */
using System;
using SpanJson;
using SpanJson.Formatters;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.Converters;

internal sealed class KucoinPartOrderBookConverter : ICustomJsonFormatter<KucoinPartOrderBookEntry>
{
    public static readonly KucoinPartOrderBookConverter Default;
    public object Arguments { get; set; } = null!;

    public KucoinPartOrderBookEntry Deserialize(ref JsonReader<byte> reader)
    {
        reader.ReadBeginArrayOrThrow();
        var span = reader.ReadStringSpan();
        var price = NumericUtility.ParseDecimal(ref span);
        // Skips the comma so the following read is positioned on the volume string.
        reader.SkipNextSegment();
        span = reader.ReadStringSpan();
        var volume = NumericUtility.ParseDecimal(ref span);
        // Fails with an exception if anything other than the closing bracket follows the volume.
        reader.ReadEndArrayOrThrow();

        return new KucoinPartOrderBookEntry(price, volume);
    }

    public KucoinPartOrderBookEntry Deserialize(ref JsonReader<char> reader) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<byte> writer, KucoinPartOrderBookEntry value) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> writer, KucoinPartOrderBookEntry value) => throw new NotSupportedException();

    static KucoinPartOrderBookConverter() => Default = new KucoinPartOrderBookConverter();
}
