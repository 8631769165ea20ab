/*
 * Converts a JSON array of klines, each a twelve-element array, into string rows in KlineData;
 * serializing in either encoding writes nothing.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace TradeApp.TradingSystem.Exchanges.BinanceAlpha.Converters;

using Models.TradingSystem.Exchanges.BinanceAlpha.REST;
using SpanJson;

internal sealed class BinanceAlphaKlineDataConverter : ICustomJsonFormatter<BinanceAlphaKlineData>
{
    public static readonly BinanceAlphaKlineDataConverter Default = new();
    public object? Arguments { get; set; } = null!;

    public void Serialize(ref JsonWriter<byte> writer, BinanceAlphaKlineData value) { }

    public BinanceAlphaKlineData? Deserialize(ref JsonReader<byte> reader) 
        => DeserializeInternal(ref reader);

    public void Serialize(ref JsonWriter<char> writer, BinanceAlphaKlineData value) { }

    public BinanceAlphaKlineData? Deserialize(ref JsonReader<char> reader) 
        => DeserializeInternal(ref reader);
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static BinanceAlphaKlineData? DeserializeInternal<T>(ref JsonReader<T> reader) where T : struct
    {
        // A JSON null yields default, not an empty KlineData.
        if (reader.ReadIsNull())
            return default;

        BinanceAlphaKlineData data = new();
        var state = 0;
        var isFirstKline = true;
        reader.ReadBeginArrayOrThrow();

        try
        {
            // The loop has no condition of its own and finishes only when a JsonParserException is
            // raised and swallowed below. Fully read klines remain in data, an interrupted one is
            // discarded, and other exceptions are not caught.
            while (true)
            {
                // Klines after the first begin with a separator that has to be passed first.
                if (!isFirstKline)
                    reader.SkipNextSegment();

                reader.ReadBeginArrayOrThrow();
                // The SkipNextSegment calls move past the separator between consecutive values.
                // Open and close times and the count are numeric, the four prices and the volume
                // are strings, and a null string is stored as "0".
                string openTime = reader.ReadInt64().ToString(CultureInfo.InvariantCulture) ?? "0";
                reader.SkipNextSegment();
                string openPrice = reader.ReadString() ?? "0";
                reader.SkipNextSegment();
                string highPrice = reader.ReadString() ?? "0";
                reader.SkipNextSegment();
                string lowPrice = reader.ReadString() ?? "0";
                reader.SkipNextSegment();
                string closePrize = reader.ReadString() ?? "0";
                reader.SkipNextSegment();
                string volume = reader.ReadString() ?? "0";
                reader.SkipNextSegment();
                string closeTime = reader.ReadInt64().ToString(CultureInfo.InvariantCulture) ?? "0";
                reader.SkipNextSegment();
                // Elements 7, 9, 10 and 11 are consumed only to keep the reader aligned and are
                // not stored.
                _ = reader.ReadString();
                reader.SkipNextSegment();
                string lotsCount = reader.ReadInt32().ToString(CultureInfo.InvariantCulture) ?? "0";
                reader.SkipNextSegment();
                _ = reader.ReadString();
                reader.SkipNextSegment();
                _ = reader.ReadString();
                reader.SkipNextSegment();
                _ = reader.ReadString();
                reader.TryReadIsEndArrayOrValueSeparator(ref state);

                // Volume, read at input index 5, is stored last; for example
                // [1000,"1","2","0.5","1.5","30",1999,"x",7,...] turns into
                // ["1000","1","2","0.5","1.5","1999","7","30"].
                string[] arr = [openTime, openPrice, highPrice, lowPrice, closePrize, closeTime, lotsCount, volume];
                isFirstKline = false;
                data.KlineData.Add(arr);
            }
        }
        catch (JsonParserException)
        {
            // ignored
        }

        return data;
    }
}
