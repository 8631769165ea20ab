/*
 * Builds position-closing stop-loss and take-profit orders for Binance spot symbols and manages
 * their replacement and cancellation through the shared StrategicOrderHandler. Each created order
 * takes the opposite side of the current position. Its stop price is offset from the entry price,
 * or from the position's dynamic average price when no entry price is given. PrepareOrderToPlace
 * resizes an order to the position held at placement time. Replacement orders are parked in
 * DelayedOrders under the client ID of the order they replace.
 */
using System;
using System.Linq;
using TradeApp.Core;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading
{
    internal class BinanceSpotStrategicOrderHandler : ExchangeStrategicOrderHandler
    {
        public BinanceSpotStrategicOrderHandler(StrategicOrderHandler mainHandler)
            : base(mainHandler, ExchangeType.Binance, SymbolType.Spot)
        {
        }

        protected BinanceSpotStrategicOrderHandler(StrategicOrderHandler mainHandler, ExchangeType exchangeType)
            : base(mainHandler, exchangeType, SymbolType.Spot)
        {
        }

        public override void OnOrderPlaceError(string orderID)
        { //spot
            // ClearDelayedOrders yields the ID that the main handler then drops from its own
            // records.
            string result = ClearDelayedOrders(orderID);
            MainHandler.OnlyRemoveByID(result);
        }

        public override Order? CreateStopLoss(AutoOrderParams autoOrderParams)
        {
            IExchangeUserConnection? userConnection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
            if (userConnection == null) return null;

            Position? position = userConnection.Account.GetPosition(autoOrderParams.Symbol);

            if (position == null) return null; // перемещается стоп после ексекута, но если слишком быстро, то стопа еще нет, поэтому задел

            // The type-specific connection is needed to produce the client order ID for the new
            // order.
            IExchangeUserConnectionByType? u = userConnection.GetUserConnection(autoOrderParams.Symbol.Type);

            if (u == null) return null;

            Order result = GenerateOrder(u.GenerateClientOrderID(), autoOrderParams, position);

            // The offset's sign puts the stop on the losing side of the reference price. A long
            // position yields a Sell order, which is passed -Offset, so with Offset 5 the stop is
            // sought below the entry. A short position yields a Buy order, which is passed +5.
            result.StopPrice = StrategicOrderHandler.UseOffsetStopOrders((long?)autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic),
                    autoOrderParams.Offset * (result.Side == OrderSide.Buy ? 1 : -1), autoOrderParams.OffsetMode, autoOrderParams.Symbol);

            result.Price = GetOffsetPrice(result);

            return result;
        }

        public override Order? CreateTakeProfit(AutoOrderParams autoOrderParams)
        {
            IExchangeUserConnection? userConnection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
            if (userConnection == null) return null;

            Position? position = userConnection.Account.GetPosition(autoOrderParams.Symbol);
            if (position == null) return null; // перемещается стоп после ексекута, но если слишком быстро, то стопа еще нет поэтому задел

            IExchangeUserConnectionByType? u = userConnection.GetUserConnection(autoOrderParams.Symbol.Type);

            if (u == null) return null;

            Order result = GenerateOrder(u.GenerateClientOrderID(), autoOrderParams, position);

            // The sign is the reverse of the stop loss, so for a long position (a Sell order)
            // +Offset is passed and the target lies above the reference price.
            result.StopPrice = StrategicOrderHandler.UseOffsetStopOrders((long?)autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic),
                    autoOrderParams.Offset * (result.Side == OrderSide.Buy ? -1 : 1), autoOrderParams.OffsetMode, autoOrderParams.Symbol);

            result.Price = GetOffsetPrice(result);

            return result;
        }

        public override void PrepareOrderToPlace(ref Order order)
        {
            IExchangeUserConnection? userConnection = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID];
            if (userConnection == null) return;

            ExchangeAccount account = userConnection.Account;
            Position? position = account.GetPosition(order.Symbol);
            if (position == null) return;

            // Quantity is taken from the position at placement time and made positive, since
            // GenerateOrder copies the signed position quantity.
            order.Quantity = Math.Abs(order.Symbol.GetRealQuantity(position.Quantity));

            order.Price = GetOffsetPrice(order);
        }

        public override void ReplaceOrder(Order newOrder, Order oldOrder, string? sourceID = null)
        {
            ClearEquals(ref newOrder, oldOrder);

            MainHandler.AddStrategicOrder(newOrder);

            // Keyed by the old order's client ID, so the new order stays parked until that ID is
            // resolved.
            DelayedOrders!.TryAdd(oldOrder.ClientID, new()
            {
                Order = newOrder,
                SourceID = sourceID
            });
        }

        public override bool CancelOrder(Order order)
        {
            // The cancel goes to the trading system only when the order is not the payload of any
            // delayed entry. It is always registered with the main handler, and the method always
            // returns true.
            if (DelayedOrders.All(item => !string.Equals(item.Value.Order.ClientID, order.ClientID, StringComparison.Ordinal)))
            {
                ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrder(order));
            }

            MainHandler.AddCancelOrder(order);

            return true;
        }

        public override void ActualizeOrder(Order order)
        {
            ActualizeOrder(order, true);
        }

        private static Order GenerateOrder(string clientID, AutoOrderParams autoOrderParams, Position position)
        {
            // A positive quantity means a long position closed by selling. Zero or negative
            // quantities give a Buy. The timestamp is local time.
            return new Order(clientID, autoOrderParams.Symbol, autoOrderParams.OrderType,
                position.Quantity > 0 ? OrderSide.Sell : OrderSide.Buy, DateTime.Now)
            {
                ExchangeConnectionID = autoOrderParams.ExchangeConnectionID,
                IsPositionClose = true,
                Quantity = position.Quantity
            };
        }
    }
}
