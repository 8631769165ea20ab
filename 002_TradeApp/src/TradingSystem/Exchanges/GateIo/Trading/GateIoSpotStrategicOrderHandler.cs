using System;
using System.Linq;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

/// <summary>
/// Spot handler for automatic stop-loss and take-profit orders on Gate.io. Spot has no native
/// position close, so these are opposite-side orders sized from the held quantity; a stop-limit
/// goes out as a trigger order whose placed order needs a limit price, so every order carries one.
/// </summary>
internal sealed class GateIoSpotStrategicOrderHandler : ExchangeStrategicOrderHandler
{
    public GateIoSpotStrategicOrderHandler(StrategicOrderHandler mainHandler)
        : base(mainHandler, ExchangeType.GateIo, SymbolType.Spot)
    {
    }

    public override void ActualizeOrder(Order order) => ActualizeOrder(order, true);

    public override bool CancelOrder(Order order)
    {
        // A delayed replacement was never placed, so only orders that are not pending get a
        // cancel sent to the exchange.
        if (DelayedOrders.All(item => !string.Equals(item.Value.Order.ClientID, order.ClientID, StringComparison.Ordinal)))
        {
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrder(order));
        }

        MainHandler.AddCancelOrder(order);
        return true;
    }

    // A sell stop for a long holding sits below the entry, a buy stop above it.
    public override Order? CreateStopLoss(AutoOrderParams autoOrderParams) => CreateCloseOrder(autoOrderParams, 1);

    // The take-profit flips the stop-loss sign, so it lands on the profitable side.
    public override Order? CreateTakeProfit(AutoOrderParams autoOrderParams) => CreateCloseOrder(autoOrderParams, -1);

    public override void OnOrderPlaceError(string orderID)
    {
        // The failed order is traced back to the order it replaced, and that record is removed.
        string originOrderID = ClearDelayedOrders(orderID);
        MainHandler.OnlyRemoveByID(originOrderID);
    }

    public override void PrepareOrderToPlace(ref Order order)
    {
        ExchangeAccount account = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID].Account;
        if (account.GetPosition(order.Symbol) is not { } position) return;
        // The size is read from the holding at placement; Abs keeps it positive for either side.
        order.Quantity = Math.Abs(order.Symbol.GetRealQuantity(position.Quantity));
        order.Price = GetOffsetPrice(order);
    }

    public override void ReplaceOrder(Order newOrder, Order oldOrder, string? sourceID = null)
    {
        ClearEquals(ref newOrder, oldOrder);
        MainHandler.AddStrategicOrder(newOrder);
        // The new order waits under the old client ID until the old order's cancel is handled.
        DelayedOrders.TryAdd(oldOrder.ClientID, new DelayedOrder { Order = newOrder, SourceID = sourceID });
    }

    private static Order? CreateCloseOrder(AutoOrderParams autoOrderParams, int buySign)
    {
        IExchangeUserConnection? connection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
        Position? position = connection?.Account.GetPosition(autoOrderParams.Symbol);
        IExchangeUserConnectionByType? connectionByType = connection?.GetUserConnection(autoOrderParams.Symbol.Type);
        // The holding can still be unknown right after an execution, so no order is made then.
        if (position == null || connectionByType == null)
        {
            return null;
        }

        // A positive quantity is a long holding, closed by selling.
        Order order = new(connectionByType.GenerateClientOrderID(), autoOrderParams.Symbol, autoOrderParams.OrderType,
            position.Quantity > 0 ? OrderSide.Sell : OrderSide.Buy, DateTime.Now)
        {
            ExchangeConnectionID = autoOrderParams.ExchangeConnectionID,
            IsPositionClose = true,
            Quantity = position.Quantity
        };
        order.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic),
            (order.Side == OrderSide.Buy ? buySign : -buySign) * autoOrderParams.Offset, autoOrderParams.OffsetMode, autoOrderParams.Symbol);
        order.Price = GetOffsetPrice(order);
        return order;
    }
}
