/*
 * Handles Binance futures strategic orders by working with the shared StrategicOrderHandler
 * through MainHandler. It builds protective stop-loss and take-profit orders from an open
 * position. Replacements are kept in DelayedOrders under the old order's client ID. Cancels are
 * sent over the bus only for orders that are not delayed replacements.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading;

internal class BinanceFutureStrategicOrderHandler : ExchangeStrategicOrderHandler
{
    public BinanceFutureStrategicOrderHandler(StrategicOrderHandler mainHandler) : base(mainHandler, ExchangeType.Binance, SymbolType.Future)
    {
    }

    /// <summary>
    /// Lets subclasses such as the Braroro handler reuse the futures logic under their own exchange
    /// type.
    /// </summary>
    protected BinanceFutureStrategicOrderHandler(StrategicOrderHandler mainHandler, ExchangeType exchangeType) : base(mainHandler, exchangeType, SymbolType.Future)
    {
    }

    public override void OnOrderPlaceError(string orderID)
    {
        string clientID = ClearDelayedOrders(orderID);
        MainHandler.OnlyRemoveByID(clientID);
    }

    public override Order? CreateStopLoss(AutoOrderParams autoOrderParams)
    {
        // Returns null if the connection, its position for the symbol, or the sub-connection for
        // the symbol's type is missing.
        IExchangeUserConnection? owner = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
        if (owner is null) return null;

        Position? position = owner.Account.GetPosition(autoOrderParams.Symbol);
        if (position is null) return null;

        IExchangeUserConnectionByType? ucByType = owner.GetUserConnection(autoOrderParams.Symbol.Type);
        if (ucByType is null) return null;

        string clientOrderID = ucByType.GenerateClientOrderID();
        Order res = CreateFutureProtectiveOrder(clientOrderID, autoOrderParams, position);
        // The offset is applied to the entry price, or to the dynamic average position price when
        // no entry price is given. A long position gives a Sell order, so an offset of 5 is passed
        // as -5. A short position gives a Buy order and +5.
        res.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic), (res.Side == OrderSide.Buy ? 1 : -1) * autoOrderParams.Offset, autoOrderParams.OffsetMode, autoOrderParams.Symbol);
        return res;
    }

    public override Order? CreateTakeProfit(AutoOrderParams autoOrderParams)
    {
        IExchangeUserConnection? owner = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
        if (owner is null) return null;

        Position? position = owner.Account.GetPosition(autoOrderParams.Symbol);
        if (position is null) return null;

        IExchangeUserConnectionByType? ucByType = owner.GetUserConnection(autoOrderParams.Symbol.Type);
        if (ucByType is null) return null;

        string clientOrderID = ucByType.GenerateClientOrderID();
        Order res = CreateFutureProtectiveOrder(clientOrderID, autoOrderParams, position);
        // This uses the opposite sign to the stop loss: a Sell passes +Offset and a Buy passes
        // -Offset.
        res.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic), (res.Side == OrderSide.Buy ? -1 : 1) * autoOrderParams.Offset, autoOrderParams.OffsetMode, autoOrderParams.Symbol);
        return res;
    }

    public override void PrepareOrderToPlace(ref Order order)
    {
    }

    public override void ReplaceOrder(Order newOrder, Order oldOrder, string? sourceID = null)
    {
        // The new order is registered with MainHandler and stored under the old client ID. If an
        // entry for that ID already exists, TryAdd keeps it.
        ClearEquals(ref newOrder, oldOrder);
        MainHandler.AddStrategicOrder(newOrder);

        DelayedOrders.TryAdd(oldOrder.ClientID, new DelayedOrder { Order = newOrder, SourceID = sourceID });
    }

    public override bool CancelOrder(Order order)
    {
        // A cancel for a delayed replacement is not sent to the trading system, but it is still
        // recorded in MainHandler. The result is true in every case.
        if (DelayedOrders.All(item => !string.Equals(item.Value.Order.ClientID, order.ClientID, StringComparison.Ordinal)))
        {
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrder(order));
        }

        MainHandler.AddCancelOrder(order);
        return true;
    }

    public override void ActualizeOrder(Order order)
    {
        ActualizeOrder(order, false);
    }

    private static Order CreateFutureProtectiveOrder(string clientID, AutoOrderParams autoOrderParams, Position position)
    {
        // The side closes the position: a positive quantity gives Sell, while zero or negative
        // gives Buy.
        Order res = new Order(clientID, autoOrderParams.Symbol, autoOrderParams.OrderType, position.Quantity > 0 ? OrderSide.Sell : OrderSide.Buy, DateTime.Now)
        {
            ExchangeConnectionID = autoOrderParams.ExchangeConnectionID,
            IsPositionClose = true,
        };
        // Only app-managed stop and take-profit orders copy the position size, without its sign.
        // Other types leave Quantity unset.
        if (autoOrderParams.OrderType is OrderType.AppStopLoss or OrderType.AppTakeProfit)
        {
            res.Quantity = Math.Abs(position.Quantity);
        }
        return res;
    }
}
