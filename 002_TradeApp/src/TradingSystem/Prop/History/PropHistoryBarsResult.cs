using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Prop.History;

/// <summary>
/// Completed-bar array produced from one logical Prop OHLC history request.
/// </summary>
internal sealed class PropHistoryBarsResult
{
    /// <summary>
    /// Holds the array as given, without copying.
    /// </summary>
    internal PropHistoryBarsResult(Kline[] bars, bool isStartOfHistoryReached)
    {
        Bars = bars;
        IsStartOfHistoryReached = isStartOfHistoryReached;
    }

    internal Kline[] Bars { get; }

    /// <summary>
    /// Tells the caller whether this request reached the start of the available history.
    /// </summary>
    internal bool IsStartOfHistoryReached { get; }
}
