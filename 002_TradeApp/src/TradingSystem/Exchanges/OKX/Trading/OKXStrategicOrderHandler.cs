/*
 * Adapts the shared strategic-order handling to OKX. It builds position-closing stop-loss and
 * take-profit orders and resizes close orders to the live position. It also tracks replacement
 * orders as delayed orders, keyed by the client ID they replace. Stop prices are offset from the
 * explicit entry price, or else from the position's dynamic average price. Automatic take-profit
 * placement runs after a 250 ms delay on a background task.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.OKX.Trading;

sealed class OKXStrategicOrderHandler : ExchangeStrategicOrderHandler
{
    public OKXStrategicOrderHandler(StrategicOrderHandler mainHandler, SymbolType symbolType) : base(
        mainHandler, ExchangeType.OKX, symbolType)
    {
    }

    /// <summary>
    /// Drops the delayed entry tied to the failed order, then removes the returned client ID from
    /// the main handler without sending a cancel.
    /// </summary>
    public override void OnOrderPlaceError(string orderID)
    {
        var clientID = ClearDelayedOrders(orderID);

        MainHandler.OnlyRemoveByID(clientID);
    }

    /// <summary>
    /// Returns null when there is no position or no per-type connection. The offset sign follows
    /// the closing side: closing a long sells, so an offset of 5 is passed as -5, while closing a
    /// short buys and keeps +5.
    /// </summary>
    public override Order CreateStopLoss(AutoOrderParams autoOrderParams)
    {
        var connection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];

        var position = connection.Account.GetPosition(autoOrderParams.Symbol);

        if (position == null)
        {
            return null;
        }

        var userConnection = connection.GetUserConnection(autoOrderParams.Symbol.Type);
        if (userConnection == null)
        {
            return null;
        }

        var clientID = userConnection.GenerateClientOrderID();

        var order = CreateStopLossOrder(clientID, autoOrderParams, position);

        order.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(
            autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic),
            (order.Side == OrderSide.Buy ? 1 : -1) * autoOrderParams.Offset, autoOrderParams.OffsetMode,
            autoOrderParams.Symbol);

        return order;
    }

    public override Order CreateTakeProfit(AutoOrderParams autoOrderParams)
    {
        var connection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];

        var position = connection.Account.GetPosition(autoOrderParams.Symbol);

        if (position == null)
        {
            return null;
        }

        var userConnection = connection.GetUserConnection(autoOrderParams.Symbol.Type);
        if (userConnection == null)
        {
            return null;
        }

        var clientID = userConnection.GenerateClientOrderID();

        var order = CreateStopLossOrder(clientID, autoOrderParams, position);

        // The sign here is the reverse of the stop loss: a selling close of a long passes +Offset,
        // and a buying close of a short passes -Offset.
        order.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(
            autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic),
            (order.Side == OrderSide.Buy ? -1 : 1) * autoOrderParams.Offset, autoOrderParams.OffsetMode,
            autoOrderParams.Symbol);

        return order;
    }

    public override void PlaceAutoTakeProfit(AutoOrderParams autoOrderParams)
    {
        // The returned task is discarded; it logs its own exceptions.
        _ = Sleep250MsThenPlaceAutoTakeProfit(autoOrderParams);
    }

    public override void PrepareOrderToPlace(ref Order order)
    {
        var account = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID].Account;

        // Without a position the order keeps its quantity; with one it is resized to the absolute
        // real position size.
        if (account.GetPosition(order.Symbol) is not { } position) return;
        order.Quantity = Math.Abs(order.Symbol.GetRealQuantity(position.Quantity));
    }

    public override void ReplaceOrder(Order newOrder, Order oldOrder, string sourceID = null)
    {
        ClearEquals(ref newOrder, oldOrder);

        MainHandler.AddStrategicOrder(newOrder);

        // Keyed by the old client ID; TryAdd leaves any existing entry for that ID in place.
        DelayedOrders.TryAdd(oldOrder.ClientID, new DelayedOrder { Order = newOrder, SourceID = sourceID });
    }

    public override bool CancelOrder(Order order)
    {
        // Orders still waiting as delayed replacements are not sent to the exchange. Every order
        // is still recorded as cancelled, and true is always returned.
        if (DelayedOrders.All(item => !string.Equals(item.Value.Order.ClientID, order.ClientID, StringComparison.Ordinal)))
        {
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrder(order));
        }

        MainHandler.AddCancelOrder(order);

        return true;
    }

    public override void ActualizeOrder(Order order)
    {
        // && binds tighter than ||, so take-profit orders are always conditional and stop-loss
        // orders are conditional only for spot symbols.
        var isConditional =
            order.Type == OrderType.TakeProfit ||
            order.Type == OrderType.StopLoss && SymbolType == SymbolType.Spot;

        ActualizeOrder(order, isConditional);
    }

    private static Order CreateStopLossOrder(string clientID, AutoOrderParams a, Position b)
    {
        // A position quantity of zero or below yields a buy. Only take-profit orders get a
        // quantity (the absolute real position size); all others get 0.
        return new Order(clientID, a.Symbol, a.OrderType, b.Quantity > 0 ? OrderSide.Sell : OrderSide.Buy, DateTime.Now)
        {
            ExchangeConnectionID = a.ExchangeConnectionID,
            IsPositionClose = true,
            Quantity = a.OrderType == OrderType.TakeProfit ? Math.Abs(a.Symbol.GetRealQuantity(b.Quantity)) : 0
        };
    }

    private async Task Sleep250MsThenPlaceAutoTakeProfit(AutoOrderParams autoOrderParams)
    {
        try
        {
            // ConfigureAwait(false) lets the base placement continue on a thread-pool thread
            // instead of the caller's context.
            await Task.Delay(250).ConfigureAwait(false);

            base.PlaceAutoTakeProfit(autoOrderParams);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, e);
        }
    }
}
