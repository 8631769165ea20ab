/*
 * Reads one order-book level written as a two-string JSON array [price, quantity], parsing each
 * raw UTF-8 span as a decimal. Only deserialization from a byte reader is supported; the char
 * reader and both `Serialize` methods throw `NotSupportedException`.
 */
using System;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.TradingSystem.Exchanges.Mexc.JsonFormatters;

internal sealed class MexcSpotOrderbookEntryFormatter : ICustomJsonFormatter<MexcSpotOrderBookEntry>
{
    public static MexcSpotOrderbookEntryFormatter Default = new();
        
    public object Arguments { get; set; }

    public MexcSpotOrderBookEntry Deserialize(ref JsonReader<byte> reader)
    {
        reader.ReadBeginArrayOrThrow();

        var utf8Bytes = reader.ReadStringSpan();
        var price = SpanRawDecimalConverter.Parse(in utf8Bytes);
        // Skips the separator between price and quantity. A third element makes
        // `ReadEndArrayOrThrow` throw.
        reader.SkipNextSegment();
        utf8Bytes = reader.ReadStringSpan();
        var quantity = SpanRawDecimalConverter.Parse(in utf8Bytes);

        reader.ReadEndArrayOrThrow();

        return new MexcSpotOrderBookEntry(price, quantity);
    }

    public MexcSpotOrderBookEntry Deserialize(ref JsonReader<char> reader) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<byte> writer, MexcSpotOrderBookEntry value) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> writer, MexcSpotOrderBookEntry value) => throw new NotSupportedException();
}
