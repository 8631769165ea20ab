/*
 * Immutable order-book level holding the price and quantity as long integers next to the raw text
 * they were taken from, read through the IOrderBookEntry properties.
 */
#region Using directives

using System.Runtime.CompilerServices;
using TradeApp.TradingSystem.Interfaces.Data;

#endregion

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget
{
    internal readonly struct BitgetOrderBookEntry : IOrderBookEntry
    {
        #region Fields

        private readonly long quantity;
        private readonly long price;
        private readonly string rawStringQuantity;
        private readonly string rawStringPrice;

        #endregion

        #region Properties

        public long Quantity => quantity;
        public long Price => price;
        public string RawQuantity => rawStringQuantity;
        public string RawPrice => rawStringPrice;

        #endregion

        #region Implementation

        /// <summary>
        /// Takes price before quantity, the reverse of the field order. The raw strings are stored
        /// as given, and nothing checks them against the long values.
        /// </summary>
        public BitgetOrderBookEntry(long price, long quantity, string rawPrice, string rawQuantity)
        {
            this.quantity = quantity;
            this.price = price;
            this.rawStringQuantity = rawQuantity;
            this.rawStringPrice = rawPrice;
        }

        #endregion
    }
}
