/*
 * Reads a JSON array of order-book entries, each parsed by RawDecimalOrderBookEntry.ReadEntry,
 * into a new list. A per-thread scratch list collects the entries first, and they are then copied
 * out; only the byte-reader Deserialize is implemented.
 */
using System;
using System.Collections.Generic;
using SpanJson;
using IJsonFormatter = SpanJson.IJsonFormatter;
using TradeApp.Models.TradingSystem;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Binance.JsonFormatters;

internal sealed class BinanceOrderBookEntryArrayFormatter : ICustomJsonFormatter<List<RawDecimalOrderBookEntry>>
{
    #region Static members

    public static readonly BinanceOrderBookEntryArrayFormatter Default = new();
    /// <summary>
    /// There is one scratch list per thread, created with capacity 64 on first use and reused by
    /// later calls on that thread.
    /// </summary>
    [ThreadStatic]
    private static List<RawDecimalOrderBookEntry> _tempList;

    #endregion
    
    #region Implement ICustomJsonFormatter

    public object Arguments { get; set; }

    public List<RawDecimalOrderBookEntry> Deserialize(ref JsonReader<byte> reader)
    {
        // Unlike the kline formatter, a JSON null yields an empty list rather than null.
        if (reader.ReadIsNull())
            return new List<RawDecimalOrderBookEntry>();

        var index = 0;
        reader.ReadBeginArrayOrThrow();

        var resultList = _tempList ??= new List<RawDecimalOrderBookEntry>(64);
        resultList.Clear();

        try
        {
            while (!reader.TryReadIsEndArrayOrValueSeparator(ref index))
            {
                resultList.Add(RawDecimalOrderBookEntry.ReadEntry(ref reader));
            }
        }
        catch { resultList.Clear(); throw; }

        // The result is a fresh copy, so the next call can clear and refill the scratch list
        // without touching lists already returned.
        return new List<RawDecimalOrderBookEntry>(resultList);
    }

    public void Serialize(ref JsonWriter<byte> writer, List<RawDecimalOrderBookEntry> value) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> writer, List<RawDecimalOrderBookEntry> value) => throw new NotSupportedException();

    public List<RawDecimalOrderBookEntry> Deserialize(ref JsonReader<char> reader) => throw new NotSupportedException();

    #endregion
}
