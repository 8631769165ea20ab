/*
 * Reads one BingX spot kline from a JSON array of eight numbers into a BingXSpotKline. Unlike the
 * order-book formatters, it reads prices as JSON numbers, not strings. Any failure while reading
 * is caught and turned into a null result. Only the byte reader does any work; the char overload
 * returns null and both Serialize overloads write nothing.
 */
using System.Runtime.CompilerServices;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.BingX.REST.Spot;

namespace TradeApp.TradingSystem.Exchanges.BingX.JsonFormatters
{
    internal sealed class BingXSpotKlineArrayFormatter : ICustomJsonFormatter<BingXSpotKline>
    {
        public static BingXSpotKlineArrayFormatter Default = new BingXSpotKlineArrayFormatter();

        public object Arguments { get; set; }

        /// <summary>
        /// For example, [0,10,12,9,11,100,59999,1100] gives OpenTime 0, Open 10, High 12, Low 9,
        /// Close 11, Volume 100 and CloseTime 59999, and the final 1100 is read and dropped.
        /// </summary>
        public BingXSpotKline Deserialize(ref JsonReader<byte> reader)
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
                long closeTime = reader.ReadInt64();

                reader.SkipNextSegment();
                // The eighth value is read only to move past it. ReadEndArrayOrThrow then requires
                // the array to end there, so an array of a different length ends up in the catch.
                reader.ReadDecimal();
                reader.ReadEndArrayOrThrow();

                return new BingXSpotKline
                {
                    OpenTime = openTime,
                    OpenPrice = openPrice,
                    HighPrice = highPrice,
                    LowPrice = lowPrice,
                    ClosePrice = closePrice,
                    Volume = volume,
                    CloseTime = closeTime,
                };
            }
            catch
            {
                // Every exception is swallowed here, so the caller receives null for a malformed
                // kline instead of an error.
                return null;
            }
            
        }

        public BingXSpotKline Deserialize(ref JsonReader<char> reader)
        {
            return null;
        }

        public void Serialize(ref JsonWriter<byte> writer, BingXSpotKline value)
        {
        }

        public void Serialize(ref JsonWriter<char> writer, BingXSpotKline value)
        {
        }
    }
}
