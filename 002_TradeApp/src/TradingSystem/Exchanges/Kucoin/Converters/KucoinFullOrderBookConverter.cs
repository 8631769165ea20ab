/*
 * Parses a Kucoin futures order book level into a KucoinFullOrderBookEntry. The level is a JSON
 * array whose first two elements are price and volume. UTF-8 and UTF-16 readers share the generic
 * Impl. A JSON null, or any exception while reading, yields null instead of failing the enclosing
 * document, and serialising throws NotSupportedException.
 */
using System;
using System.Runtime.CompilerServices;
using SpanJson;
using SpanJson.Formatters;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.Converters;

internal sealed class KucoinFullOrderBookConverter : ICustomJsonFormatter<KucoinFullOrderBookEntry>
{
    public static readonly KucoinFullOrderBookConverter Default;
    public object Arguments { get; set; } = null!;

    public KucoinFullOrderBookEntry Deserialize(ref JsonReader<byte> reader) => Impl(ref reader);

    public KucoinFullOrderBookEntry Deserialize(ref JsonReader<char> reader) => Impl(ref reader);

    public void Serialize(ref JsonWriter<byte> writer, KucoinFullOrderBookEntry value) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> writer, KucoinFullOrderBookEntry value) => throw new NotSupportedException();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static KucoinFullOrderBookEntry Impl<TSymbol>(ref JsonReader<TSymbol> reader)
        where TSymbol : struct
    {
        // The catch below swallows every exception from the reader, so a malformed level comes
        // back as null and callers must tolerate null entries.
        try
        {
            if (reader.ReadIsNull())
            {
                return null;
            }

            reader.ReadBeginArrayOrThrow();
            var price = reader.ReadDecimal();
            // Steps over the comma between price and volume.
            reader.SkipNextSegment();
            var volume = reader.ReadDecimal();
            var _ = 0;
            // Consumes the token after the volume, normally the closing bracket. The bool result
            // and the counter are both discarded.
            reader.TryReadIsEndArrayOrValueSeparator(ref _);

            return new KucoinFullOrderBookEntry(price, volume);
        }
        catch
        {
            return null;
        }
    }

    static KucoinFullOrderBookConverter() => Default = new KucoinFullOrderBookConverter();
}
