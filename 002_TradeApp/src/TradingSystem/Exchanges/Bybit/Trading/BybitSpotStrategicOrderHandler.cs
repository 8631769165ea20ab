/*
 * Builds and manages position-closing stop-loss and take-profit orders for Bybit spot symbols, on
 * top of the shared exchange handler. Both creators look up the user connection, the account
 * position and the connection for the symbol's type, and return null if any is missing.
 * Replacements are kept in DelayedOrders under the old order's client ID; cancellation and place
 * errors read and clear that map. Quantities come from the account's current position.
 */
using Braroro.Enums;
namespace TradeApp.TradingSystem.Exchanges.Bybit.Trading;

using System;
using System.Linq;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Trading;

internal class BybitSpotStrategicOrderHandler : ExchangeStrategicOrderHandler
{
    public BybitSpotStrategicOrderHandler(StrategicOrderHandler mainHandler) : base(mainHandler, ExchangeType.Bybit, SymbolType.Spot)
    {
    }

    /// <summary>
    /// Lets a subclass reuse the spot logic under another exchange type.
    /// </summary>
    protected BybitSpotStrategicOrderHandler(StrategicOrderHandler mainHandler, ExchangeType exchangeType) : base(mainHandler, exchangeType, SymbolType.Spot)
    {
    }

    public override void OnOrderPlaceError(string orderID)
    {
        // ClearDelayedOrders gives back the client ID that is then dropped from the main handler.
        var clientOrderID = ClearDelayedOrders(orderID);
        MainHandler.OnlyRemoveByID(clientOrderID);
    }

    public override Order? CreateStopLoss(AutoOrderParams autoOrderParams)
    {
        var userConnection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
        if (userConnection == null) return null;
        var  position = userConnection.Account.GetPosition(autoOrderParams.Symbol);
        if (position == null) return null;
        var exchangeUserConnectionByType = userConnection.GetUserConnection(autoOrderParams.Symbol.Type);
        if (exchangeUserConnectionByType == null) return null;

        var order = CreateAutoOrderByPosition(exchangeUserConnectionByType.GenerateClientOrderID(), autoOrderParams, position);
        // For a Buy close (short position) the offset is passed as positive, and for a Sell close
        // (long position) as negative. An explicit entry price takes precedence over the dynamic
        // average price.
        order.StopPrice    = StrategicOrderHandler.UseOffsetStopOrders(
            autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic),
            (order.Side == OrderSide.Buy ? 1 : -1) * autoOrderParams.Offset,
            autoOrderParams.OffsetMode,

            autoOrderParams.Symbol);
        
        return order;
    }

    public override Order? CreateTakeProfit(AutoOrderParams autoOrderParams)
    {
        var userConnection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
        if (userConnection == null) return null;
        var  position = userConnection.Account.GetPosition(autoOrderParams.Symbol);
        if (position == null) return null;
        var exchangeUserConnectionByType = userConnection.GetUserConnection(autoOrderParams.Symbol.Type);
        if (exchangeUserConnectionByType == null) return null;

        var order = CreateAutoOrderByPosition(exchangeUserConnectionByType.GenerateClientOrderID(), autoOrderParams, position);
        // The offset sign is the reverse of the stop-loss sign, so the stop price falls on the
        // opposite side of the entry.
        order.StopPrice    = StrategicOrderHandler.UseOffsetStopOrders(
            autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic),
            (order.Side == OrderSide.Buy ? -1 : 1) * autoOrderParams.Offset,
            autoOrderParams.OffsetMode,

            autoOrderParams.Symbol);
        
        return order;
    }

    public override void PrepareOrderToPlace(ref Order order)
    {
        var account = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID].Account;
        // Without a position the order is left as it is.
        if (account.GetPosition(order.Symbol) is not { } position) return;
        // Replaces the order quantity with the magnitude of the current position. A short of -3
        // gives 3.
        order.Quantity = Math.Abs(order.Symbol.GetRealQuantity(position.Quantity));
    }

    public override void ReplaceOrder(Order newOrder, Order oldOrder, string? sourceID = null)
    {
        ClearEquals(ref newOrder, oldOrder);
        
        MainHandler.AddStrategicOrder(newOrder);
        // Keyed by the old client ID, so the new order waits until the old one is dealt with.
        // TryAdd leaves an existing entry for that key unchanged.
        DelayedOrders.TryAdd(oldOrder.ClientID, new DelayedOrder() { Order = newOrder, SourceID = sourceID });
    }

    public override bool CancelOrder(Order order)
    {
        // A cancel is sent to the trading system only if the order is not a replacement waiting in
        // DelayedOrders. The main handler records the cancel either way.
        if (DelayedOrders.All(item => !string.Equals(item.Value.Order.ClientID, order.ClientID, StringComparison.Ordinal))) ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrder(order));

        MainHandler.AddCancelOrder(order);

        return true;
    }

    public override void ActualizeOrder(Order order)
    {
        ActualizeOrder(order, true);
    }

    private static Order CreateAutoOrderByPosition(string clientID, AutoOrderParams autoOrderParams, Position position)
    {
        // Position quantity 5 gives Sell, and -5 gives Buy. Quantity stays signed here.
        return new Order(clientID, autoOrderParams.Symbol, autoOrderParams.OrderType, position.Quantity > 0L ? OrderSide.Sell : OrderSide.Buy, DateTime.Now)
        {
            ExchangeConnectionID = autoOrderParams.ExchangeConnectionID,
            IsPositionClose = true,
            Quantity = position.Quantity
        };
    }
}
