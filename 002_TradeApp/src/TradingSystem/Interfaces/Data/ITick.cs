/*
 * Declares one market trade tick with price, quantity, time and side, which can be cloned and
 * compared for equality.
 */
using System;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Interfaces.Data
{
    interface ITick : ICloneable, IEquatable<ITick>
    {
        long Price { get; }
        long Quantity { get; }
        DateTime TradeTime { get; }
        OrderSide OrderSide { get; }
    }
}
