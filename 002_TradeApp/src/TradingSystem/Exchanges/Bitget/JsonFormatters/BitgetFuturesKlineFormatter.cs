/*
 * Reads one Bitget futures candle from a UTF-8 JSON array of quoted strings into a
 * BitgetFuturesKline, with no intermediate objects. The first element is parsed as a millisecond
 * timestamp and the next six as decimals. Values are taken purely by position, so the order of the
 * blocks below fixes which element becomes which field. Only byte-based deserialization is
 * implemented; the char reader and both writers throw NotSupportedException.
 */
using System;
using System.Globalization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;
using Braroro.JSON;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Bitget.JsonFormatters;

// Оптимизированный формат для получения свечей.
internal sealed class BitgetFuturesKlineFormatter : ICustomJsonFormatter<BitgetFuturesKline>
{
    public static readonly NumberFormatInfo DecimalFormatInfo = new()
    {
        NumberDecimalSeparator = "."
    };

    public static BitgetFuturesKlineFormatter Default = new();

    public object? Arguments { get; set; }

    public BitgetFuturesKline Deserialize(ref JsonReader<byte> reader)
    {
        long timestampMilliseconds;
        decimal open, close, high, low, volumeBase, volumeQuote;

        // Throws unless the value is an array. Every element must be a JSON string, since each one
        // is read as a UTF-8 string span.
        reader.ReadBeginArrayOrThrow();
        {// Timestamp
            var value = reader.ReadUtf8StringSpan();
            timestampMilliseconds = SpanLongFromStringConverter.Parse(in value);
            reader.SkipNextSegment();
        }
        {// Open
            var value = reader.ReadUtf8StringSpan();
            open = NumericUtility.ParseDecimal(ref value);
            reader.SkipNextSegment();
        }
        {// Close
            var value = reader.ReadUtf8StringSpan();
            close = NumericUtility.ParseDecimal(ref value);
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
        {// Volume
            var value = reader.ReadUtf8StringSpan();
            volumeBase = NumericUtility.ParseDecimal(ref value);
            reader.SkipNextSegment();
        }
        {// volumeQuote, usdtVolume
            // The seventh element is the last one read, so no SkipNextSegment follows it. The
            // array must close right after it, or ReadEndArrayOrThrow throws.
            var value = reader.ReadUtf8StringSpan();
            volumeQuote = NumericUtility.ParseDecimal(ref value);
        }
        reader.ReadEndArrayOrThrow();

        return new BitgetFuturesKline(timestampMilliseconds, open, close, high, low, volumeBase, volumeQuote);
    }

    public BitgetFuturesKline Deserialize(ref JsonReader<char> _) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<byte> _, BitgetFuturesKline __) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> _, BitgetFuturesKline __) => throw new NotSupportedException();
}
