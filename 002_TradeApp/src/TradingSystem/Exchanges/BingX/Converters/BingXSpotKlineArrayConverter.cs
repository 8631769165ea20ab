/*
 * Maps one spot kline, a JSON array of eight plain numbers, onto BingXSpotKline: the first seven
 * become its properties and the eighth is read and dropped. Only the UTF-8 reader parses; the char
 * overload returns default and both Serialize overloads write nothing.
 */
namespace TradeApp.TradingSystem.Exchanges.BingX.Converters;

using SpanJson;
using Models.TradingSystem.Exchanges.BingX.REST.Spot;

internal sealed class BingXSpotKlineArrayConverter : ICustomJsonFormatter<BingXSpotKline>
{
    public static BingXSpotKlineArrayConverter Default = new();
    public object? Arguments { get; set; }

    public BingXSpotKline? Deserialize(ref JsonReader<byte> reader)
    {
        try
        {
            reader.ReadBeginArrayOrThrow();

            var openTime = reader.ReadInt64();

            reader.SkipNextSegment();

            var openPrice = reader.ReadDecimal();

            reader.SkipNextSegment();

            var highPrice = reader.ReadDecimal();

            reader.SkipNextSegment();

            var lowPrice = reader.ReadDecimal();

            reader.SkipNextSegment();

            var closePrice = reader.ReadDecimal();

            reader.SkipNextSegment();

            var volume = reader.ReadDecimal();

            reader.SkipNextSegment();

            var closeTime = reader.ReadInt64();
            
            reader.SkipNextSegment();
            
            // Read only to move past the last element, so that ReadEndArrayOrThrow can require the
            // array to close right after it.
            reader.ReadDecimal();

            reader.ReadEndArrayOrThrow();

            return new()
            {
                OpenTime = openTime,
                OpenPrice = openPrice,
                HighPrice = highPrice,
                LowPrice = lowPrice,
                ClosePrice = closePrice,
                Volume = volume,
                CloseTime = closeTime
            };
        }
        catch
        {
            // Any exception, for example from an array with a ninth element, returns default
            // instead of propagating.
            return default;
        }
    }

    public BingXSpotKline? Deserialize(ref JsonReader<char> reader) => default;
    public void Serialize(ref JsonWriter<byte> writer, BingXSpotKline value) { }
    public void Serialize(ref JsonWriter<char> writer, BingXSpotKline value) { }
}
