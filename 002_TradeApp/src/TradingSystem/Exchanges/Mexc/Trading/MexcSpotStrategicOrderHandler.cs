/*
 * Supplies the Mexc spot behaviour that the shared strategic order handler delegates to. Stop-loss
 * and take-profit orders are built to close the account's current position for the symbol, with a
 * side opposite the position and a stop price offset from the entry price or the dynamic average
 * price. Their quantity is reset from the live position just before placement. Replacements are
 * registered with the main handler and parked in DelayedOrders under the old client ID, which the
 * place-error and cancel handling later consult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Mexc.Trading
{
    internal sealed class MexcSpotStrategicOrderHandler : ExchangeStrategicOrderHandler
    {
        public MexcSpotStrategicOrderHandler(StrategicOrderHandler mainHandler) : base(mainHandler,
            ExchangeType.Mexc, SymbolType.Spot)
        {
        }

        public override void OnOrderPlaceError(string orderID)
        {
            // When the returned ID differs from the failed one, only that ID is removed from the
            // main handler; otherwise the strategic order with the failed ID, if still tracked, is
            // cancelled.
            var oldClientID = ClearDelayedOrders(orderID);
            if (!string.Equals(oldClientID, orderID, StringComparison.Ordinal))
            {
                MainHandler.OnlyRemoveByID(oldClientID);
            }
            else
            {
                var existingOrder = MainHandler.GetStrategicOrderByID(orderID);
                if (existingOrder != null)
                {
                    CancelOrder(existingOrder);
                }
            }
        }

        public override Order CreateStopLoss(AutoOrderParams autoOrderParams)
        {
            var userConnection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
            var position = userConnection.Account.GetPosition(autoOrderParams.Symbol);
            // Returns null when the account has no position for the symbol or no connection for
            // its symbol type.
            if (position == null)
            {
                return null;
            }

            var spotUserConnection = userConnection.GetUserConnection(autoOrderParams.Symbol.Type);
            if (spotUserConnection == null)
            {
                return null;
            }

            var stopOrder = CreateSlTpOrderProcess(spotUserConnection.GenerateClientOrderID(), autoOrderParams,
                position);
            // The offset sign follows the closing side: closing a long (Sell) passes -Offset and
            // closing a short (Buy) passes +Offset, so with Offset 5 on a long,
            // UseOffsetStopOrders receives -5.
            stopOrder.StopPrice =
                StrategicOrderHandler.UseOffsetStopOrders(autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic),
                    stopOrder.Side == OrderSide.Buy ? 1M * autoOrderParams.Offset : -1M * autoOrderParams.Offset,
                    autoOrderParams.OffsetMode, autoOrderParams.Symbol);
            return stopOrder;
        }

        public override Order CreateTakeProfit(AutoOrderParams autoOrderParams)
        {
            var userConnection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
            var position = userConnection.Account.GetPosition(autoOrderParams.Symbol);
            if (position == null)
            {
                return null;
            }

            var spotUserConnection = userConnection.GetUserConnection(autoOrderParams.Symbol.Type);
            if (spotUserConnection == null)
            {
                return null;
            }

            var stopOrder = CreateSlTpOrderProcess(spotUserConnection.GenerateClientOrderID(), autoOrderParams,
                position);
            // The signs mirror the stop loss: for a long position (Sell), Offset 5 becomes +5, and
            // for a short (Buy) it becomes -5.
            stopOrder.StopPrice =
                StrategicOrderHandler.UseOffsetStopOrders(autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic),
                    stopOrder.Side == OrderSide.Buy ? -1M * autoOrderParams.Offset : 1M * autoOrderParams.Offset,
                    autoOrderParams.OffsetMode, autoOrderParams.Symbol);
            return stopOrder;
        }

        public override void PrepareOrderToPlace(ref Order order)
        {
            var exchangeAccount = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID].Account;
            // Without a position, the order keeps the quantity it was built with.
            if (exchangeAccount.GetPosition(order.Symbol) is not { } position) return;
            // Recomputes quantity from the live position right before placing, as an absolute
            // value, so a short or changed position still gives a positive size.
            order.Quantity = Math.Abs(order.Symbol.GetRealQuantity(position.Quantity));
        }

        public override void ReplaceOrder(Order newOrder, Order oldOrder, string sourceID = null)
        {
            // The new order is registered before being parked under oldOrder.ClientID, and TryAdd
            // keeps any entry already stored for that ID.
            ClearEquals(ref newOrder, oldOrder);
            MainHandler.AddStrategicOrder(newOrder);
            DelayedOrders.TryAdd(oldOrder.ClientID, new DelayedOrder()
            {
                Order = newOrder,
                SourceID = sourceID
            });
        }

        public override bool CancelOrder(Order order)
        {
            // The exchange cancel message goes out only when no delayed entry holds this order as
            // its replacement; the cancel is recorded with the main handler either way, and the
            // method always returns true.
            if (DelayedOrders.All(item => !string.Equals(item.Value.Order.ClientID, order.ClientID, StringComparison.Ordinal)))
            {
                Core.ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrder(order));
            }
            MainHandler.AddCancelOrder(order);
            return true;
        }

        public override void ActualizeOrder(Order order)
        {
            ActualizeOrder(order, true);
        }

        private static Order CreateSlTpOrderProcess(string clientID, AutoOrderParams autoOrderParams, Position position)
        {
            // The side closes the position: a positive quantity sells, and zero or negative buys.
            // Quantity is the raw signed position size, which PrepareOrderToPlace later replaces,
            // and the creation time is local DateTime.Now.
            return new Order(clientID, autoOrderParams.Symbol, autoOrderParams.OrderType,
                position.Quantity > 0L ? OrderSide.Sell : OrderSide.Buy, DateTime.Now)
            {
                ExchangeConnectionID = autoOrderParams.ExchangeConnectionID,
                IsPositionClose = true,
                Quantity = position.Quantity
            };
        }
    }
}
