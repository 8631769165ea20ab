/*
 * Declares one fill on a symbol with price, quantity, fee, side, time and trade state; every
 * member except Symbol is settable.
 */
using System;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Interfaces.Data
{
    interface ITrade
    {
        ISymbol Symbol { get; }
        long Price { get; set; }
        long Quantity { get; set; }
        decimal Fee { get; set; }
        OrderSide Side { get; set; }
        DateTime CreateTime { get; set; }
        TradeStateEnum TradeState { get; set; }
    }
}
