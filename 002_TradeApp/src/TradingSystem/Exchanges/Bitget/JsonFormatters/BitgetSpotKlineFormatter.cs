/*
 * Reads one Bitget spot candle from a UTF-8 JSON array of quoted strings into a BitgetSpotKline.
 * The first element becomes a millisecond timestamp, and the next six become decimals in the order
 * open, high, low, close, volume and quote volume. The mapping is purely positional, so moving a
 * block changes which element fills which field. Only byte-based deserialization is supported; the
 * other reader and both writers throw NotSupportedException.
 */
using System;
using System.Globalization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;
using Braroro.JSON;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Bitget.JsonFormatters;

// Оптимизированный формат для получения свечей.
internal sealed class BitgetSpotKlineFormatter : ICustomJsonFormatter<BitgetSpotKline>
{
    public static readonly NumberFormatInfo DecimalFormatInfo = new()
    {
        NumberDecimalSeparator = "."
    };

    public static BitgetSpotKlineFormatter Default = new();

    public object? Arguments { get; set; }

    public BitgetSpotKline Deserialize(ref JsonReader<byte> reader)
    {
        long timestampMilliseconds;
        decimal open, high, low, close, volume, volumeQuote;

        reader.ReadBeginArrayOrThrow();
        {// Timestamp
            // The timestamp arrives as a quoted string, so it is parsed from the span rather than
            // read as a JSON number.
            var value = reader.ReadUtf8StringSpan();
            timestampMilliseconds = SpanLongFromStringConverter.Parse(in value);
            reader.SkipNextSegment();
        }
        {// Open
            var value = reader.ReadUtf8StringSpan();
            open = NumericUtility.ParseDecimal(ref value);
            reader.SkipNextSegment();
        }
        {// High
            var value = reader.ReadUtf8StringSpan();
            high = NumericUtility.ParseDecimal(ref value);
            reader.SkipNextSegment();
        }
        {// Low
            var value = reader.ReadUtf8StringSpan();
            low = NumericUtility.ParseDecimal(ref value);
            reader.SkipNextSegment();
        }
        {// Close
            var value = reader.ReadUtf8StringSpan();
            close = NumericUtility.ParseDecimal(ref value);
            reader.SkipNextSegment();
        }
        {// Volume
            var value = reader.ReadUtf8StringSpan();
            volume = NumericUtility.ParseDecimal(ref value);
            reader.SkipNextSegment();
        }
        {// volumeQuote
            var value = reader.ReadUtf8StringSpan();
            volumeQuote = NumericUtility.ParseDecimal(ref value);
            reader.SkipNextSegment();
        }
        {// usdtVolume
            // The eighth element is read and discarded so that the reader is past it before
            // ReadEndArrayOrThrow. It is the only element with no SkipNextSegment after it, and
            // any further element makes the end check throw.
            var value = reader.ReadUtf8StringSpan();
        }
        reader.ReadEndArrayOrThrow();

        return new BitgetSpotKline(timestampMilliseconds, open, high, low, close, volume, volumeQuote);
    }

    public BitgetSpotKline Deserialize(ref JsonReader<char> _) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<byte> _, BitgetSpotKline __) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> _, BitgetSpotKline __) => throw new NotSupportedException();
}
