/*
 * Declares a batch of candlesticks paired with a single interval type.
 */
using System.Collections.Generic;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Interfaces.Data
{
    interface IKlineData
    {
        KlineIntervalType IntervalType { get; }

        IEnumerable<IKline> Klines { get; }
    }
}
