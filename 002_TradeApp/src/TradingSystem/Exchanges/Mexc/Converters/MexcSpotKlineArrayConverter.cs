/*
 * Reads one MEXC spot kline, sent as a JSON array, into a MexcSpotKline through SpanJson, and only
 * the UTF-8 read path does any work. The two times are read as JSON numbers and the six price and
 * volume fields as strings parsed with NumericUtility, one element after another in a fixed order.
 */
using SpanJson;
using Braroro.Utils;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;

namespace TradeApp.TradingSystem.Exchanges.Mexc.Converters;

/// <summary>
/// Конвертер для MEXC klines формата [timestamp, open, high, low, close, volume, timestamp, quote_volume]
/// </summary>
internal sealed class MexcSpotKlineArrayConverter : ICustomJsonFormatter<MexcSpotKline>
{
    public static MexcSpotKlineArrayConverter Default = new();
    public object Arguments { get; set; }

    public MexcSpotKline Deserialize(ref JsonReader<byte> reader)
    {
        // Any failure, such as a missing element, a non-numeric time, or an extra element before
        // the closing bracket, is swallowed and yields null instead of a kline, so callers must
        // cope with null entries.
        try
        {
            reader.ReadBeginArrayOrThrow();
            var openTime = reader.ReadInt64();
            // Each skip between reads moves past the separator so the next read lands on the
            // following element; the element count and order must match exactly.
            reader.SkipNextSegment();
            
            var open = NumericUtility.ParseDecimal(reader.ReadString());
            reader.SkipNextSegment();
            
            var high = NumericUtility.ParseDecimal(reader.ReadString());
            reader.SkipNextSegment();
            
            var low = NumericUtility.ParseDecimal(reader.ReadString());
            reader.SkipNextSegment();
            
            var close = NumericUtility.ParseDecimal(reader.ReadString());
            reader.SkipNextSegment();
            
            var volume = NumericUtility.ParseDecimal(reader.ReadString());
            reader.SkipNextSegment();

            var closeTime = reader.ReadInt64();
            reader.SkipNextSegment();

            var quoteAssetVolume = NumericUtility.ParseDecimal(reader.ReadString());

            reader.ReadEndArrayOrThrow();

            return new MexcSpotKline
            {
                OpenTime = openTime,
                OpenPrice = open,
                HighPrice = high,
                LowPrice = low,
                ClosePrice = close,
                Volume = volume,
                CloseTime = closeTime,
                QuoteAssetVolume = quoteAssetVolume
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The UTF-16 overload always returns null, and both Serialize overloads write nothing.
    /// </summary>
    public MexcSpotKline Deserialize(ref JsonReader<char> reader)
    {
        // Не используется, так как MEXC возвращает byte[]
        return null;
    }

    public void Serialize(ref JsonWriter<byte> writer, MexcSpotKline value)
    {
        // Не реализуется, так как мы только читаем данные
    }

    public void Serialize(ref JsonWriter<char> writer, MexcSpotKline value)
    {
        // Не реализуется, так как мы только читаем данные
    }
}
