namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData;

/// <summary>
/// Result produced by Prop security-information decode and validation.
/// </summary>
internal readonly struct PropSecurityDecodeResult
{
    /// <summary>
    /// Initializes a decoded security-information result.
    /// </summary>
    internal PropSecurityDecodeResult(
        PropSecurityDecodeStatus status,
        int symbolId,
        long sequence,
        bool isSnapshot,
        long bidPrice,
        long askPrice,
        long lastPrice,
        long volume,
        long trades,
        long value,
        long change,
        long priceStepValue,
        long auctionPrice,
        long priceMin = 0,
        long priceMax = 0)
    {
        // Optional fields default to 0, so a zero value cannot be told apart from an absent field.
        Status = status;
        SymbolId = symbolId;
        Sequence = sequence;
        IsSnapshot = isSnapshot;
        BidPrice = bidPrice;
        AskPrice = askPrice;
        LastPrice = lastPrice;
        Volume = volume;
        Trades = trades;
        Value = value;
        Change = change;
        PriceStepValue = priceStepValue;
        // PriceMin and PriceMax are optional and default to 0 when the caller omits them.
        PriceMin = priceMin;
        PriceMax = priceMax;
        AuctionPrice = auctionPrice;
    }

    /// <summary>
    /// Gets the decoder state produced by this result.
    /// </summary>
    internal PropSecurityDecodeStatus Status { get; }

    /// <summary>
    /// Gets the Prop-native symbol identifier encoded in the source row.
    /// </summary>
    internal int SymbolId { get; }

    /// <summary>
    /// Gets the source row sequence.
    /// </summary>
    internal long Sequence { get; }

    /// <summary>
    /// Gets a value indicating whether the payload replaced all current state.
    /// </summary>
    internal bool IsSnapshot { get; }

    /// <summary>
    /// Gets the raw best-bid value when its mask bit was present.
    /// </summary>
    internal long BidPrice { get; }

    /// <summary>
    /// Gets the raw best-ask value when its mask bit was present.
    /// </summary>
    internal long AskPrice { get; }

    /// <summary>
    /// Gets the raw last-trade value when its mask bit was present.
    /// </summary>
    internal long LastPrice { get; }

    /// <summary>
    /// Gets the raw cumulative volume when its mask bit was present.
    /// </summary>
    internal long Volume { get; }

    /// <summary>
    /// Gets the raw cumulative trade count when its mask bit was present.
    /// </summary>
    internal long Trades { get; }

    /// <summary>
    /// Gets the raw cumulative trade value when its mask bit was present.
    /// </summary>
    internal long Value { get; }

    /// <summary>
    /// Gets the raw price change when its mask bit was present.
    /// </summary>
    internal long Change { get; }

    /// <summary>
    /// Gets the raw minimum price step when its mask bit was present.
    /// </summary>
    internal long PriceStepValue { get; }

    /// <summary>
    /// Gets the raw minimum price when its mask bit was present.
    /// </summary>
    internal long PriceMin { get; }

    /// <summary>
    /// Gets the raw maximum price when its mask bit was present.
    /// </summary>
    internal long PriceMax { get; }

    /// <summary>
    /// Gets the raw auction price when its mask bit was present.
    /// </summary>
    internal long AuctionPrice { get; }

    /// <summary>
    /// Gets a value indicating whether the source row updated decoder state.
    /// </summary>
    internal bool IsApplied =>
        Status == PropSecurityDecodeStatus.Applied;

    /// <summary>
    /// Gets a value indicating whether symbol-level recovery is required.
    /// </summary>
    internal bool RequiresResynchronization =>
        Status == PropSecurityDecodeStatus.SequenceGap;

    /// <summary>
    /// Creates a result that carries no applied security-information fields.
    /// </summary>
    /// <param name="status">Decoder state explaining the empty result.</param>
    /// <param name="symbolId">Prop-native symbol identifier if known.</param>
    /// <param name="sequence">Row sequence if known.</param>
    /// <returns>An empty decode result.</returns>
    internal static PropSecurityDecodeResult Empty(
        PropSecurityDecodeStatus status,
        int symbolId,
        long sequence) =>
        new(
            status,
            symbolId,
            sequence,
            isSnapshot: false,
            0,
            0,
            0,
            0,
            0,
            0,
            0,
            0,
            0);
}
