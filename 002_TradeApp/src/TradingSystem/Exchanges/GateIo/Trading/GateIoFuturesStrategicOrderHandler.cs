/*
 * Builds and manages stop-loss and take-profit orders that close futures positions, taking their
 * side, quantity and trigger price from the account's current position. Cancels and placement
 * errors are routed to MainHandler. Replacements are kept in DelayedOrders, keyed by the client ID
 * of the order they replace. A cancel reaches the trading system only when no delayed replacement
 * holds that client ID.
 */
using System;
using Braroro.Enums;
using TradeApp.Core;
using System.Linq;
using TradeApp.TradingSystem.Trading;
using TradeApp.Models.TradingSystem;
using System.Collections.Generic;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.TradingSystem.Exchanges.GateIo.Trading;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading
{
    internal sealed class GateIoFuturesStrategicOrderHandler : ExchangeStrategicOrderHandler
    {
        public GateIoFuturesStrategicOrderHandler(StrategicOrderHandler mainHandler) : base(mainHandler, ExchangeType.GateIo, SymbolType.Future) { }
        public GateIoFuturesStrategicOrderHandler(StrategicOrderHandler mainHandler, ExchangeType exchangeType) : base(mainHandler, exchangeType, SymbolType.Future) { }

        /// <summary>
        /// Passes whether the order is a take-profit as the flag for the base overload.
        /// </summary>
        public override void ActualizeOrder(Order order) => ActualizeOrder(order, order.Type == OrderType.TakeProfit);

        public override bool CancelOrder(Order order)
        {
            // Skips the bus message when a delayed replacement with the same client ID exists.
            // MainHandler still records the cancel, and the result is true either way.
            if (DelayedOrders.All(item => !string.Equals(item.Value.Order.ClientID, order.ClientID, StringComparison.Ordinal)))
            {
                ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrder(order));
            }
            MainHandler.AddCancelOrder(order);
            return true;
        }
        public override Order CreateStopLoss(AutoOrderParams autoOrderParams)
        {
            var connection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
            if (connection == null)
                return null;
            var position = connection.Account.GetPosition(autoOrderParams.Symbol);
            if (position == null)
                return null;
            var userConnectionByType = connection.GetUserConnection(autoOrderParams.Symbol.Type);
            if (userConnectionByType == null)
                return null;
            var order = MakeAutoOrder(userConnectionByType.GenerateClientOrderID(), autoOrderParams, position);
            // The offset is signed by side. A long position gives a Sell order with -Offset, a
            // short gives a Buy with +Offset. The base price is EntryPrice, or the dynamic average
            // price when EntryPrice is null.
            order.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic), (order.Side == OrderSide.Buy ? 1 : -1) * autoOrderParams.Offset, autoOrderParams.OffsetMode, autoOrderParams.Symbol);
            return order;
        }
        public override Order CreateTakeProfit(AutoOrderParams autoOrderParams)
        {
            var connection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
            if (connection == null)
                return null;
            var position = connection.Account.GetPosition(autoOrderParams.Symbol);
            if (position == null)
                return null;
            var userConnectionByType = connection.GetUserConnection(autoOrderParams.Symbol.Type);
            if (userConnectionByType == null)
                return null;
            var order = MakeAutoOrder(userConnectionByType.GenerateClientOrderID(), autoOrderParams, position);
            // Signs are the reverse of the stop-loss. A long position (Sell) gets +Offset, a short
            // (Buy) gets -Offset.
            order.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic), (order.Side == OrderSide.Buy ? -1 : 1) * autoOrderParams.Offset, autoOrderParams.OffsetMode, autoOrderParams.Symbol);
            return order;
        }

        public override void OnOrderPlaceError(string orderID)
        {
            // If ClearDelayedOrders returns an ID different from orderID, only the entry under
            // that ID is removed. Otherwise the strategic order with this ID, if found, goes
            // through CancelOrder.
            var oldOrderID = ClearDelayedOrders(orderID);
            if (!string.Equals(oldOrderID, orderID, StringComparison.Ordinal))
            {
                MainHandler.OnlyRemoveByID(oldOrderID);
            }
            else
            {
                var order = MainHandler.GetStrategicOrderByID(orderID);
                if (order != null)
                    CancelOrder(order);
            }
        }

        public override void PrepareOrderToPlace(ref Order order)
        {
            var account = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID].Account;
            var position = account.GetPosition(order.Symbol);
            // With no position, the order keeps its quantity.
            if (position == null)
                return;
            // The quantity is the absolute real position size. For example, a position of -3 whose
            // real quantity is -3 gives 3.
            order.Quantity = Math.Abs(order.Symbol.GetRealQuantity(position.Quantity));
        }
        public override void ReplaceOrder(Order newOrder, Order oldOrder, string sourceID = null)
        {
            // The new order is adjusted against the old one before MainHandler stores it. The
            // delayed entry is keyed by the old client ID, and TryAdd keeps any existing entry
            // under that key.
            ClearEquals(ref newOrder, oldOrder);
            MainHandler.AddStrategicOrder(newOrder);
            DelayedOrders.TryAdd(oldOrder.ClientID, new DelayedOrder() { Order = newOrder, SourceID = sourceID });
        }

        /// <summary>
        /// A quantity above zero gives Sell, and zero or below gives Buy. Only take-profits copy
        /// the position quantity; other types get 0.
        /// </summary>
        static Order MakeAutoOrder(string clientID, AutoOrderParams autoOrderParams, Position position) => new(clientID, autoOrderParams.Symbol, autoOrderParams.OrderType, position.Quantity > 0 ? OrderSide.Sell : OrderSide.Buy, DateTime.Now) { ExchangeConnectionID = autoOrderParams.ExchangeConnectionID, IsPositionClose = true, Quantity = autoOrderParams.OrderType == OrderType.TakeProfit ? (decimal)position.Quantity : 0 };
    }
}
