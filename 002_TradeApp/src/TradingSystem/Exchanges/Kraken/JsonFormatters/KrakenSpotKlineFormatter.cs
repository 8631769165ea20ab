/*
 * Reads Kraken spot OHLC responses from UTF-8 bytes straight into KrakenSpotKlines through
 * SpanJson. Only the byte-reader Deserialize is implemented; serializing and char-based reading
 * throw NotSupportedException. The reader walks the top-level object, skips the "last" member and
 * reads every other member as an array of kline arrays, converting times to milliseconds and
 * prices to decimals.
 */
using System;
using SpanJson;
using Braroro.Utils;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Spot;

namespace TradeApp.TradingSystem.Exchanges.Kraken.JsonFormatters;

/// <summary>
/// Custom JSON formatter for Kraken Spot kline response.
/// Deserializes directly from byte[] body without intermediate strings.
/// </summary>
internal sealed class KrakenSpotKlineFormatter : ICustomJsonFormatter<KrakenSpotKlines>
{
    /// <summary>
    /// The formatter holds no per-call state, so this single instance can be reused.
    /// </summary>
    public static readonly KrakenSpotKlineFormatter Default = new();

    public object Arguments { get; set; }

    public void Serialize(ref JsonWriter<byte> writer, KrakenSpotKlines value)
    {
        throw new NotSupportedException();
    }

    public KrakenSpotKlines Deserialize(ref JsonReader<byte> reader)
    {
        // A JSON null body yields null rather than an empty result.
        if (reader.ReadIsNull())
            return null;

        var result = new KrakenSpotKlines();

        try
        {
            reader.ReadBeginObjectOrThrow();
            int count = 0;
            // The count argument lets the reader consume the comma between members after the first
            // one.
            while (!reader.TryReadIsEndObjectOrValueSeparator(ref count))
            {
                var name = reader.ReadEscapedNameSpan();

                // Any member other than "last" is assumed to be the kline array, so a non-array
                // value makes ReadBeginArrayOrThrow throw.
                if (name.SequenceEqual("last"u8))
                {
                    reader.SkipNextSegment();
                    continue;
                }

                ReadKlines(ref reader, result);
            }
        }
        catch (JsonParserException)
        {
            // Parse errors reach the caller, whereas the trades formatter turns them into null.
            throw;
        }

        return result;
    }

    public void Serialize(ref JsonWriter<char> writer, KrakenSpotKlines value)
    {
        throw new NotSupportedException();
    }

    public KrakenSpotKlines Deserialize(ref JsonReader<char> reader)
    {
        throw new NotSupportedException();
    }

    static void ReadKlines(ref JsonReader<byte> reader, KrakenSpotKlines result)
    {
        reader.ReadBeginArrayOrThrow();
        int count = 0;

        while (!reader.TryReadIsEndArrayOrValueSeparator(ref count))
        {
            // Kline array: [time, open, high, low, close, vwap, volume, count]
            reader.ReadBeginArrayOrThrow();
            // Time is read as an integer number of seconds; the price and volume fields that
            // follow are JSON strings parsed by NumericUtility.ParseDecimal.
            long time = reader.ReadInt64();

            reader.SkipNextSegment();
            var openSpan = reader.ReadUtf8StringSpan();
            decimal open = NumericUtility.ParseDecimal(ref openSpan);

            reader.SkipNextSegment();
            var highSpan = reader.ReadUtf8StringSpan();
            decimal high = NumericUtility.ParseDecimal(ref highSpan);

            reader.SkipNextSegment();
            var lowSpan = reader.ReadUtf8StringSpan();
            decimal low = NumericUtility.ParseDecimal(ref lowSpan);

            reader.SkipNextSegment();
            var closeSpan = reader.ReadUtf8StringSpan();
            decimal close = NumericUtility.ParseDecimal(ref closeSpan);

            reader.SkipNextSegment();
            // Read only to move the reader past this element; the value is not kept.
            _ = reader.ReadUtf8StringSpan(); // VWAP

            reader.SkipNextSegment();
            var volumeSpan = reader.ReadUtf8StringSpan();
            decimal volume = NumericUtility.ParseDecimal(ref volumeSpan);

            reader.SkipNextSegment();
            _ = reader.ReadInt32(); // trade count

            // An entry with more than eight elements throws here instead of being skipped.
            reader.ReadEndArrayOrThrow();

            // Seconds to milliseconds, so 1700000000 becomes 1700000000000.
            long timeMilliseconds = time * 1000;
            result.Klines.Add(new KrakenSpotKline(timeMilliseconds, open, high, low, close, volume));
        }
    }
}
