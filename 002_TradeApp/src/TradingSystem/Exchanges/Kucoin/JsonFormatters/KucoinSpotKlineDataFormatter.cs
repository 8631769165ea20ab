/*
 * Reads one Kucoin spot candle, a JSON array of strings, into KucoinSpotKlineData through the byte
 * reader; the other directions throw NotSupportedException. The fields are taken as time, open,
 * close, high, low and volume, matching the constructor's argument order, and a seventh element is
 * skipped. Any failure, including a JSON null where the array should start, yields null.
 */
using System.Globalization;
using SpanJson;
using SpanJson.Internal;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;
using Braroro.JSON;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.JsonFormatters;

internal sealed class KucoinSpotKlineDataFormatter : ICustomJsonFormatter<KucoinSpotKlineData>
{
    public static readonly NumberFormatInfo DecimalFormatInfo = new() { NumberDecimalSeparator = "." };

    public object? Arguments { get; set; }

    public KucoinSpotKlineData? Deserialize(ref JsonReader<byte> reader)
    {
        try
        {
            reader.ReadBeginArrayOrThrow();

            var spanOpenTime = reader.ReadUtf8StringSpan();

            var openTime = SpanLongFromStringConverter.Parse(in spanOpenTime);
            // Each skip between reads steps over the separator before the next element.
            reader.SkipNextSegment();

            var spanOpen = reader.ReadUtf8StringSpan();
            var open = NumericUtility.ParseDecimal(ref spanOpen);
            reader.SkipNextSegment();

            var spanClose = reader.ReadUtf8StringSpan();
            var close = NumericUtility.ParseDecimal(ref spanClose);
            reader.SkipNextSegment();

            var spanHigh = reader.ReadUtf8StringSpan();
            var high = NumericUtility.ParseDecimal(ref spanHigh);
            reader.SkipNextSegment();

            var spanLow = reader.ReadUtf8StringSpan();
            var low = NumericUtility.ParseDecimal(ref spanLow);
            reader.SkipNextSegment();

            var spanVolume = reader.ReadUtf8StringSpan();
            var volume = NumericUtility.ParseDecimal(ref spanVolume);

            // These two skips pass the last separator and the seventh element. A longer array
            // makes ReadEndArrayOrThrow throw, so the method returns null.
            reader.SkipNextSegment();
            reader.SkipNextSegment();
            reader.ReadEndArrayOrThrow();

            return new KucoinSpotKlineData(openTime, open, close, high, low, volume);
        }
        catch
        {
            return null;
        }
    }

    public KucoinSpotKlineData? Deserialize(ref JsonReader<char> reader)
    {
        throw new NotSupportedException();
    }

    public void Serialize(ref JsonWriter<byte> writer, KucoinSpotKlineData value)
    {
        throw new NotSupportedException();
    }

    public void Serialize(ref JsonWriter<char> writer, KucoinSpotKlineData value)
    {
        throw new NotSupportedException();
    }

    public static KucoinSpotKlineDataFormatter Default = new();
}
