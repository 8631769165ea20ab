/*
 * Declares an exchange order: identifiers, symbol, type, side, status with reject details, prices,
 * quantities and flags for closing a position and reduce-only. Prices are nullable longs, while
 * quantities are decimals. Clone produces a concrete Order for a given connection.
 */
using System;
using TradeApp.Core.Interfaces;
using Braroro;
using TradeApp.Models.TradingSystem;
using OrderModifyingStatus = Braroro.Enums.OrderModifyingStatus;

namespace TradeApp.TradingSystem.Interfaces.Data
{
    interface IOrder : IMappable<IOrder>
    {
        Guid ExchangeConnectionID { get; set; }
        string ExchangeOrderID { get; set; }
        string ClientID { get; set; }
        ISymbol Symbol { get; }
        global::Braroro.Enums.OrderType Type { get; set; }
        global::Braroro.Enums.OrderSide Side { get; }

        global::Braroro.Enums.OrderStatus Status { get; set; }
        global::Braroro.Enums.OrderRejectReason? RejectReason { get; set; }
        string RejectReasonOriginal { get; set; }
        long? Price { get; set; }

        long? StopPrice { get; set; }
        long? CurrentPriceService { get; set; }

        decimal Quantity { get; set; }
        /// <summary>
        /// QuantityUSD is read-only and nullable, unlike Quantity.
        /// </summary>
        decimal? QuantityUSD { get; }

        int? TrailingDelta { get; set; }
        decimal ExecutedQuantity { get; set; }
        bool IsPositionClose { get; set; }
        
        bool IsAltCloseMode { get; set; }

        bool ReduceOnly { get; set; }

        DateTime CreateTime { get; }

        DateTime? UpdateTime { get; set; }

        uint? Ping { get; set; }

        OrderModifyingStatus ModifyingStatus { get; set; }
        bool IsTrigger { get; set; }

        IPosition Position { get; set; }

        /// <summary>
        /// The generateNewID flag decides whether the copy gets a new ID.
        /// </summary>
        Order Clone(IExchangeUserConnectionByType connection, bool generateNewID);
    }
}
