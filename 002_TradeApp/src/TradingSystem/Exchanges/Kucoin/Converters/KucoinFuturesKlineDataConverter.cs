/*
 * Reads a Kucoin futures kline, a seven-element JSON array, into a KucoinFuturesKlineData. UTF-8
 * and UTF-16 input go through the same generic Impl. A JSON null, or any exception thrown while
 * reading, produces null. Both Serialize overloads write nothing.
 */
using System.Runtime.CompilerServices;
using SpanJson;
using SpanJson.Formatters;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.Converters;

internal sealed class KucoinFuturesKlineDataConverter : ICustomJsonFormatter<KucoinFuturesKlineData>
{
    public static readonly KucoinFuturesKlineDataConverter Default;
    public object Arguments { get; set; } = null!;

    public void Serialize(ref JsonWriter<byte> writer, KucoinFuturesKlineData value)
    {
    }

    public KucoinFuturesKlineData Deserialize(ref JsonReader<byte> reader) => Impl(ref reader);

    public void Serialize(ref JsonWriter<char> writer, KucoinFuturesKlineData value)
    {
    }

    public KucoinFuturesKlineData Deserialize(ref JsonReader<char> reader) => Impl(ref reader);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static KucoinFuturesKlineData Impl<TSymbol>(ref JsonReader<TSymbol> reader)
        where TSymbol : struct
    {
        try
        {
            if (reader.ReadIsNull())
            {
                return null;
            }

            // The object is created before parsing, but its properties are set and it is returned
            // only after every element has been read. A failure midway therefore yields null,
            // never a half-filled result.
            var result = new KucoinFuturesKlineData();

            reader.ReadBeginArrayOrThrow();
            // Elements come in the order time, open, high, low, close, volume, then a seventh
            // value. For [5, 1.5, 2, 1, 1.8, 300, 540], Time is 5, OpenPrice 1.5, HighPrice 2,
            // LowPrice 1, ClosePrice 1.8 and Volume 300.
            var time = reader.ReadInt64();
            // Each SkipNextSegment between reads steps over the comma, so the following read lands
            // on the next element.
            reader.SkipNextSegment();
            var open = reader.ReadDecimal();
            reader.SkipNextSegment();
            var high = reader.ReadDecimal();
            reader.SkipNextSegment();
            var low = reader.ReadDecimal();
            reader.SkipNextSegment();
            var close = reader.ReadDecimal();
            reader.SkipNextSegment();
            var volume = reader.ReadInt64();
            reader.SkipNextSegment();
            // The seventh element is read only to advance the reader, and its value is dropped.
            reader.ReadDecimal();
            var _ = 0;
            // Consumes the token after the last element, typically the closing bracket; the result
            // is ignored.
            reader.TryReadIsEndArrayOrValueSeparator(ref _);
            result.Time = time;
            result.OpenPrice = open;
            result.HighPrice = high;
            result.LowPrice = low;
            result.ClosePrice = close;
            result.Volume = volume;

            return result;
        }
        catch
        {
            return null;
        }
    }

    static KucoinFuturesKlineDataConverter() => Default = new KucoinFuturesKlineDataConverter();
}
