/*
 * Turns decoded depth results into the generic order-book update type and supplies its sequence
 * rules. An incremental update is accepted only when its PreviousUpdateID equals the last applied
 * id, and updates at or below that id are dropped. PropOrderBook reports its whole current state
 * as one snapshot.
 */
using System;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Exchanges;

namespace TradeApp.TradingSystem.Prop.MarketData;

/// <summary>
/// OrderBook whose snapshot contains the complete decoded state.
/// </summary>
internal sealed class PropOrderBook : OrderBook
{
    internal PropOrderBook(Symbol symbol) : base(symbol)
    {
    }

    public override OrderBookUpdate GetCurrentSnapshot()
    {
        return new PropOrderBookUpdate
        {
            LastUpdateId = LastSequenceNumber,
            Asks = Asks,
            Bids = Bids,
            IsSnapshot = true
        };
    }
}

internal sealed class PropOrderBookUpdate : OrderBookUpdate
{
    /// <summary>
    /// FromDecodeResult sets PreviousUpdateID to Sequence - 1, so the first increment after
    /// snapshot 41 must carry sequence 42.
    /// </summary>
    public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID)
    {
        return PreviousUpdateID == lastSnapshotUpdateID;
    }

    public override bool IsIncrementUpdateValid(long previousUpdateID)
    {
        return PreviousUpdateID == previousUpdateID;
    }

    /// <summary>
    /// Stale or repeated updates are dropped: a LastUpdateId of 41 against a previous id of 41 is
    /// dropped.
    /// </summary>
    public override bool ShouldBeDropped(long previousUpdateID)
    {
        return LastUpdateId <= previousUpdateID;
    }

    public override bool ShouldBeDroppedByDOM(long previousUpdateID)
    {
        return ShouldBeDropped(previousUpdateID);
    }

    internal static PropOrderBookUpdate FromDecodeResult(
        Symbol symbol,
        PropMarketDepthDecodeResult result)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        // WaitingForSnapshot and SequenceGap results carry no levels and are refused here.
        if (!result.IsApplied)
        {
            throw new InvalidOperationException(
                "Only an applied Prop market-depth result can be published.");
        }

        if (symbol.TickSize <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(symbol),
                symbol.TickSize,
                "A Prop symbol must have a positive price step.");
        }

        // Snapshots have no predecessor, so PreviousUpdateID is null; an incremental update gets
        // Sequence - 1.
        return new PropOrderBookUpdate
        {
            LastUpdateId = result.Sequence,
            PreviousUpdateID = result.IsSnapshot ? null : result.Sequence - 1,
            IsSnapshot = result.IsSnapshot,
            Bids = BuildEntries(symbol, result.Bids),
            Asks = BuildEntries(symbol, result.Asks)
        };
    }

    private static OrderBookEntry[] BuildEntries(
        Symbol symbol,
        PropMarketDepthLevel[] levels)
    {
        if (levels.Length == 0)
        {
            return Array.Empty<OrderBookEntry>();
        }

        var result = new OrderBookEntry[levels.Length];
        for (var index = 0; index < levels.Length; index++)
        {
            var level = levels[index];
            // Raw prices count ticks: raw 12345 with a tick size of 0.01 gives 123.45, which
            // GetLongPrice then converts; sizes pass through unchanged.
            var price = level.RawPrice * symbol.TickSize;
            var longPrice = symbol.GetLongPrice(price);
            result[index] = new OrderBookEntry(longPrice, level.Size);
        }

        return result;
    }
}
