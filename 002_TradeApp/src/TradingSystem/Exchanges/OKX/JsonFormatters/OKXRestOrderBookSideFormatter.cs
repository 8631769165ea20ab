using System;
using System.Buffers;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.TradingSystem.Exchanges.OKX.Converters;

namespace TradeApp.TradingSystem.Exchanges.OKX.JsonFormatters;

/// <summary>
/// Reads one side of a REST order book (an array of [price, size, "0", orders] entries) into a
/// buffer rented from the shared pool; OKXOrderBookSide.ReturnBuffer gives it back. UTF-8 only.
/// </summary>
internal sealed class OKXRestOrderBookSideFormatter : ICustomJsonFormatter<OKXOrderBookSide>
{
    public static readonly OKXRestOrderBookSideFormatter Default = new();

    public object Arguments { get; set; }

    public OKXOrderBookSide Deserialize(ref JsonReader<byte> reader)
    {
        // A JSON null gives an empty side and rents nothing.
        if (reader.ReadIsNull())
            return new OKXOrderBookSide([]);

        var buffer = ArrayPool<OKXOrderBookEntry>.Shared.Rent(64);
        var count = 0;
        var index = 0;
        reader.ReadBeginArrayOrThrow();
        while (!reader.TryReadIsEndArrayOrValueSeparator(ref index))
        {
            // A full buffer doubles (64, 128, 256, ...). Entries are copied before the old array
            // goes back to the pool.
            if (count == buffer.Length)
            {
                var larger = ArrayPool<OKXOrderBookEntry>.Shared.Rent(buffer.Length * 2);
                Array.Copy(buffer, larger, count);
                ArrayPool<OKXOrderBookEntry>.Shared.Return(buffer);
                buffer = larger;
            }

            buffer[count++] = OKXRestOrderBookEntryConverter.Default.Deserialize(ref reader);
        }

        // The rented array can be longer than count, and only the first count entries are valid.
        return new OKXOrderBookSide(buffer, count);
    }

    public OKXOrderBookSide Deserialize(ref JsonReader<char> reader) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<byte> writer, OKXOrderBookSide value) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> writer, OKXOrderBookSide value) => throw new NotSupportedException();
}
