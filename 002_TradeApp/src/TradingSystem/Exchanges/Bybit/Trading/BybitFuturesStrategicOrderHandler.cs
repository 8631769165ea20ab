/*
 * Builds and manages strategic close orders for futures positions, on top of the shared exchange
 * handler. Stop-loss and take-profit orders are built from the current position, and a take-profit
 * is sized to the whole position just before placement. A take-profit replacement is registered
 * with the main handler and parked in DelayedOrders under the old client ID. Any other replacement
 * removes the old order and places the new one under the old client ID. Cancels reach the trading
 * system only for orders not held in DelayedOrders.
 */
using System;
using System.Linq;

using TradeApp.Core;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bybit.Trading;
internal class BybitFuturesStrategicOrderHandler : ExchangeStrategicOrderHandler
{
    public BybitFuturesStrategicOrderHandler(StrategicOrderHandler mainHandler) : base(mainHandler, ExchangeType.Bybit, SymbolType.Future)
    {
    }

    /// <summary>
    /// Lets a derived handler reuse this futures logic under another exchange type.
    /// </summary>
    protected BybitFuturesStrategicOrderHandler(StrategicOrderHandler mainHandler, ExchangeType exchangeType) : base(mainHandler, exchangeType, SymbolType.Future)
    {
    }

    public override void OnOrderPlaceError(string orderID)
    {
        // When ClearDelayedOrders yields a different ID, only the order under that ID is dropped
        // from the main handler, and nothing is cancelled.
        var realID = ClearDelayedOrders(orderID);
        if (!string.Equals(realID, orderID))
        {
            MainHandler.OnlyRemoveByID(realID);
            return;
        }

        var order = MainHandler.GetStrategicOrderByID(orderID);
        if (order != null)
            CancelOrder(order);
    }

    public override Order? CreateStopLoss(AutoOrderParams autoOrderParams)
    {
        var connection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
        if (connection == null) return null;

        var position = connection.Account.GetPosition(autoOrderParams.Symbol);
        if (position == null) return null;

        var userConnection = connection.GetUserConnection(autoOrderParams.Symbol.Type);
        if (userConnection == null) return null;

        var order = CreateCloseOrder(userConnection.GenerateClientOrderID(), autoOrderParams, position);
        // The entry price falls back to the dynamic average price. The offset is negated for
        // sell-side close orders, so a long's stop is offset in the opposite direction to a
        // short's.
        order.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic), (OrderSide.Buy == order.Side ? 1 : -1) * autoOrderParams.Offset, autoOrderParams.OffsetMode, autoOrderParams.Symbol);
        return order;
    }
    public override Order? CreateTakeProfit(AutoOrderParams autoOrderParams)
    {
        var connection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
        if (connection == null) return null;

        var position = connection.Account.GetPosition(autoOrderParams.Symbol);
        if (position == null) return null;

        var userConnection = connection.GetUserConnection(autoOrderParams.Symbol.Type);
        if (userConnection == null) return null;

        var order = CreateCloseOrder(userConnection.GenerateClientOrderID(), autoOrderParams, position);
        // The sign is the reverse of the stop-loss case, so the take-profit sits on the other side
        // of the entry.
        order.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic), (OrderSide.Buy == order.Side ? -1 : 1) * autoOrderParams.Offset, autoOrderParams.OffsetMode, autoOrderParams.Symbol);
        return order;
    }

    public override void PrepareOrderToPlace(ref Order order)
    {
        if (order.Type != OrderType.TakeProfit) return;
        var account = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID].Account!;
        if (account.GetPosition(order.Symbol) is not { } position) return;
        // The absolute value keeps a short position's negative quantity from producing a negative
        // order size. For example, a position of -5 gives a quantity of 5.
        order.Quantity = Math.Abs(order.Symbol.GetRealQuantity(position.Quantity));
    }

    public override void ReplaceOrder(Order newOrder, Order oldOrder, string? sourceID = null)
    {
        if (OrderType.TakeProfit == newOrder.Type)
        {
            ClearEquals(ref newOrder, oldOrder);
            MainHandler.AddStrategicOrder(newOrder);
            // TryAdd leaves an existing delayed entry for the same old client ID untouched.
            DelayedOrders.TryAdd(oldOrder.ClientID, new() { Order = newOrder, SourceID = sourceID });
        }
        else
        {
            MainHandler.RemoveOrder(oldOrder);
            newOrder.ClientID = oldOrder.ClientID;
            PlaceOrder(newOrder, sourceID);
        }
    }

    public override bool CancelOrder(Order order)
    {
        // The order is recorded as cancelled even when no message is sent, and the method returns
        // true in every case.
        if (DelayedOrders.All(item => !string.Equals(item.Value.Order.ClientID, order.ClientID)))
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrder(order));
        MainHandler.AddCancelOrder(order);
        return true;
    }

    public override void ActualizeOrder(Order order)
    {
        bool replaceWithStop = OrderType.TakeProfit == order.Type;
        ActualizeOrder(order, replaceWithStop);
    }

    private static Order CreateCloseOrder(string clientID, AutoOrderParams autoOrderParams, Position position)
    {
        // The side opposes the position: a positive (long) quantity closes with Sell. Only a
        // take-profit copies the position quantity; any other order type gets 0 here.
        return new Order(clientID, autoOrderParams.Symbol, autoOrderParams.OrderType, position.Quantity > 0 ? OrderSide.Sell : OrderSide.Buy, DateTime.Now)
        {
            ExchangeConnectionID = autoOrderParams.ExchangeConnectionID,
            IsPositionClose = true,
            Quantity = OrderType.TakeProfit == autoOrderParams.OrderType ? position.Quantity : 0
        };
    }
}
