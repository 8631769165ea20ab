/*
 * Tracks the average entry price of a net position from signed trade flow. Buys add and sells
 * subtract quantity and value, and DecreaseQuantity takes part of the position off at a given
 * price. Price changes only when UpdatePrice is called.
 */
using System;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.AveragePrices
{
    internal sealed class DynamicAveragePrice : AveragePriceBase
    {
        private long _positionQuantity;
        private Int128 _valueOfPositions;

        public override void Reset()
        {
            Price = 0;
            _positionQuantity = 0;
            _valueOfPositions = 0;
        }

        public override void UpdatePrice()
        {
            // For example, buy 2 at 100 and 1 at 130 give value 330 over 3, so Price becomes 110;
            // a flat position gives 0.
            Price = (_positionQuantity == 0) ? 0 : (Int64)(_valueOfPositions / _positionQuantity);
        }

        public override void NewTrade(Trade execution, bool needClear = false)
        {
            long tradeQuantity = execution.Quantity * (execution.Side == OrderSide.Buy ? 1 : -1);

            _valueOfPositions += (Int128)tradeQuantity * execution.Price;
            _positionQuantity += tradeQuantity;
        }

        public override void DecreaseQuantity(long quantity, long sizeStep, long price)
        {
            // The sign of the held quantity moves a long or a short toward zero. On a flat
            // position the sign is 0, so nothing changes.
            Int64 positionType = Math.Sign(_positionQuantity);
            _positionQuantity -= quantity * positionType;
            _valueOfPositions -= (Int128)price * quantity * positionType;
        }
    }
}
