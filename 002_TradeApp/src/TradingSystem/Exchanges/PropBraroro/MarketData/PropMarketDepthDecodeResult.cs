namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData;

/// <summary>
/// Result produced by decoding one Prop market-depth message.
/// </summary>
internal readonly struct PropMarketDepthDecodeResult
{
    /// <summary>
    /// Initializes a decoded market-depth result.
    /// </summary>
    /// <param name="status">Decoder state after the payload was processed.</param>
    /// <param name="symbolId">Prop-native subscribed symbol identifier.</param>
    /// <param name="sequence">Series sequence carried by the payload.</param>
    /// <param name="isSnapshot">True when the payload replaces the visible book.</param>
    /// <param name="bids">Changed bid price levels in source ordering.</param>
    /// <param name="asks">Changed ask price levels in source ordering.</param>
    internal PropMarketDepthDecodeResult(
        PropMarketDepthDecodeStatus status,
        int symbolId,
        long sequence,
        bool isSnapshot,
        PropMarketDepthLevel[] bids,
        PropMarketDepthLevel[] asks)
    {
        // This is a value type with no validation. Empty always supplies empty arrays, never null,
        // for Bids and Asks.
        Status = status;
        SymbolId = symbolId;
        Sequence = sequence;
        IsSnapshot = isSnapshot;
        // For snapshots these hold the whole book in sorted order. For increments they hold the
        // changed rows only.
        Bids = bids;
        Asks = asks;
    }

    /// <summary>
    /// Gets the decoder state produced by this result.
    /// </summary>
    internal PropMarketDepthDecodeStatus Status { get; }

    /// <summary>
    /// Gets the Prop-native symbol identifier encoded in the source row.
    /// </summary>
    internal int SymbolId { get; }

    /// <summary>
    /// Gets the source row sequence.
    /// </summary>
    internal long Sequence { get; }

    /// <summary>
    /// Gets a value indicating whether bids and asks replace the local book.
    /// </summary>
    internal bool IsSnapshot { get; }

    /// <summary>
    /// Gets changed bid levels. A zero size removes that price.
    /// </summary>
    internal PropMarketDepthLevel[] Bids { get; }

    /// <summary>
    /// Gets changed ask levels. A zero size removes that price.
    /// </summary>
    internal PropMarketDepthLevel[] Asks { get; }

    /// <summary>
    /// Gets a value indicating whether the source row updated decoder state.
    /// </summary>
    internal bool IsApplied =>
        Status == PropMarketDepthDecodeStatus.Applied;

    /// <summary>
    /// Gets a value indicating whether symbol-level recovery is required.
    /// </summary>
    internal bool RequiresResynchronization =>
        Status == PropMarketDepthDecodeStatus.SequenceGap;

    /// <summary>
    /// Creates a result without decoded market-depth levels.
    /// </summary>
    /// <param name="status">Result status.</param>
    /// <param name="symbolId">Prop-native symbol identifier.</param>
    /// <param name="sequence">Row sequence when known.</param>
    /// <returns>The empty result.</returns>
    internal static PropMarketDepthDecodeResult Empty(
        PropMarketDepthDecodeStatus status,
        int symbolId,
        long sequence) =>
        new(
            status,
            symbolId,
            sequence,
            isSnapshot: false,
            Array.Empty<PropMarketDepthLevel>(),
            Array.Empty<PropMarketDepthLevel>());
}
