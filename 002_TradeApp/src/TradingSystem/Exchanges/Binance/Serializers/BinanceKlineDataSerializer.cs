/*
 * Parses a JSON array of twelve-value kline arrays into string rows collected in KlineData; the
 * two Serialize overloads produce no output.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace TradeApp.TradingSystem.Exchanges.Binance.Serializers;

using Models.TradingSystem.Exchanges.Binance.REST;
using SpanJson;

internal sealed class BinanceKlineDataSerializer : ICustomJsonFormatter<BinanceKlineData>
{
    public static readonly BinanceKlineDataSerializer Default = new();
    public object? Arguments { get; set; } = null!;

    public void Serialize(ref JsonWriter<byte> writer, BinanceKlineData value) { }

    public BinanceKlineData? Deserialize(ref JsonReader<byte> reader) 
        => DeserializeInternal(ref reader);

    public void Serialize(ref JsonWriter<char> writer, BinanceKlineData value) { }

    public BinanceKlineData? Deserialize(ref JsonReader<char> reader) 
        => DeserializeInternal(ref reader);
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static BinanceKlineData? DeserializeInternal<T>(ref JsonReader<T> reader) where T : struct
    {
        // Input that is JSON null returns default rather than an empty container.
        if (reader.ReadIsNull())
            return default;

        BinanceKlineData data = new();
        var state = 0;
        var isFirstKline = true;
        reader.ReadBeginArrayOrThrow();

        try
        {
            // Nothing breaks out of this loop; it stops only when a JsonParserException is thrown
            // and caught below. Klines read completely before that stay in the result, a partly
            // read one is lost, and any other exception escapes.
            while (true)
            {
                // Every kline after the first is preceded by a separator, which is skipped here.
                if (!isFirstKline)
                    reader.SkipNextSegment();

                reader.ReadBeginArrayOrThrow();
                // SkipNextSegment between reads passes over the gap between neighbouring values.
                // Times and the count are read as numbers, while prices and volume are read as
                // strings, where a null becomes "0".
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
                // The values at positions 7, 9, 10 and 11 only move the reader forward and are
                // discarded.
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

                // Volume leaves its input slot for the last index, so
                // [1000,"1","2","0.5","1.5","30",1999,"x",7,...] is stored as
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
