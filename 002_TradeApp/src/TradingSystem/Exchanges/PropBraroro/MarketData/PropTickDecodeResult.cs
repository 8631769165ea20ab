namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData;

/// <summary>
/// Result produced by Prop tick decode and validation.
/// </summary>
internal readonly struct PropTickDecodeResult
{
    /// <summary>
    /// Initializes a decoded, ignored, or recovery-required tick result.
    /// </summary>
    internal PropTickDecodeResult(
        PropTickDecodeStatus status,
        int symbolId,
        long sequence,
        bool isSnapshot,
        DateTime time,
        long rawPrice,
        long size,
        long openInterest,
        bool isBuy)
    {
        // Fields other than Status, SymbolId and Sequence are meaningful only when Status is
        // Applied. Empty fills them with zero, default time and isBuy false.
        Status = status;
        SymbolId = symbolId;
        Sequence = sequence;
        IsSnapshot = isSnapshot;
        Time = time;
        RawPrice = rawPrice;
        Size = size;
        OpenInterest = openInterest;
        IsBuy = isBuy;
    }

    /// <summary>
    /// Gets the decoder state produced by this result.
    /// </summary>
    internal PropTickDecodeStatus Status { get; }

    /// <summary>
    /// Gets the Prop-native symbol identifier encoded in the source row.
    /// </summary>
    internal int SymbolId { get; }

    /// <summary>
    /// Gets the source row sequence.
    /// </summary>
    internal long Sequence { get; }

    /// <summary>
    /// Gets a value indicating whether the row carried replacement state.
    /// </summary>
    internal bool IsSnapshot { get; }

    /// <summary>
    /// Gets the exchange event time, including millisecond precision.
    /// </summary>
    internal DateTime Time { get; }

    /// <summary>
    /// Gets the scaled integer price before conversion to a decimal price.
    /// </summary>
    internal long RawPrice { get; }

    /// <summary>
    /// Gets the trade size. It is 0 when the source mask omitted the field.
    /// </summary>
    internal long Size { get; }

    /// <summary>
    /// Gets the open-interest value. It is 0 when not present.
    /// </summary>
    internal long OpenInterest { get; }

    /// <summary>
    /// Gets a value indicating whether the resolved aggressor side is buy.
    /// </summary>
    internal bool IsBuy { get; }

    /// <summary>
    /// Gets a value indicating whether the source row updated decoder state.
    /// </summary>
    internal bool IsApplied =>
        Status == PropTickDecodeStatus.Applied;

    /// <summary>
    /// Gets a value indicating whether symbol-level recovery is required.
    /// </summary>
    internal bool RequiresResynchronization =>
        Status == PropTickDecodeStatus.SequenceGap;

    /// <summary>
    /// Creates a result that carries no decoded tick fields.
    /// </summary>
    /// <param name="status">Decoder state explaining the empty result.</param>
    /// <param name="symbolId">Prop-native symbol identifier if known.</param>
    /// <param name="sequence">Source row sequence if known.</param>
    /// <returns>An empty decode result.</returns>
    internal static PropTickDecodeResult Empty(
        PropTickDecodeStatus status,
        int symbolId,
        long sequence) =>
        new(
            status,
            symbolId,
            sequence,
            isSnapshot: false,
            default,
            0,
            0,
            0,
            isBuy: false);
}
