/*
 * Reads one OKX order book level from UTF-8 JSON with SpanJson, taking it as an array of string
 * elements and keeping only the first as price and the second as volume. Every other direction,
 * char input and both writers, throws NotSupportedException.
 */
using SpanJson;
using System;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.OKX.Converters
{
    class OKXOrderBookEntryConverter : ICustomJsonFormatter<OKXOrderBookEntry>
    {
        /// <summary>
        /// Shared instance that callers can reuse; apart from the settable Arguments property it
        /// holds no state.
        /// </summary>
        public static OKXOrderBookEntryConverter Default = new OKXOrderBookEntryConverter();
        public object Arguments { get; set; }

        public OKXOrderBookEntry Deserialize(ref JsonReader<byte> reader)
        {
            reader.ReadBeginArrayOrThrow();

            var sslpan = reader.ReadStringSpan();
            // The price arrives as a JSON string, so the raw span is parsed to a decimal, for
            // example "0.5" becomes 0.5m.
            decimal price = sslpan.ParseDecimal();
            reader.SkipNextSegment();

            sslpan = reader.ReadStringSpan();
            decimal volume = sslpan.ParseDecimal();
            reader.SkipNextSegment();

            // The third and fourth strings are read only to move the reader through the array;
            // their values are dropped.
            sslpan = reader.ReadStringSpan();
            reader.SkipNextSegment();

            sslpan = reader.ReadStringSpan();
            // Throws if the array does not close here.
            reader.ReadEndArrayOrThrow();

            return (new OKXOrderBookEntry(price, volume));
        }

        public OKXOrderBookEntry Deserialize(ref JsonReader<char> reader)
        {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, OKXOrderBookEntry value)
        {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<char> writer, OKXOrderBookEntry value)
        {
            throw new NotSupportedException();
        }
    }
}
