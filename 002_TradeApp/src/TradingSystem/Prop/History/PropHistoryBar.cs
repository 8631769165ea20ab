/*
 * Immutable value for one decoded OHLC bar. The decoder fills every property once through the
 * constructor, and record-struct equality compares all ten of them.
 */
namespace TradeApp.TradingSystem.Prop.History;

/// <summary>Decoded OHLC bar. Prices are integer ticks of <see cref="Step"/>.</summary>
internal readonly record struct PropHistoryBar
{
    internal PropHistoryBar(DateTime time, double step, int open, int high, int low, int close, int bid, int ask,
        int trades, int openPosition)
    {
        Time = time;
        Step = step;
        Open = open;
        High = high;
        Low = low;
        Close = close;
        Bid = bid;
        Ask = ask;
        Trades = trades;
        OpenPosition = openPosition;
    }

    internal DateTime Time { get; }

    /// <summary>
    /// Multiplying a price field by Step gives the price: Close 1234 with Step 0.25 is 308.5.
    /// </summary>
    internal double Step { get; }

    internal int Open { get; }

    internal int High { get; }

    internal int Low { get; }

    internal int Close { get; }

    internal int Bid { get; }

    internal int Ask { get; }

    internal int Trades { get; }

    internal int OpenPosition { get; }
}
