/*
 * Turns a Bybit order book level, given as a UTF-8 JSON array of two strings, into a
 * BybitOrderbookEntry holding price and volume. The char-reader overload and both Serialize
 * overloads throw NotSupportedException.
 */
using SpanJson;
using System;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using Braroro.Utils;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;

namespace TradeApp.TradingSystem.Exchanges.Bybit.JsonFormatters
{
    internal sealed class BybitOrderbookEntryFormatter : ICustomJsonFormatter<BybitOrderbookEntry>
    {
        public static BybitOrderbookEntryFormatter Default;

        private object _arguments;

        public object Arguments
        {
            get
            {
                return _arguments;
            }
            set
            {
                _arguments = value;
            }
        }

        /// <summary>
        /// The first element is the price and the second is the volume; SpanRawDecimalConverter
        /// parses both from string spans. For ["65000.5","0.12"], price is 65000.5 and volume is
        /// 0.12. A third element makes ReadEndArrayOrThrow fail.
        /// </summary>
        public BybitOrderbookEntry Deserialize(ref JsonReader<byte> reader)
        {
            reader.ReadBeginArrayOrThrow();
            var span = reader.ReadStringSpan();
            var price = SpanRawDecimalConverter.Parse(in span);

            reader.SkipNextSegment();

            span = reader.ReadStringSpan();
            var volume = SpanRawDecimalConverter.Parse(in span);

            reader.ReadEndArrayOrThrow();

            return new BybitOrderbookEntry(price, volume);
        }

        public BybitOrderbookEntry Deserialize(ref JsonReader<char> reader) => throw new NotSupportedException();

        public void Serialize(ref JsonWriter<byte> writer, BybitOrderbookEntry value) => throw new NotSupportedException();

        public void Serialize(ref JsonWriter<char> writer, BybitOrderbookEntry value) => throw new NotSupportedException();


        /// <summary>
        /// Creates the shared Default instance once, when the type is first used.
        /// </summary>
        static BybitOrderbookEntryFormatter()
        {
            Default = new BybitOrderbookEntryFormatter();
        }
    }
}
