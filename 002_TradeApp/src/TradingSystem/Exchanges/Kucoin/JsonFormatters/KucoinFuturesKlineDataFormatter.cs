/*
 * Turns one Kucoin futures candle, a seven-element JSON array, into KucoinFuturesKlineData for
 * both byte and char input through the shared generic ReadKlineData. Elements are taken in the
 * order time, open, high, low, close, volume; the seventh is read and dropped. Serializing writes
 * nothing.
 */
using System.Runtime.CompilerServices;
using SpanJson;
using SpanJson.Internal;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.JsonFormatters;

internal sealed class KucoinFuturesKlineDataFormatter :
    ICustomJsonFormatter<KucoinFuturesKlineData>
{
    public object? Arguments { get; set; }

    public static readonly KucoinFuturesKlineDataFormatter Default = new();

    public void Serialize(ref JsonWriter<byte> writer,
        KucoinFuturesKlineData value)
    {
    }

    public KucoinFuturesKlineData? Deserialize(ref JsonReader<byte> reader)
    {
        return ReadKlineData(ref reader);
    }

    public void Serialize(ref JsonWriter<char> writer,
        KucoinFuturesKlineData value)
    {
    }

    public KucoinFuturesKlineData? Deserialize(ref JsonReader<char> reader)
    {
        return ReadKlineData(ref reader);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static KucoinFuturesKlineData? ReadKlineData<TSymbol>(ref JsonReader<TSymbol> reader)
        where TSymbol : struct
    {
        // JsonReader is a struct, so this copy saves the position at the start of the value for
        // rewinding in the catch block.
        var start = reader;
        try
        {
            if (reader.ReadIsNull())
                return null;

            var kLineData = new KucoinFuturesKlineData();
            reader.ReadBeginArrayOrThrow();
            var time = reader.ReadInt64();
            reader.SkipNextSegment();
            var open = reader.ReadDecimal();
            reader.SkipNextSegment();
            var high = reader.ReadDecimal();
            reader.SkipNextSegment();
            var low = reader.ReadDecimal();
            reader.SkipNextSegment();
            var close = reader.ReadDecimal();
            reader.SkipNextSegment();
            // Volume is read as a whole number; a fractional value throws and sends the candle to
            // the catch path.
            var vol = reader.ReadInt64();
            reader.SkipNextSegment();
            _ = reader.ReadDecimal();
            int i = default;
            reader.TryReadIsEndArrayOrValueSeparator(ref i);
            kLineData.Time = time;
            kLineData.OpenPrice = open;
            kLineData.HighPrice = high;
            kLineData.LowPrice = low;
            kLineData.ClosePrice = close;
            kLineData.Volume = vol;
            return kLineData;
        }
        catch
        {
            // On failure the reader is rewound and the whole array skipped. The caller can then
            // keep reading the following values and gets null for this one.
            reader = start;
            reader.SkipNextSegment();
            return null;
        }
    }
}
