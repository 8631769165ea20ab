/*
 * Declares one candlestick of a given interval with open, high, low and close prices, a volume and
 * a closed flag.
 */
using Braroro.Enums;

namespace TradeApp.TradingSystem.Interfaces.Data
{
    interface IKline
    {
        decimal OpenPrice { get; }

        decimal ClosePrice { get; }

        long StartTime { get; }

        decimal HighPrice { get; }

        decimal LowPrice { get; }

        decimal Volume { get; set; }

        bool IsClosed { get; set; }

        KlineIntervalType IntervalType { get; }
    }
}
