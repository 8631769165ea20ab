using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData;

/// <summary>
/// Internal order-book update produced by decoded Prop market depth.
/// </summary>
internal sealed class PropOrderBookUpdate : OrderBookUpdate
{
    /// <summary>
    /// Validates that the first incremental row directly follows the snapshot sequence.
    /// </summary>
    /// <param name="lastSnapshotUpdateID">Sequence of the accepted snapshot.</param>
    /// <returns>True when the first increment continues the snapshot.</returns>
    public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID) =>
        PreviousUpdateID == lastSnapshotUpdateID;

    /// <summary>
    /// Validates that an increment directly follows the previously applied sequence.
    /// </summary>
    /// <param name="previousUpdateID">Sequence expected immediately before this update.</param>
    /// <returns>True when this update is the expected next sequence.</returns>
    public override bool IsIncrementUpdateValid(long previousUpdateID) =>
        PreviousUpdateID == previousUpdateID;

    /// <summary>
    /// Determines whether this update is at or before the consumer watermark.
    /// </summary>
    /// <param name="previousUpdateID">Latest already-consumed sequence.</param>
    /// <returns>True when the update must not be applied again.</returns>
    public override bool ShouldBeDropped(long previousUpdateID) =>
        LastUpdateId <= previousUpdateID;

    /// <summary>
    /// Applies the same stale-update predicate required by Prop snapshot stitching.
    /// </summary>
    /// <param name="previousUpdateID">Latest already-consumed sequence.</param>
    /// <returns>True when the update is obsolete.</returns>
    public override bool ShouldBeDroppedByDOM(long previousUpdateID) =>
        ShouldBeDropped(previousUpdateID);

    /// <summary>
    /// Converts one source-neutral decoder result to the internal DOM update.
    /// </summary>
    /// <param name="symbol">Runtime symbol owning the subscription.</param>
    /// <param name="result">Decoded market-depth result.</param>
    /// <returns>A self-contained order-book update.</returns>
    internal static PropOrderBookUpdate FromDecodeResult(
        Symbol symbol,
        PropMarketDepthDecodeResult result)
    {
        // Only Applied results can be turned into an update. Results that are waiting for a
        // snapshot or report a gap carry no levels to publish.
        ArgumentNullException.ThrowIfNull(symbol);
        if (!result.IsApplied)
        {
            throw new InvalidOperationException("Only an applied Prop market-depth result can be published.");
        }

        // A non-positive tick size would turn every raw price into zero or a negative value, so it
        // is rejected.
        if (symbol.TickSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(symbol), symbol.TickSize, "A Prop symbol must have a positive price step.");
        }

        // An increment claims Sequence − 1 as its predecessor, so the DOM can use
        // IsIncrementUpdateValid to check continuity. Snapshots have no predecessor.
        return new PropOrderBookUpdate
        {
            LastUpdateId = result.Sequence,
            PreviousUpdateID = result.IsSnapshot ? null : result.Sequence - 1,
            IsSnapshot = result.IsSnapshot,
            Bids = ToDomEntries(symbol, result.Bids),
            Asks = ToDomEntries(symbol, result.Asks)
        };
    }

    private static OrderBookEntry[] ToDomEntries(
        Symbol symbol,
        PropMarketDepthLevel[] levels)
    {
        if (levels.Length == 0)
        {
            return Array.Empty<OrderBookEntry>();
        }

        OrderBookEntry[] entries = new OrderBookEntry[levels.Length];
        for (int index = 0; index < levels.Length; index++)
        {
            PropMarketDepthLevel level = levels[index];
            // The raw price counts ticks. Example: raw 12345 with a tick of 0.01 gives 123.45,
            // which is then mapped to the symbol's long DOM price.
            decimal price = level.RawPrice * symbol.TickSize;
            long domPrice = symbol.GetLongPrice(price);
            entries[index] = new OrderBookEntry(domPrice, level.Size);
        }

        return entries;
    }
}
