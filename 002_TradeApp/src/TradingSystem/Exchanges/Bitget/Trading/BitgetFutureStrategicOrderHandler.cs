/*
 * Builds position-closing stop-loss and take-profit orders for Bitget futures, and passes
 * replacement, cancellation and placement-error events to the shared main handler. Each protective
 * order covers the whole absolute position size and takes the side opposite the position. Its stop
 * price starts from the given entry price or the position's dynamic average price, shifted by a
 * signed offset. Replacements wait in DelayedOrders, keyed by the old client ID, and cancelling
 * such a waiting order skips the exchange message. Auto take-profit placement runs 100 ms later on
 * a background task.
 */
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bitget.Trading;

internal class BitgetFutureStrategicOrderHandler : ExchangeStrategicOrderHandler
{
    public BitgetFutureStrategicOrderHandler(StrategicOrderHandler mainHandler)
        : base(mainHandler, ExchangeType.Bitget, SymbolType.Future) { }

    public BitgetFutureStrategicOrderHandler(StrategicOrderHandler mainHandler, ExchangeType exchangeType)
        : base(mainHandler, exchangeType, SymbolType.Future) { }

    /// <summary>
    /// Turns the failed ID into its main order ID through ClearDelayedOrders, then removes only
    /// that order from the main handler.
    /// </summary>
    public override void OnOrderPlaceError(string orderID)
    {
        string mainOrderID = ClearDelayedOrders(orderID);
        MainHandler.OnlyRemoveByID(mainOrderID);
    }

    /// <summary>
    /// Returns null when the connection, the position or the symbol-type order connection is
    /// missing; callers must handle that.
    /// </summary>
    public override Order CreateStopLoss(AutoOrderParams autoOrderParams)
    {
        var userConnection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
        if (userConnection == null)
        {
            return null;
        }

        Position position = userConnection.Account.GetPosition(autoOrderParams.Symbol);
        if (position == null)
        {
            return null;
        }

        var userOrderConnection = userConnection.GetUserConnection(autoOrderParams.Symbol.Type);
        if (userOrderConnection == null)
        {
            return null;
        }

        Order order = CreateOrder(userOrderConnection.GenerateClientOrderID(), autoOrderParams, position);

        // The offset is positive when closing a short (Buy) and negative when closing a long
        // (Sell); for example, an offset of 5 on a long position passes -5.
        order.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic),
            (order.Side == OrderSide.Buy ? 1 : -1) * autoOrderParams.Offset, autoOrderParams.OffsetMode, autoOrderParams.Symbol);

        return order;
    }

    public override Order CreateTakeProfit(AutoOrderParams autoOrderParams)
    {
        var userConnection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
        if (userConnection == null)
        {
            return null;
        }

        Position position = userConnection.Account.GetPosition(autoOrderParams.Symbol);
        if (position == null)
        {
            return null;
        }

        var userOrderConnection = userConnection.GetUserConnection(autoOrderParams.Symbol.Type);
        if (userOrderConnection == null)
        {
            return null;
        }

        Order order = CreateOrder(userOrderConnection.GenerateClientOrderID(), autoOrderParams, position);

        // This sign is the reverse of the stop-loss one: closing a long (Sell) with an offset of 5
        // passes +5.
        order.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic),
            (order.Side == OrderSide.Buy ? -1 : 1) * autoOrderParams.Offset, autoOrderParams.OffsetMode, autoOrderParams.Symbol);

        return order;
    }

    public override void PrepareOrderToPlace(ref Order order) { }

    public override void ReplaceOrder(Order newOrder, Order oldOrder, string sourceID = null)
    {
        ClearEquals(ref newOrder, oldOrder);

        MainHandler.AddStrategicOrder(newOrder);
        // TryAdd keeps any entry already stored under the old client ID, so a second replacement
        // of the same old order is not tracked.
        DelayedOrders.TryAdd(oldOrder.ClientID, new DelayedOrder { Order = newOrder, SourceID = sourceID });
    }

    public override bool CancelOrder(Order order)
    {
        // With no delayed orders, All returns true and the cancel is sent. If the order is itself
        // a pending replacement, nothing is sent to the trading system.
        if (DelayedOrders.All(item => !string.Equals(item.Value.Order.ClientID, order.ClientID, StringComparison.Ordinal)))
        {
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrder(order));
        }

        // The cancel is recorded in both cases, and the method always reports success.
        MainHandler.AddCancelOrder(order);

        return true;
    }

    public override void ActualizeOrder(Order order)
    {
        ActualizeOrder(order, false);
    }

    public override void PlaceAutoTakeProfit(AutoOrderParams autoOrderParams)
    {
        // The task is not awaited, so this returns before placement, and failures show up only in
        // the log.
        DelayedPlaceAutoTakeProfit(autoOrderParams);
    }

    private static Order CreateOrder(string clientID, AutoOrderParams autoOrderParams, Position position)
    {
        // A positive quantity gives Sell; zero or negative gives Buy. For example, -3 gives Buy
        // with Quantity 3.
        return new Order(clientID, autoOrderParams.Symbol, autoOrderParams.OrderType, position.Quantity > 0 ? OrderSide.Sell : OrderSide.Buy, DateTime.Now)
        {
            ExchangeConnectionID = autoOrderParams.ExchangeConnectionID,
            IsPositionClose = true,
            Quantity = Math.Abs(position.Quantity)
        };
    }

    private async Task DelayedPlaceAutoTakeProfit(AutoOrderParams autoOrderParams)
    {
        try
        {
            await Task.Delay(100).ConfigureAwait(false);
            base.PlaceAutoTakeProfit(autoOrderParams);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, e);
        }
    }
}
