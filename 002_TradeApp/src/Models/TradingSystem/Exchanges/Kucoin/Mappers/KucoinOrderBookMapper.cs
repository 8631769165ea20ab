using Braroro.Shared.Utils;
using System;
using System.Collections.Generic;
using Braroro.Utils;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Mappers;

/// <summary>
/// Handles conversion between Kucoin and internal orderbook representations.
/// </summary>
internal static class KucoinOrderBookMapper
{
    #region ToOrderBookUpdate

    /// <summary>
    /// Converts a Kucoin spot order book response to an internal <see cref="OrderBookUpdate"/>.
    /// </summary>
    public static OrderBookUpdate ToOrderBookUpdate(
        this KucoinSpotOrderBookResponse kucoinOrderbook,
        Symbol symbol)
    {
        // A snapshot carries only LastUpdateId; FirstUpdateID and the per-level sequences are left
        // unset.
        return new KucoinSpotOrderBookUpdate
        {
            Bids = ConvertEntries(symbol, kucoinOrderbook.Bids),
            Asks = ConvertEntries(symbol, kucoinOrderbook.Asks),
            LastUpdateId = kucoinOrderbook.Sequence
        };
    }

    /// <summary>
    /// Converts a Kucoin spot order book message to an internal <see cref="OrderBookUpdate"/>.
    /// </summary>
    public static OrderBookUpdate ToOrderBookUpdate(
        this KucoinSpotOrderBookMessage kucoinOrderbook,
        Symbol symbol)
    {
        // Either side may be absent in a delta, so a missing list is treated as no changes on that
        // side.
        var bids = kucoinOrderbook.Changes.Bids ?? new List<KucoinSpotOrderBookChange>();
        var asks = kucoinOrderbook.Changes.Asks ?? new List<KucoinSpotOrderBookChange>();

        // BidSequences and AskSequences stay index-aligned with Bids and Asks, one sequence per
        // converted change.
        return new KucoinSpotOrderBookUpdate
        {
            FirstUpdateID = kucoinOrderbook.SequenceStart,
            LastUpdateId = kucoinOrderbook.SequenceEnd,
            Bids = ConvertChanges(symbol, bids),
            Asks = ConvertChanges(symbol, asks),
            BidSequences = ExtractSequences(bids),
            AskSequences = ExtractSequences(asks)
        };
    }

    /// <summary>
    /// Converts a Kucoin futures order book response to an internal <see cref="OrderBookUpdate"/>.
    /// </summary>
    public static OrderBookUpdate ToOrderBookUpdate(
        this KucoinFuturesOrderBookResponse kucoinOrderbook,
        Symbol symbol)
    {
        return new KucoinFuturesOrderBookUpdate
        {
            Bids = ConvertEntries(symbol, kucoinOrderbook.Bids),
            Asks = ConvertEntries(symbol, kucoinOrderbook.Asks),
            LastUpdateId = kucoinOrderbook.Sequence
        };
    }

    /// <summary>
    /// Converts a Kucoin futures order book message to an internal <see cref="OrderBookUpdate"/>.
    /// </summary>
    public static OrderBookUpdate ToOrderBookUpdate(
        this KucoinFuturesOrderBookMessage kucoinOrderbook,
        Symbol symbol)
    {
        var change = kucoinOrderbook.Change;

        // Futures quantities arrive in contracts and are multiplied by ContractValue before
        // scaling, so with ContractValue 0.01, 5 contracts become 0.05 base units.
        var entry = new OrderBookEntry(
            NumericUtility.ToScaled(change.Price, symbol.TickSizeCount),
            symbol.GetLongQuantity(change.Quantity.ApplyContractValue(symbol.ContractValue)));

        // A futures delta holds a single level; it lands on the bid or ask side by its Side and
        // the other side is empty.
        return new KucoinFuturesOrderBookUpdate
        {
            LastUpdateId = kucoinOrderbook.Sequence,
            Bids = change.Side == OrderSide.Buy ? new[] { entry } : Array.Empty<OrderBookEntry>(),
            Asks = change.Side == OrderSide.Sell ? new[] { entry } : Array.Empty<OrderBookEntry>()
        };
    }

    #endregion

    #region Private

    /// <summary>
    /// Converts spot changes (price/quantity pairs) into <see cref="OrderBookEntry"/> array.
    /// </summary>
    private static OrderBookEntry[] ConvertChanges(Symbol symbol, List<KucoinSpotOrderBookChange> changes)
    {
        // Returns the shared empty array instead of allocating one for an empty side.
        if (changes.Count == 0)
            return Array.Empty<OrderBookEntry>();

        OrderBookEntry[] result = new OrderBookEntry[changes.Count];

        for (int i = 0; i < changes.Count; i++)
        {
            var change = changes[i];
            // Spot quantities are scaled directly by StepSizeCount; no contract value applies to
            // spot.
            result[i] = new OrderBookEntry(
                NumericUtility.ToScaled(change.Price, symbol.TickSizeCount),
                NumericUtility.ToScaled(change.Quantity, symbol.StepSizeCount));
        }

        return result;
    }

    /// <summary>
    /// Extracts sequence numbers from spot changes.
    /// </summary>
    private static long[] ExtractSequences(List<KucoinSpotOrderBookChange> changes)
    {
        if (changes.Count == 0)
            return Array.Empty<long>();

        long[] result = new long[changes.Count];

        for (int i = 0; i < changes.Count; i++)
            result[i] = changes[i].Sequence;

        return result;
    }

    /// <summary>
    /// Converts raw decimal entries into <see cref="OrderBookEntry"/> array.
    /// </summary>
    private static OrderBookEntry[] ConvertEntries(Symbol symbol, List<RawDecimalOrderBookEntry> entries)
    {
        // Spot snapshot entries keep their order, and an empty list yields an empty array.
        var result = new OrderBookEntry[entries.Count];

        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            result[i] = new OrderBookEntry(
                NumericUtility.ToScaled(e.Price, symbol.TickSizeCount),
                NumericUtility.ToScaled(e.Quantity, symbol.StepSizeCount));
        }

        return result;
    }

    /// <summary>
    /// Converts futures full order book entries into <see cref="OrderBookEntry"/> array.
    /// </summary>
    private static OrderBookEntry[] ConvertEntries(Symbol symbol, KucoinFullOrderBookEntry[] entries)
    {
        var result = new OrderBookEntry[entries.Length];

        for (int i = 0; i < entries.Length; i++)
        {
            var e = entries[i];

            // Full futures book quantities are in contracts, so ContractValue is applied before
            // converting to the internal long quantity.
            result[i] = new OrderBookEntry(
                symbol.GetLongPrice(e.Price),
                symbol.GetLongQuantity(e.Quantity.ApplyContractValue(symbol.ContractValue)));
        }

        return result;
    }

    #endregion
}
