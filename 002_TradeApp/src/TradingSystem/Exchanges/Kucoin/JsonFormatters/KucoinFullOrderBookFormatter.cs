/*
 * Reads one Kucoin futures order-book level, a two-number JSON array, into a
 * KucoinFullOrderBookEntry through SpanJson's byte reader; the char reader and both serializers
 * throw NotSupportedException.
 */
using System.Runtime.CompilerServices;
using SpanJson;
using SpanJson.Internal;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.JsonFormatters;

internal sealed class KucoinFullOrderBookFormatter : ICustomJsonFormatter<KucoinFullOrderBookEntry>
{
    public object? Arguments { get; set; }

    public static readonly KucoinFullOrderBookFormatter Default = new();

    public KucoinFullOrderBookEntry? Deserialize(ref JsonReader<byte> reader)
    {
        try
        {
            if (reader.ReadIsNull())
                return null;

            reader.ReadBeginArrayOrThrow();

            var price = reader.ReadDecimal();
            // Steps over the separator between price and amount, so the array is read as [price,
            // amount].
            reader.SkipNextSegment();
            var amount = reader.ReadDecimal();

            var i = 0;
            // Consumes the closing bracket so the reader stands after this entry.
            reader.TryReadIsEndArrayOrValueSeparator(ref i);

            return new KucoinFullOrderBookEntry(price, amount);
        }
        catch
        {
            // Any read failure yields null, and the reader stays wherever the failure left it.
            return null;
        }
    }

    public KucoinFullOrderBookEntry? Deserialize(ref JsonReader<char> reader)
    {
        throw new NotSupportedException();
    }

    public void Serialize(ref JsonWriter<byte> writer,
        KucoinFullOrderBookEntry value)
    {
        throw new NotSupportedException();
    }

    public void Serialize(ref JsonWriter<char> writer,
        KucoinFullOrderBookEntry value)
    {
        throw new NotSupportedException();
    }
}
