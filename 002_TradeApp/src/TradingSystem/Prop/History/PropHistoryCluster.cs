/*
 * Immutable holder for one decoded order-flow candle and its volume-profile levels. The cluster
 * decoder creates it only for candles its filter accepts, and the mapper reads Time, Step and
 * Levels.
 */
namespace TradeApp.TradingSystem.Prop.History;

/// <summary>Decoded accumulated order-flow candle. Prices are integer ticks of <see cref="Step"/>.</summary>
internal sealed class PropHistoryCluster
{
    internal PropHistoryCluster(DateTime time, double step, int open, int high, int low, int close, int openPosition,
        IReadOnlyList<PropHistoryClusterLevel> levels)
    {
        Time = time;
        Step = step;
        Open = open;
        High = high;
        Low = low;
        Close = close;
        OpenPosition = openPosition;
        Levels = levels;
    }

    internal DateTime Time { get; }

    /// <summary>
    /// The same step applies to the candle prices and to every level's Price.
    /// </summary>
    internal double Step { get; }

    internal int Open { get; }

    internal int High { get; }

    internal int Low { get; }

    internal int Close { get; }

    internal int OpenPosition { get; }

    internal IReadOnlyList<PropHistoryClusterLevel> Levels { get; }
}
