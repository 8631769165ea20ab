/*
 * Turns a closed deal into a storable row with a Guid key, tied to its exchange connection by the
 * connection's ID and to its symbol only through the symbol's hash code. The parameterless
 * constructor leaves every field at its default, to be filled afterward. The other constructor
 * copies the deal's values once, and they are all value types, so later changes to the deal do not
 * reach the row.
 */
using System;
using System.ComponentModel.DataAnnotations;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Core.Utils;

namespace TradeApp.Models.Configuration
{
    internal sealed class DBDeal
    {
        public DBDeal()
        {
        }

        public DBDeal(IExchangeUserConnection connection, Deal deal )
        {
            this.ID = GuidUtility.GenerateNotCryptoQualityGuid();
            this.ConnectionID = connection.ID;
            this.SymbolHash = deal.Symbol.GetHashCode( );
            this.OpenTime = deal.OpenTime;
            this.CloseTime = deal.CloseTime;
            // Prices come from the deal's Int64 price forms and are read together with
            // TickSizeCount, which may be null.
            this.OpenPrice = deal.OpenPriceLong;
            this.ClosePrice = deal.ClosePriceLong;
            this.TickSizeCount = deal.TickSizeCount;
            this.Side = deal.Side;
            this.MaxQuantity = deal.MaxQuantity;
            this.Profit = deal.Profit;
            this.Fee = deal.Fee;
            this.FinRes = deal.FinRes;
        }

        [Key]
        public Guid ID { get; set; }

        public Guid ConnectionID { get; set; }

        public Int32 SymbolHash { get; set; }

        public DateTime OpenTime { get; set; }

        public DateTime CloseTime { get; set; }

        public Int64 OpenPrice { get; set; }

        public Int64 ClosePrice { get; set; }

        public Byte? TickSizeCount { get; set; }

        public OrderSide Side { get; set; }

        public Int64 MaxQuantity { get; set; }

        public Decimal Profit { get; set; }

        public Decimal Fee { get; set; }

        public Decimal FinRes { get; set; }
    }
}
