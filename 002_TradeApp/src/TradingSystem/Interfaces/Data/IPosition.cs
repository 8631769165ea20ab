/*
 * Declares a position on a symbol with its trades, quantity, entry price and profit figures, plus
 * an event for closing. Average price and profits are computed per CalculateAveragePriceType, and
 * profits also per ProfitDisplayType.
 */
using TradeApp.Models.Configuration.App.Enums;
using System;
using System.Collections.Generic;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Interfaces.Data
{
    interface IPosition : IMappable<IPosition>
    {
        /// <summary>
        /// Subscribers receive PositionClosedArgs; IsClosed itself has no setter.
        /// </summary>
        event EventHandler<PositionClosedArgs> OnPositionClosed;

        ISymbol Symbol { get; }

        Guid ID { get; }

        long Quantity { get; set; }
        decimal UnrealizedPnl { get; set; }

        long EntryPrice { get; set; }

        bool IsClosing { get; set; }

        bool IsClosed { get; }

        bool IsReversed { get; set; }

        TradeStateEnum LastTradeState { get; }

        List<ITrade> Trades { get; }

        decimal CurrentProfit { get; set; }

        void AddTrade(ITrade trade);

        long GetAveragePrice(CalculateAveragePriceType mode);

        decimal GetUnrealizedProfit(CalculateAveragePriceType mode, ProfitDisplayType type);
        decimal GetFullProfit(CalculateAveragePriceType mode, ProfitDisplayType type);

        /// <summary>
        /// isReduceOnly corresponds to the ReduceOnly flag that an IOrder carries.
        /// </summary>
        IOrder GetCloseOrder(bool isReduceOnly);

        void RestorePositionManually();

        /// <summary>
        /// Calculates the Quantity in USDT or USDC using EntryPrice.
        /// </summary>
        long GetQuantityUSD(CalculateAveragePriceType mode);
    }

}
