/*
 * Declares a finished round trip on a symbol: open and close times and prices, side, peak
 * quantity, profit, fee and net result.
 */
using System;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Interfaces.Data
{
    interface IDeal
    {
        Guid ConnectionId { get; set; }

        ISymbol Symbol { get; }

        DateTime OpenTime { get; }
        DateTime CloseTime { get; }

        /// <summary>
        /// Prices are longs, the scaled form that ISymbol.GetRealPrice turns back into decimals.
        /// </summary>
        long OpenPrice { get; }
        long ClosePrice { get; }

        OrderSide Side { get; }

        long MaxQuantity { get; }

        decimal Profit { get; }
        decimal Fee { get; }

        decimal FinRes { get; }
    }
}
