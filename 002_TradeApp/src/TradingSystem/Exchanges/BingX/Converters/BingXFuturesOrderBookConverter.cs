/*
 * Reads one futures order book level sent as a two-element array of quoted numbers, parsing price
 * and quantity into decimals with NumericUtility straight from the string span. Only the UTF-8
 * reader is handled; the other overloads throw NotSupportedException.
 */
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.BingX.Converters;

using Models.TradingSystem.Exchanges.BingX;
using SpanJson;

internal sealed class BingXFuturesOrderBookConverter : ICustomJsonFormatter<BingXFuturesOrderBookEntry>
{
    public static readonly BingXFuturesOrderBookConverter Default = new();
    public object? Arguments { get; set; } = null!;

    public BingXFuturesOrderBookEntry Deserialize(ref JsonReader<byte> reader)
    {
        reader.ReadBeginArrayOrThrow();
        var span = reader.ReadStringSpan();
        var price = NumericUtility.ParseDecimal(ref span);
        // Steps over the comma between price and quantity.
        reader.SkipNextSegment();
        span = reader.ReadStringSpan();
        var quantity = NumericUtility.ParseDecimal(ref span);
        var state = 0;
        // Consumes the closing bracket so the enclosing reader resumes at the next level.
        reader.TryReadIsEndArrayOrValueSeparator(ref state);
        return new(price, quantity);
    }

    public BingXFuturesOrderBookEntry Deserialize(ref JsonReader<char> reader)
        => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<byte> writer, BingXFuturesOrderBookEntry value)
        => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> writer, BingXFuturesOrderBookEntry value)
        => throw new NotSupportedException();
}
