/*
 * Spot-market order handling for Hyperliquid, layered on the shared strategic order handler.
 * Stop-loss and take-profit orders are built from the account's current position, closing it on
 * the opposite side with a stop price offset from the dynamic average price. A replacement
 * registers the new order with the main handler and stores it in DelayedOrders under the old
 * order's client ID. Cancellation and placement-error handling consult that collection, so orders
 * still held there get no cancel message over the bus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TradeApp.Core;
using TradeApp.Core.Extensions;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid.Trading
{
    internal sealed class HyperliquidSpotStrategicOrderHandler : ExchangeStrategicOrderHandler
    {
        public HyperliquidSpotStrategicOrderHandler(StrategicOrderHandler mainHandler) : base(mainHandler, ExchangeType.Hyperliquid, SymbolType.Spot)
        {
        }

        /// <summary>
        /// Lets another exchange type reuse the Hyperliquid spot logic.
        /// </summary>
        public HyperliquidSpotStrategicOrderHandler(StrategicOrderHandler mainHandler, ExchangeType exchangeType) : base(mainHandler, exchangeType, SymbolType.Spot)
        {
        }

        public override void ActualizeOrder(Order order)
        {
            ActualizeOrder(order, true);
        }

        public override bool CancelOrder(Order order)
        {
            // A replacement order still waiting in DelayedOrders gets no bus cancel message, but
            // it is still passed to MainHandler below.
            if (DelayedOrders.All(item => !string.Equals(item.Value.Order.ClientID, order.ClientID, StringComparison.Ordinal)))
            {
                ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrder(order));
            }

            MainHandler.AddCancelOrder(order);
            return true;
        }

        public override Order CreateStopLoss(AutoOrderParams autoOrderParams)
        {
            IExchangeUserConnection connection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
            // A missing connection, position or typed connection gives null rather than an
            // exception.
            if (connection == null)
            {
                return null;
            }

            Position position = connection.Account.GetPosition(autoOrderParams.Symbol);
            if (position == null)
            {
                return null;
            }

            IExchangeUserConnectionByType connectionByType = connection.GetUserConnection(autoOrderParams.Symbol.Type);
            if (connectionByType == null)
            {
                return null;
            }

            Order stopLossOrder = CreateAutoOrder(connectionByType.GenerateClientOrderID(), autoOrderParams, position);
            long? openPrice = position.GetAveragePrice(CalculateAveragePriceType.Dynamic);
            // A Buy side means a short position is being closed, so the stop-loss offset is
            // positive (above the entry). For a long position with Offset 2, the value passed is
            // -2.
            decimal offset = (stopLossOrder.Side == OrderSide.Buy ? 1 : -1) * autoOrderParams.Offset;
            stopLossOrder.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(openPrice, offset, autoOrderParams.OffsetMode, autoOrderParams.Symbol);
            return stopLossOrder;
        }

        public override Order CreateTakeProfit(AutoOrderParams autoOrderParams)
        {
            IExchangeUserConnection connection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
            if (connection == null)
            {
                return null;
            }

            Position position = connection.Account.GetPosition(autoOrderParams.Symbol);
            if (position == null)
            {
                return null;
            }

            IExchangeUserConnectionByType connectionByType = connection.GetUserConnection(autoOrderParams.Symbol.Type);
            if (connectionByType == null)
            {
                return null;
            }

            Order takeProfitOrder = CreateAutoOrder(connectionByType.GenerateClientOrderID(), autoOrderParams, position);
            long? openPrice = position.GetAveragePrice(CalculateAveragePriceType.Dynamic);
            // The sign is the reverse of the stop loss: a long position (Sell side) with Offset 2
            // passes +2.
            decimal offset = (takeProfitOrder.Side == OrderSide.Buy ? -1 : 1) * autoOrderParams.Offset;
            takeProfitOrder.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(openPrice, offset, autoOrderParams.OffsetMode, autoOrderParams.Symbol);
            return takeProfitOrder;
        }

        public override void OnOrderPlaceError(string orderID)
        {
            // If the returned ID differs from the failed one, only that main order entry is
            // removed. Otherwise the strategic order with the failed ID is cancelled through
            // CancelOrder.
            string mainOrderID = ClearDelayedOrders(orderID);
            if (!string.Equals(mainOrderID, orderID, StringComparison.Ordinal))
            {
                MainHandler.OnlyRemoveByID(mainOrderID);
                return;
            }

            Order order = MainHandler.GetStrategicOrderByID(orderID);
            if (order != null)
            {
                CancelOrder(order);
            }
        }

        public override void PrepareOrderToPlace(ref Order order)
        {
            ExchangeAccount account = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID].Account;
            // Without a position the order keeps its quantity.
            if (account.GetPosition(order.Symbol) is not { } position) return;
            // The size comes from the position, not the order. Math.Abs makes a short position's
            // negative quantity usable as an order size.
            order.Quantity = Math.Abs(order.Symbol.GetRealQuantity(position.Quantity));
        }

        public override void ReplaceOrder(Order newOrder, Order oldOrder, string sourceID = null)
        {
            ClearEquals(ref newOrder, oldOrder);
            // The new order is registered immediately, while its placement is keyed to the old
            // order's client ID.
            MainHandler.AddStrategicOrder(newOrder);

            DelayedOrder delayedOrder = new DelayedOrder
            {
                Order = newOrder,
                SourceID = sourceID
            };
            // If an entry for this old client ID already exists, TryAdd keeps the earlier one and
            // this replacement is not stored.
            DelayedOrders.TryAdd(oldOrder.ClientID, delayedOrder);
        }

        private static Order CreateAutoOrder(string clientID, AutoOrderParams autoOrderParams, Position position)
        {
            // The side is opposite to the position sign: a positive quantity gives Sell and zero
            // or negative gives Buy.
            Order stopLossOrder = new Order(clientID, autoOrderParams.Symbol, autoOrderParams.OrderType, position.Quantity > 0 ? OrderSide.Sell : OrderSide.Buy, DateTime.Now)
            {
                ExchangeConnectionID = autoOrderParams.ExchangeConnectionID,
                IsPositionClose = true,
                Quantity = autoOrderParams.OrderType == OrderType.TakeProfit ? position.Quantity : 0
            };

            return stopLossOrder;
        }
    }
}
