/*
 * Reads one candle written as a JSON array of eight positional values: open time, open, high, low,
 * close, volume, close time and quote volume. The two times are read as integers. The other values
 * are strings parsed to decimals. After every value but the last, `SkipNextSegment` moves past the
 * separator, so the field order and count must match exactly. Only the UTF-8 reader is handled;
 * the char reader returns null, and both `Serialize` methods write nothing.
 */
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;
using SpanJson;
using Braroro.JSON;

using Braroro.Utils;
namespace TradeApp.TradingSystem.Exchanges.Mexc.JsonFormatters;

internal sealed class MexcSpotKlineArrayFormatter : ICustomJsonFormatter<MexcSpotKline>
{
    public static MexcSpotKlineArrayFormatter Default = new();
        
    public object Arguments { get; set; }

    public MexcSpotKline Deserialize(ref JsonReader<byte> reader)
    {
        // Throws if the value is not an array, before any field is read.
        reader.ReadBeginArrayOrThrow();

        //open time
        var openTime = reader.ReadInt64();
        // Moves past the comma so the next read starts at the open price.
        reader.SkipNextSegment();
        
        //open price
        var utf8StringSpan = reader.ReadUtf8StringSpan();
        var openPrice = NumericUtility.ParseDecimal(ref utf8StringSpan);
        reader.SkipNextSegment();

        //high price
        utf8StringSpan = reader.ReadUtf8StringSpan();
        var highPrice = NumericUtility.ParseDecimal(ref utf8StringSpan);
        reader.SkipNextSegment();

        //low price
        utf8StringSpan = reader.ReadUtf8StringSpan();
        var lowPrice = NumericUtility.ParseDecimal(ref utf8StringSpan);
        reader.SkipNextSegment();

        //close price
        utf8StringSpan = reader.ReadUtf8StringSpan();
        var closePrice = NumericUtility.ParseDecimal(ref utf8StringSpan);
        reader.SkipNextSegment();

        //volume
        utf8StringSpan = reader.ReadUtf8StringSpan();
        var volume = NumericUtility.ParseDecimal(ref utf8StringSpan);
        reader.SkipNextSegment();

        //close time
        var closeTime = reader.ReadInt64();
        reader.SkipNextSegment();

        //quote asset volume
        utf8StringSpan = reader.ReadUtf8StringSpan();
        // The eighth element is stored in `QuoteAssetVolume`. No skip follows it, because the next
        // token must be the closing bracket.
        var baseAssetVolume = NumericUtility.ParseDecimal(ref utf8StringSpan);

        // Throws if the array has more than eight elements.
        reader.ReadEndArrayOrThrow();

        return new MexcSpotKline
        {
            OpenTime = openTime,
            OpenPrice = openPrice,
            HighPrice = highPrice,
            LowPrice = lowPrice,
            ClosePrice = closePrice,
            Volume = volume,
            CloseTime = closeTime,
            QuoteAssetVolume = baseAssetVolume
        };
    }

    public MexcSpotKline Deserialize(ref JsonReader<char> reader) => null;

    public void Serialize(ref JsonWriter<byte> writer, MexcSpotKline value)
    {
    }

    public void Serialize(ref JsonWriter<char> writer, MexcSpotKline value)
    {
    }
}
