/*
 * Reads one Bitget order book level, a UTF-8 JSON array of two quoted strings, into a
 * BitgetOrderBookSocketEntry that holds price and then volume as RawDecimal values parsed from the
 * string bytes. The array must close after the second element, or ReadEndArrayOrThrow throws. Char
 * reading and all writing throw NotSupportedException.
 */
using System;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using Braroro;
using Braroro.JSON;

namespace TradeApp.TradingSystem.Exchanges.Bitget.JsonFormatters;

// Оптимизированный формат для получения списка ордербука
internal sealed class BitgetOrderbookEntryFormatter : ICustomJsonFormatter<BitgetOrderBookSocketEntry>
{
    public static BitgetOrderbookEntryFormatter Default = new();

    public object? Arguments { get; set; }

    public BitgetOrderBookSocketEntry Deserialize(ref JsonReader<byte> reader)
    {
        RawDecimal price;
        RawDecimal volume;

        reader.ReadBeginArrayOrThrow();
        {// Price
            var value = reader.ReadUtf8StringSpan();
            // Price is the first element and volume the second; swapping these blocks would swap
            // the fields.
            price = SpanRawDecimalConverter.Parse(in value);
            reader.SkipNextSegment();
        }
        {// Volume
            var value = reader.ReadUtf8StringSpan();
            volume = SpanRawDecimalConverter.Parse(in value);
        }
        reader.ReadEndArrayOrThrow();

        return new BitgetOrderBookSocketEntry(price, volume);
    }

    public BitgetOrderBookSocketEntry Deserialize(ref JsonReader<char> _) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<byte> _, BitgetOrderBookSocketEntry __) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> _, BitgetOrderBookSocketEntry __) => throw new NotSupportedException();
}
