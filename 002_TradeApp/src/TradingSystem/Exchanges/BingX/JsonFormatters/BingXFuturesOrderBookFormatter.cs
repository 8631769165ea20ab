/*
 * Reads one BingX futures order-book level, a JSON array of a price string and a volume string,
 * into a BingXFuturesOrderBookEntry. Only the UTF-8 byte reader is supported; the char reader and
 * both Serialize overloads throw NotSupportedException.
 */
using SpanJson;
using System;
using System.Runtime.CompilerServices;
using TradeApp.Models.TradingSystem.Exchanges.BingX;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.BingX.JsonFormatters
{
    internal sealed class BingXFuturesOrderBookFormatter : ICustomJsonFormatter<BingXFuturesOrderBookEntry>
    {
        public static readonly BingXFuturesOrderBookFormatter Default = new BingXFuturesOrderBookFormatter();

        public object Arguments { get; set; }

        public BingXFuturesOrderBookEntry Deserialize(ref JsonReader<byte> reader)
        {
            reader.ReadBeginArrayOrThrow();
            ReadOnlySpan<byte> valueSpan = reader.ReadStringSpan();
            var price = NumericUtility.ParseDecimal(ref valueSpan);
            
            // Steps between the two array elements so that the next string read is the volume.
            reader.SkipNextSegment();
            valueSpan = reader.ReadStringSpan();
            var volume = NumericUtility.ParseDecimal(ref valueSpan);

            int read = 0;
            // Consumes the closing bracket, leaving the reader just after this entry for the
            // enclosing array. The read counter is local and is thrown away.
            reader.TryReadIsEndArrayOrValueSeparator(ref read);

            return new BingXFuturesOrderBookEntry(price, volume);
        }

        public BingXFuturesOrderBookEntry Deserialize(ref JsonReader<char> reader)
        {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, BingXFuturesOrderBookEntry value)
        {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<char> writer, BingXFuturesOrderBookEntry value)
        {
            throw new NotSupportedException();
        }
    }
}
