/*
 * Builds position-closing stop-loss and take-profit orders for futures, taking side and quantity
 * from the current position and setting the trigger price as a signed offset from the entry or
 * dynamic average price. Replacement orders are registered with the main handler and parked in
 * DelayedOrders under the old order's client ID. A cancel reaches the trading system only when the
 * order is not one of those parked replacements. A placement error clears the delayed entry and
 * drops the resulting ID from the main handler.
 */
using TradeApp.Core;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using TradeApp.TradingSystem.Trading;
using OrderType = Braroro.Enums.OrderType;
using OrderSide = Braroro.Enums.OrderSide;

namespace TradeApp.TradingSystem.Exchanges.Aster.Trading;

internal sealed class AsterFuturesStrategicOrderHandler : ExchangeStrategicOrderHandler
{
    public AsterFuturesStrategicOrderHandler(StrategicOrderHandler mainHandler) : base(mainHandler, ExchangeType.Aster, SymbolType.Future) { }
    /// <summary>
    /// Same futures behaviour as the default constructor, for an exchange type other than Aster.
    /// </summary>
    public AsterFuturesStrategicOrderHandler(StrategicOrderHandler mainHandler, ExchangeType exchangeType) : base(mainHandler, exchangeType, SymbolType.Future) { }
    public override void OnOrderPlaceError(string orderID)
    {
        // The ID returned here, not the incoming orderID, is the one removed from the main
        // handler.
        var id = ClearDelayedOrders(orderID);

        MainHandler.OnlyRemoveByID(id);
    }
    public override TradeApp.Models.TradingSystem.Order? CreateStopLoss(AutoOrderParams autoOrderParams)
    {
        // If the connection, the position for the symbol or the per-type connection is missing, no
        // order is built and null is returned.
        if (TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID] is not { } userConnection)
            return null;

        if (userConnection.Account.GetPosition(autoOrderParams.Symbol) is not { } position)
            return null;

        if (userConnection.GetUserConnection(autoOrderParams.Symbol.Type) is not { } connection)
            return null;

        var order = CreateFOrder(connection.GenerateClientOrderID(), autoOrderParams, position);

        // A long position is closed by a Sell, so the offset is negated: entry 100 with Offset 2
        // passes -2, placing the stop beneath entry; a short passes +2.
        order.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(
            autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic),
            (order.Side == OrderSide.Buy ? 1 : -1) * autoOrderParams.Offset,
            autoOrderParams.OffsetMode, autoOrderParams.Symbol);

        return order;
    }
    public override TradeApp.Models.TradingSystem.Order? CreateTakeProfit(AutoOrderParams autoOrderParams)
    {
        if (TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID] is not { } userConnection)
            return null;

        if (userConnection.Account.GetPosition(autoOrderParams.Symbol) is not { } position)
            return null;

        if (userConnection.GetUserConnection(autoOrderParams.Symbol.Type) is not { } connection)
            return null;

        var order = CreateFOrder(connection.GenerateClientOrderID(), autoOrderParams, position);

        // The sign is the reverse of the stop-loss: a long (Sell close) passes +Offset, so the
        // take profit lies beyond entry in the position's favour.
        order.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(
            autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic),
            (order.Side == OrderSide.Buy ? -1 : 1) * autoOrderParams.Offset,
            autoOrderParams.OffsetMode, autoOrderParams.Symbol);

        return order;
    }
    public override void PrepareOrderToPlace(ref TradeApp.Models.TradingSystem.Order order)
    {
    }

    public override void ReplaceOrder(TradeApp.Models.TradingSystem.Order newOrder, TradeApp.Models.TradingSystem.Order oldOrder, string? sourceID = null)
    {
        ClearEquals(ref newOrder, oldOrder);
        MainHandler.AddStrategicOrder(newOrder);
        // TryAdd keeps the first entry, so a second replacement of the same old order is not
        // recorded.
        DelayedOrders.TryAdd(oldOrder.ClientID, new() { Order = newOrder, SourceID = sourceID });
    }

    public override bool CancelOrder(TradeApp.Models.TradingSystem.Order order)
    {
        // The check compares ordinally against the Order inside each delayed entry, so a
        // replacement still waiting to be placed is cancelled only locally; the method returns
        // true in every case.
        if (DelayedOrders.All(item => !string.Equals(item.Value.Order.ClientID, order.ClientID, StringComparison.Ordinal)))
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrder(order));

        MainHandler.AddCancelOrder(order);

        return true;
    }
    public override void ActualizeOrder(TradeApp.Models.TradingSystem.Order order) => ActualizeOrder(order, false);
    private static TradeApp.Models.TradingSystem.Order CreateFOrder(string clientID, AutoOrderParams autoOrderParams, Position position)
    {
        // Side opposes the position: quantity 5 gives Sell, while -5 or 0 gives Buy.
        var order = new TradeApp.Models.TradingSystem.Order(clientID, autoOrderParams.Symbol, autoOrderParams.OrderType, position.Quantity > 0 ? OrderSide.Sell : OrderSide.Buy, DateTime.Now)
        {
            ExchangeConnectionID = autoOrderParams.ExchangeConnectionID,
            IsPositionClose = true
        };
        switch(autoOrderParams.OrderType)
        {
            case OrderType.AppStopLoss:
            case OrderType.AppTakeProfit:
                // Only the app-side stop types size to the whole position, e.g. -3 becomes 3;
                // other types keep the quantity the constructor left.
                order.Quantity = Math.Abs(position.Quantity);
                break;
        }
        return order;
    }
}
