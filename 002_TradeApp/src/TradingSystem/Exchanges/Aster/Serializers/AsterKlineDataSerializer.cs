/*
 * Turns a JSON array of klines, each an inner array of twelve values, into string rows added to
 * KlineData; both Serialize overloads write nothing.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace TradeApp.TradingSystem.Exchanges.Aster.Serializers;

using Models.TradingSystem.Exchanges.Aster.REST;
using SpanJson;

internal sealed class AsterKlineDataSerializer : ICustomJsonFormatter<AsterKlineData>
{
    public static readonly AsterKlineDataSerializer Default = new();
    public object? Arguments { get; set; } = null!;

    public void Serialize(ref JsonWriter<byte> writer, AsterKlineData value) { }

    public AsterKlineData? Deserialize(ref JsonReader<byte> reader) 
        => DeserializeInternal(ref reader);

    public void Serialize(ref JsonWriter<char> writer, AsterKlineData value) { }

    public AsterKlineData? Deserialize(ref JsonReader<char> reader) 
        => DeserializeInternal(ref reader);
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static AsterKlineData? DeserializeInternal<T>(ref JsonReader<T> reader) where T : struct
    {
        // A JSON null gives default instead of an empty result.
        if (reader.ReadIsNull())
            return default;

        AsterKlineData data = new();
        var state = 0;
        var isFirstKline = true;
        reader.ReadBeginArrayOrThrow();

        try
        {
            // There is no exit condition: the loop ends only through a JsonParserException, caught
            // below, so the result keeps every kline read in full before the throw and drops a
            // half-read one; other exception types propagate.
            while (true)
            {
                // From the second kline on, it first steps past the separator before the next
                // inner array.
                if (!isFirstKline)
                    reader.SkipNextSegment();

                reader.ReadBeginArrayOrThrow();
                // Each SkipNextSegment between reads steps over what separates two values.
                // Timestamps and the trade count are JSON numbers, prices and volume are quoted
                // strings, and a null string becomes "0".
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
                // Positions 7, 9, 10 and 11 are read only to advance the reader and are then
                // dropped.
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

                // The row order differs from the input because volume moves to the end, e.g.
                // [1000,"1","2","0.5","1.5","30",1999,"x",7,...] becomes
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
