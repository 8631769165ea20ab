/*
 * Builds and adjusts position-closing orders for Aster spot symbols within the strategic-order
 * handling. Stop-loss and take-profit creation resolve the stored connection, its position for the
 * symbol and the symbol-type user connection, and return null when any of them is missing. They
 * then build a closing order whose stop price is offset from the entry or average price. Replacing
 * an order queues the new order as delayed under the old order's client ID. Cancelling sends a bus
 * cancel only for orders that are not waiting as delayed replacements.
 */
using TradeApp.Core;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;
using TradeApp.TradingSystem.Trading;
using OrderType = Braroro.Enums.OrderType;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Aster.Trading;

internal sealed class AsterSpotStrategicOrderHandler : ExchangeStrategicOrderHandler
{
    public AsterSpotStrategicOrderHandler(StrategicOrderHandler mainHandler)
        : this(mainHandler, ExchangeType.Aster) { }

    /// <summary>
    /// The base handler is always bound to spot symbols, whatever exchange type is passed.
    /// </summary>
    public AsterSpotStrategicOrderHandler(StrategicOrderHandler mainHandler, ExchangeType exchangeType)
        : base(mainHandler, exchangeType,  SymbolType.Spot) { }

    public override void OnOrderPlaceError(string orderID)
    {
        // The client ID returned after clearing delayed entries is the one dropped from the main
        // handler.
        var clientOrderID = ClearDelayedOrders(orderID);
        MainHandler.OnlyRemoveByID(clientOrderID);
    }

    public override Order CreateStopLoss(AutoOrderParams autoOrderParams)
    {
        var connection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
        if (connection == null)
        {
            return null;
        }

        var position = connection.Account.GetPosition(autoOrderParams.Symbol);
        if (position == null)
        {
            return null;
        }

        var conn = connection.GetUserConnection(autoOrderParams.Symbol.Type);
        if (conn == null)
        {
            return null;
        }

        var order = CreateCloseOrder(conn.GenerateClientOrderID(), autoOrderParams, position);
        // The reference price is the explicit entry price, or the position's dynamic average price
        // when none is given. The offset is negated for a sell close (a long position) and kept
        // positive for a buy close.
        order.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(autoOrderParams.EntryPrice ??
                                                                    position.GetAveragePrice(CalculateAveragePriceType.Dynamic),
            (order.Side == OrderSide.Buy ? 1 : -1) * autoOrderParams.Offset, autoOrderParams.OffsetMode, autoOrderParams.Symbol);
        order.Price = GetOffsetPrice(order);

        return order;
    }

    public override Order CreateTakeProfit(AutoOrderParams autoOrderParams)
    {
        var connection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
        if (connection == null)
        {
            return null;
        }

        var position = connection.Account.GetPosition(autoOrderParams.Symbol);
        if (position == null)
        {
            return null;
        }

        var conn = connection.GetUserConnection(autoOrderParams.Symbol.Type);
        if (conn == null)
        {
            return null;
        }

        var order = CreateCloseOrder(conn.GenerateClientOrderID(), autoOrderParams, position);
        // The sign is the opposite of the stop-loss: a sell close gets a positive offset and a buy
        // close a negative one.
        order.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(autoOrderParams.EntryPrice ??
                                                                    position.GetAveragePrice(CalculateAveragePriceType.Dynamic),
            (order.Side == OrderSide.Buy ? -1 : 1) * autoOrderParams.Offset, autoOrderParams.OffsetMode,
            autoOrderParams.Symbol);
        order.Price = GetOffsetPrice(order);

        return order;
    }

    public override void PrepareOrderToPlace(ref Order order)
    {
        var account = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID].Account;
        var position = account.GetPosition(order.Symbol);
        if (position == null)
        {
            return;
        }

        // The order is resized to the position's current size as an absolute value, so a short of
        // -3 gives a quantity of 3. With no position, the order is left as it was.
        order.Quantity = Math.Abs(order.Symbol.GetRealQuantity(
            position.Quantity));
        order.Price = GetOffsetPrice(order);
    }

    public override void ReplaceOrder(Order newOrder, Order oldOrder, string sourceID = null)
    {
        ClearEquals(ref newOrder, oldOrder);

        MainHandler.AddStrategicOrder(newOrder);

        // The entry is keyed by the old order's client ID. If that key is already present, TryAdd
        // keeps the existing entry.
        DelayedOrders.TryAdd(oldOrder.ClientID,
            new DelayedOrder { Order = newOrder, SourceID = sourceID });
    }

    public override bool CancelOrder(Order order)
    {
        // The cancel message is skipped when this order is the pending replacement in any delayed
        // entry. An empty collection makes All true, so the cancel is sent.
        if (DelayedOrders.All(item => !string.Equals(item.Value.Order.ClientID, order.ClientID, StringComparison.Ordinal)))
        {
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrder(order));
        }

        // The main handler records the cancel whether or not a message was sent, and the method
        // always reports success.
        MainHandler.AddCancelOrder(order);

        return true;
    }

    public override void ActualizeOrder(Order order)
    {
        ActualizeOrder(order, true);
    }

    /// <summary>
    /// A positive position is closed by selling; a zero or negative one by buying. Quantity keeps
    /// the signed position size until PrepareOrderToPlace makes it absolute.
    /// </summary>
    private static Order CreateCloseOrder(string clientID, AutoOrderParams autoOrderParams, Position position)
    {
        return new Order(clientID, autoOrderParams.Symbol,
            autoOrderParams.OrderType,
            position.Quantity > 0 ? OrderSide.Sell : OrderSide.Buy,
            DateTime.Now)
        {
            ExchangeConnectionID = autoOrderParams.ExchangeConnectionID,
            IsPositionClose = true,
            Quantity = position.Quantity
        };
    }
}
