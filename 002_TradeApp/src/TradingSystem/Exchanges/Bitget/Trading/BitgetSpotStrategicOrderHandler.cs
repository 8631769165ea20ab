/*
 * Handles Bitget spot strategic orders: it builds stop-loss and take-profit close orders for an
 * existing position, resizes orders from the live position just before placement, and manages
 * replacement and cancellation. A replacement does not cancel the old order directly. The new
 * order is registered and parked in DelayedOrders under the old order's client ID. While it waits
 * there, CancelOrder sends no bus cancel request for it. When placement fails, the ID returned by
 * ClearDelayedOrders decides whether the order is only removed locally or cancelled.
 */
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Args;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bitget.Trading;

/// <summary>
/// Класс для работы со STOP ордерами на Bitget
/// </summary>
/// <seealso cref="IExchangeStrategicOrderHandler" />
internal class BitgetSpotStrategicOrderHandler : ExchangeStrategicOrderHandler
{
    #region Конструкторы

    /// <summary>
    /// Initializes a new instance of the <see cref="BitgetSpotStrategicOrderHandler" /> class.
    /// </summary>
    /// <seealso cref="ExchangeStrategicOrderHandler(StrategicOrderHandler)" />
    public BitgetSpotStrategicOrderHandler(StrategicOrderHandler mainHandler) : base(mainHandler, ExchangeType.Bitget, SymbolType.Spot) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="BitgetSpotStrategicOrderHandler" /> class.
    /// </summary>
    /// <seealso cref="ExchangeStrategicOrderHandler(StrategicOrderHandler, ExchangeType)" />
    public BitgetSpotStrategicOrderHandler(StrategicOrderHandler mainHandler, ExchangeType exchangeType) : base(mainHandler, exchangeType, SymbolType.Spot) { }

    #endregion

    #region Методы

    /// <inheritdoc />
    public override void OnOrderPlaceError(string orderID)
    {
        var clientID = ClearDelayedOrders(orderID);

        if (!string.Equals(clientID, orderID, StringComparison.Ordinal))
        {
            // Если были отложенные ордера, то просто удаляем (не отправляем запрос на отмену, т.к. ордера нет на бирже)
            MainHandler.OnlyRemoveByID(clientID);
        }
        else
        {
            // An unchanged ID means no delayed entry matched, so the order is looked up and, if it
            // is still known, cancelled through CancelOrder.
            var order = MainHandler.GetStrategicOrderByID(orderID);

            if (order is not null)
            {
                CancelOrder(order);
            }
        }
    }

    /// <inheritdoc />
    public override Order? CreateStopLoss(AutoOrderParams autoOrderParams)
    {
        // The connection, the position and the type-specific connection are each checked in turn,
        // and a null at any step returns null. No stop order is built without a live position.
        var con = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];

        if (con is null)
        {
            return null;
        }

        var pos = con.Account.GetPosition(autoOrderParams.Symbol);

        if (pos is null)
        {
            return null;
        }

        var typeCon = con.GetUserConnection(autoOrderParams.Symbol.Type);

        if (typeCon is null)
        {
            return null;
        }

        var clientID = typeCon.GenerateClientOrderID();
        var order = CreateCloseOrder(clientID, autoOrderParams, pos);

        // The base price is the entry price, or the position's dynamic average price when no entry
        // price is given. A Sell close, used for a long position, passes -Offset, while a Buy
        // close passes +Offset. With an offset of 2 on a long position, the call receives (base,
        // -2).
        order.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(autoOrderParams.EntryPrice ?? pos.GetAveragePrice(CalculateAveragePriceType.Dynamic), (decimal)(order.Side == OrderSide.Buy ? 1 : -1) * autoOrderParams.Offset, autoOrderParams.OffsetMode,
                                              autoOrderParams.Symbol);

        return order;
    }

    /// <inheritdoc />
    public override Order? CreateTakeProfit(AutoOrderParams autoOrderParams)
    {
        var con = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];

        if (con is null)
        {
            return null;
        }

        var pos = con.Account.GetPosition(autoOrderParams.Symbol);

        if (pos is null)
        {
            return null;
        }

        var typeCon = con.GetUserConnection(autoOrderParams.Symbol.Type);

        if (typeCon is null)
        {
            return null;
        }

        var clientID = typeCon.GenerateClientOrderID();
        var order = CreateCloseOrder(clientID, autoOrderParams, pos);

        // Take profit uses the opposite sign to stop loss. With an offset of 2 on a long position
        // (a Sell close), the call receives (base, +2).
        order.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(autoOrderParams.EntryPrice ?? pos.GetAveragePrice(CalculateAveragePriceType.Dynamic), (decimal)(order.Side == OrderSide.Buy ? -1 : 1) * autoOrderParams.Offset, autoOrderParams.OffsetMode,
                                              autoOrderParams.Symbol);

        return order;
    }

    /// <inheritdoc />
    public override void PrepareOrderToPlace(ref Order order)
    {
        // номинал размер ордера
        // если было закрытие внешними средствами
        // а робот не узнал об этих изменениях
        var account = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID].Account;
        // The order size is reset from the current position just before placement and falls back
        // to 0 when there is no position. Math.Abs keeps the size positive for a short position.
        order.Quantity = Math.Abs(order.Symbol.GetRealQuantity(account.GetPosition(order.Symbol)?.Quantity ?? 0));
    }

    /// <inheritdoc />
    public override void ReplaceOrder(Order newOrder, Order oldOrder, string? sourceID = null)
    {
        ClearEquals(ref newOrder, oldOrder);

        MainHandler.AddStrategicOrder(newOrder);
        // The entry is keyed by the old order's client ID. TryAdd leaves any existing entry for
        // that key in place, so a second replacement of the same old order is not recorded here.
        DelayedOrders.TryAdd(oldOrder.ClientID, new() { Order = newOrder, SourceID = sourceID });
    }

    /// <inheritdoc />
    public override bool CancelOrder(Order order)
    {
        // The cancel request goes out only when no delayed entry holds this order. In either case
        // the order is recorded as cancelled locally and true is returned.
        if (DelayedOrders.All(item => !string.Equals(item.Value.Order.ClientID, order.ClientID, StringComparison.Ordinal)))
        {
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrder(order));
        }

        MainHandler.AddCancelOrder(order);
        return true;
    }

    /// <inheritdoc />
    public override void ActualizeOrder(Order order)
    {
        ActualizeOrder(order, true);
    }

    /// <summary>
    /// Создает ордер на закрытие позиции
    /// </summary>
    private static Order CreateCloseOrder(string clientID, AutoOrderParams autoOrderParams, Position position)
    {
        // The side is the opposite of the position: a positive quantity sells, and a zero or
        // negative one buys. The quantity is copied with its sign, and the order time is local
        // time.
        return new Order(clientID, autoOrderParams.Symbol, autoOrderParams.OrderType, position.Quantity > 0 ? OrderSide.Sell : OrderSide.Buy, DateTime.Now)
               {
                   ExchangeConnectionID = autoOrderParams.ExchangeConnectionID,
                   IsPositionClose = true,
                   Quantity = position.Quantity
               };
    }

    #endregion
}
