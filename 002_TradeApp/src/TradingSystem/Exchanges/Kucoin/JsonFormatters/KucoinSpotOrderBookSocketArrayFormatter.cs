/*
 * Reads a Kucoin spot websocket order-book change array into KucoinSpotOrderBookChange values;
 * each element is a three-string array of price, quantity and sequence. Entries are collected in a
 * per-thread scratch list that is cleared at the start of each call, and a fresh copy is returned.
 * Failures and JSON null both give an empty list.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using SpanJson;
using SpanJson.Internal;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;
using Braroro;
using Braroro.JSON;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.JsonFormatters;

internal sealed class KucoinSpotOrderBookSocketArrayFormatter : ICustomJsonFormatter<List<KucoinSpotOrderBookChange>>
{
    /// <summary>
    /// ThreadStatic gives every thread its own buffer, so deserializations running on different
    /// threads do not share it.
    /// </summary>
    [ThreadStatic] private static List<KucoinSpotOrderBookChange>? _jsonFormatter;

    public object? Arguments { get; set; }

    public static readonly KucoinSpotOrderBookSocketArrayFormatter Default = new();

    public List<KucoinSpotOrderBookChange>? Deserialize(
        ref JsonReader<byte> reader)
    {
        try
        {
            if (reader.ReadIsNull())
                return [];

            var i = 0;
            reader.ReadBeginArrayOrThrow();

            var result = _jsonFormatter ??= new List<KucoinSpotOrderBookChange>(64);
            result.Clear();

            while (!reader.TryReadIsEndArrayOrValueSeparator(ref i))
            {
                reader.ReadBeginArrayOrThrow();

                var utf8StringSpan = reader.ReadUtf8StringSpan();
                var price = SpanRawDecimalConverter.Parse(in utf8StringSpan);
                reader.SkipNextSegment();

                utf8StringSpan = reader.ReadUtf8StringSpan();
                var quantity = SpanRawDecimalConverter.Parse(in utf8StringSpan);
                reader.SkipNextSegment();

                utf8StringSpan = reader.ReadUtf8StringSpan();

                long seq;
                // An unparsable sequence, such as an empty string, becomes long.MaxValue instead
                // of failing the whole list. Trailing bytes after the digits are ignored because
                // the consumed count is discarded.
                if (Utf8Parser.TryParse(utf8StringSpan, out seq, out _, default) != true)
                    seq = long.MaxValue;

                reader.ReadEndArrayOrThrow();

                result.Add(new KucoinSpotOrderBookChange(price, quantity, seq));
            }

            // The copy is needed because the next call on the same thread clears the scratch list.
            return new List<KucoinSpotOrderBookChange>(result);
        }
        catch
        {
            return [];
        }
    }

    public List<KucoinSpotOrderBookChange>? Deserialize(
        ref JsonReader<char> reader)
    {
        throw new NotSupportedException();
    }

    public void Serialize(ref JsonWriter<byte> writer,
        List<KucoinSpotOrderBookChange> value)
    {
        throw new NotSupportedException();
    }

    public void Serialize(ref JsonWriter<char> writer,
        List<KucoinSpotOrderBookChange> value)
    {
        throw new NotSupportedException();
    }
}
