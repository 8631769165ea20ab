/*
 * Defines the shared shape of an average-price tracker: subclasses take trades, shrink the
 * position and recompute Price. The base keeps Price and a quantity-weighted average helper.
 */
using System;

namespace TradeApp.Models.TradingSystem.AveragePrices
{
    internal abstract class AveragePriceBase
    {
        public abstract void UpdatePrice();

        public abstract void Reset();

        public abstract void DecreaseQuantity(long quantity, long sizeStep, long price);

        public long Price { get; set; }

        public virtual void Clear()
        {
            Price = 0;
        }

        public virtual void NewTrade(Trade execution, bool needClear = false)
        {
            if (needClear)
            {
                Clear();
            }
        }

        /// <summary>
        /// Gives a volume-weighted average, cut down by integer division. For example, trades (100,
        /// qty 2) and (130, qty 1) give 330 / 3 = 110. Null entries are skipped, and an empty array
        /// or zero total volume returns 0.
        /// </summary>
        protected long GetAverageByTrades(Trade[] trades)
        {
            if (trades.Length == 0)
            {
                return 0;
            }

            Int128 priceVolume = 0;
            Int64 volume = 0;

            foreach (Trade trade in trades)
            {
                if (trade is null)
                {
                    continue;
                }

                // Int128 keeps price times quantity from overflowing long before the division.
                priceVolume += (Int128)trade.Price * trade.Quantity;
                volume += trade.Quantity;
            }

            return volume == 0 ? 0 : (Int64)(priceVolume / volume);
        }
    }
}
