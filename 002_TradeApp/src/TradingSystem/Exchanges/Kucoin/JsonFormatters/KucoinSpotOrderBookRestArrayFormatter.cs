/*
 * Reads a Kucoin spot REST order-book side, an array of levels, into a list of
 * RawDecimalOrderBookEntry. Each level is parsed by RawDecimalOrderBookEntry.ReadEntry, and only
 * byte input is supported.
 */
using System.Collections.Generic;
using SpanJson;
using SpanJson.Internal;
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.JsonFormatters;

internal sealed class KucoinSpotOrderBookRestArrayFormatter : ICustomJsonFormatter<List<RawDecimalOrderBookEntry>>
{
    public object? Arguments { get; set; }

    public static readonly KucoinSpotOrderBookRestArrayFormatter Default = new();

    public List<RawDecimalOrderBookEntry>? Deserialize(
        ref JsonReader<byte> reader)
    {
        try
        {
            // A JSON null gives an empty list rather than null, so callers can iterate without a
            // check.
            if (reader.ReadIsNull())
                return [];

            var i = 0;
            reader.ReadBeginArrayOrThrow();
            var result = new List<RawDecimalOrderBookEntry>(64);
            // Returns true at the closing bracket. The counter i lets it expect a separator before
            // each element after the first.
            while (!reader.TryReadIsEndArrayOrValueSeparator(ref i))
            {
                result.Add(RawDecimalOrderBookEntry.ReadEntry(ref reader));
            }

            return result;
        }
        catch
        {
            // A failure anywhere discards the levels read so far and returns an empty list.
            return [];
        }
    }

    public List<RawDecimalOrderBookEntry>? Deserialize(
        ref JsonReader<char> reader)
    {
        throw new NotSupportedException();
    }

    public void Serialize(ref JsonWriter<byte> writer,
        List<RawDecimalOrderBookEntry> value)
    {
        throw new NotSupportedException();
    }

    public void Serialize(ref JsonWriter<char> writer,
        List<RawDecimalOrderBookEntry> value)
    {
        throw new NotSupportedException();
    }
}
