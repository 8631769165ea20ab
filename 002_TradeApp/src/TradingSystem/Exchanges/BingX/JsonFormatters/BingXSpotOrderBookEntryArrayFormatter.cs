/*
 * Turns a BingX spot order-book side, written as a JSON object whose property names are prices and
 * whose values are volumes, into a list of RawDecimalOrderBookEntry. A JSON null gives an empty
 * list. Entries are gathered in a per-thread scratch list and then copied out, so every call
 * returns its own list. Only deserializing from UTF-8 bytes is supported.
 */
using SpanJson;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TradeApp.Models.TradingSystem;
using Braroro.JSON;

namespace TradeApp.TradingSystem.Exchanges.BingX.JsonFormatters
{
    internal sealed class BingXSpotOrderBookEntryArrayFormatter : ICustomJsonFormatter<List<RawDecimalOrderBookEntry>>
    {
        public static readonly BingXSpotOrderBookEntryArrayFormatter Default = new BingXSpotOrderBookEntryArrayFormatter();

        /// <summary>
        /// A ThreadStatic field must be set lazily, as done in Deserialize, because a field
        /// initializer would run only on the first thread. One list per thread lets parsers running
        /// at the same time reuse storage without sharing it.
        /// </summary>
        [ThreadStatic]
        private static List<RawDecimalOrderBookEntry> _lastUsedEntries;

        public object Arguments { get; set; }

        public List<RawDecimalOrderBookEntry> Deserialize(ref JsonReader<byte> reader)
        {
            if(reader.ReadIsNull()) return new List<RawDecimalOrderBookEntry>(0);

            reader.ReadBeginObjectOrThrow();

            var arr = _lastUsedEntries ??= new List<RawDecimalOrderBookEntry>(64);
            // The scratch list still holds the previous call's levels, so it is cleared before
            // use.
            arr.Clear();

            int read = 0;
            // The check returns true at the closing brace and otherwise consumes the comma between
            // pairs, so the first pair is read without a separator.
            while (!reader.TryReadIsEndObjectOrValueSeparator(ref read))
            {
                var priceBytes = reader.ReadUtf8StringSpan();
                var price = SpanRawDecimalConverter.Parse(in priceBytes);
                // Steps over the name separator between the price key and the volume string.
                reader.SkipNextSegment();
                var volumeBytes = reader.ReadUtf8StringSpan();
                var volume = SpanRawDecimalConverter.Parse(in volumeBytes);

                arr.Add(new RawDecimalOrderBookEntry(price, volume));
            }

            // The list is copied because returning the scratch list would let the next call on
            // this thread clear the caller's data. For {"1.5":"2","1.6":"3"}, the result is
            // (1.5,2) then (1.6,3), in document order.
            return new List<RawDecimalOrderBookEntry>(arr);
        }

        public void Serialize(ref JsonWriter<byte> writer, List<RawDecimalOrderBookEntry> value)
        {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<char> writer, List<RawDecimalOrderBookEntry> value)
        {
            throw new NotSupportedException();
        }

        public List<RawDecimalOrderBookEntry> Deserialize(ref JsonReader<char> reader)
        {
            throw new NotSupportedException();
        }
    }
}
