/*
 * Base for strategic order handling per exchange and symbol type. It keeps order bookkeeping in a
 * main StrategicOrderHandler and sends place requests to the trading system over the bus. Derived
 * classes build auto stop-loss and take-profit orders and implement replace, cancel and actualize.
 * A concurrent map of delayed orders links an order awaiting cancellation to the order that should
 * follow it; when the cancel result arrives the chain is walked to its last order, which is placed
 * on success or removed otherwise.
 */
using System.Collections.Concurrent;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Trading;

internal abstract class ExchangeStrategicOrderHandler(
    StrategicOrderHandler mainHandler,
    ExchangeType exchangeType,
    SymbolType symbolType) : IStrategicOrderHandlerByType, IStrategicOrderBusSender, IBusSender
{
    private readonly ExchangeType _exchangeType = exchangeType;

    private readonly SymbolType _symbolType = symbolType;

    private readonly StrategicOrderHandler _mainHandler = mainHandler;

    /// <summary>
    /// Keyed by client ID with ordinal comparison; a value's order ClientID may itself be a key,
    /// forming a chain.
    /// </summary>
    private readonly ConcurrentDictionary<string, DelayedOrder> _delayedOrders =
        new(StringComparer.Ordinal);

    public ExchangeType ExchangeType => _exchangeType;

    public SymbolType SymbolType => _symbolType;

    protected StrategicOrderHandler MainHandler => _mainHandler;

    protected ConcurrentDictionary<string, DelayedOrder> DelayedOrders => _delayedOrders;
    public abstract void OnOrderPlaceError(string orderID);

    public virtual void OnOrderCanceled(OutputCancelOrder outputCancelOrder)
    {
        // Walks and removes the chain starting at the cancelled ID; with no entry the struct's
        // Order is null and nothing happens.
        var delayedOrder = GetActualOrderFromDelayed(outputCancelOrder.ClientOrderID);
        if (delayedOrder.Order == null) {
            return;
        }

        // The waiting order is placed only if the cancel succeeded and the old order still
        // existed; otherwise the main handler drops it.
        if (outputCancelOrder != null
            && outputCancelOrder.IsSuccess
            && !outputCancelOrder.OrderNotExist) {
            PlaceOrder(delayedOrder.Order, delayedOrder.SourceID);
        } else {
            MainHandler.RemoveOrder(delayedOrder.Order);
        }
    }

    public virtual void OnOrderValidateFailed(OutputValidationFailed failedOrder)
    {
        MainHandler.RemoveOrder(failedOrder.Order);
    }

    public virtual void PlaceAutoStopLoss(AutoOrderParams autoOrderParams)
    {
        // A null result from the derived class means no order, so nothing is logged or actualized.
        var stopLoss = CreateStopLoss(autoOrderParams);
        if (stopLoss == null) {
            return;
        }

        ProgramCore.LogManager.Logging(
            AppNotification.AutoStategicOrderCreate,
            stopLoss);

        MainHandler.ActualizeOrder(stopLoss);
    }

    public abstract Order CreateStopLoss(AutoOrderParams autoOrderParams);

    public virtual void PlaceAutoTakeProfit(AutoOrderParams autoOrderParams)
    {
        var takeProfit = CreateTakeProfit(autoOrderParams);
        if (takeProfit == null) {
            return;
        }

        ProgramCore.LogManager.Logging(
            AppNotification.AutoStategicOrderCreate,
            takeProfit);

        MainHandler.ActualizeOrder(takeProfit);
    }

    public abstract Order CreateTakeProfit(AutoOrderParams autoOrderParams);

    public abstract void PrepareOrderToPlace(ref Order order);

    public virtual void PlaceOrder(Order order, string sourceID = null)
    {
        // The order is registered with the main handler before the place request, tagged with the
        // optional source ID, is sent on the bus.
        MainHandler.AddStrategicOrder(order);

        ProgramCore.BusService.SendMessage(
            this,
            TradingCore.TradingSystem,
            new InputPlaceOrder(order) {
                SourceID = sourceID,
            });
    }

    public abstract void ReplaceOrder(Order newOrder, Order oldOrder, string sourceID = null);

    public abstract bool CancelOrder(Order order);

    public abstract void ActualizeOrder(Order order);

    protected static long GetOffsetPrice(Order order)
    {
        // Uses the order's price if set; otherwise a price is derived from StopPrice, which must
        // then have a value.
        return order.Price ?? OrderValidator.GetOffsetPrice(
            order.Symbol,
            order.Side,
            order.StopPrice.Value);
    }

    protected void ClearEquals(ref Order newOrder, Order oldOrder)
    {
        // When both orders share a client ID, the caller's reference is swapped for a clone made
        // through the user connection for its symbol type.
        if (string.Equals(newOrder.ClientID, oldOrder.ClientID, StringComparison.Ordinal)) {
            var userConnection = TradingCore.ExchangeUserConnectionStorage[
                    newOrder.ExchangeConnectionID]
                ?.GetUserConnection(newOrder.Symbol.Type);
            var newClone = newOrder.Clone(userConnection, true);
            newOrder.Map(newClone);
            newOrder = newClone;
        }

        var needCancel = true;
        // App-side stop-loss and take-profit orders are removed at once without an exchange
        // cancel; other types are removed only if CancelOrder returns true.
        switch (oldOrder.Type) {
            case OrderType.AppStopLoss:
            case OrderType.AppTakeProfit:
                break;
            default:
                needCancel = CancelOrder(oldOrder);
                break;
        }

        if (needCancel) {
            MainHandler.RemoveOrder(oldOrder);
        }
    }

    protected void ActualizeOrder(Order order, bool needReplace)
    {
        if (!needReplace) {
            return;
        }

        // Blocks the calling thread for 150 ms before reading the account state.
        Thread.Sleep(150);

        var userConnectionContainer = TradingCore.ExchangeUserConnectionStorage[
            order.ExchangeConnectionID];
        var userConnection = userConnectionContainer?.GetUserConnection(order.Symbol.Type);

        var position = userConnectionContainer?.Account?.GetPosition(order.Symbol);
        var symbolOrder = userConnectionContainer?.Account?.GetOrder(order.ExchangeOrderID);
        // Without a connection, position or matching exchange order, nothing is replaced.
        if (position == null || symbolOrder == null) {
            return;
        }

        var uncoveredQty = symbolOrder.Symbol.GetRealQuantity(
            Math.Abs(position.Quantity));
        // Nothing changes when the position size equals the order's remaining quantity; e.g.
        // position 3 against order 5 with 2 executed.
        if (uncoveredQty == symbolOrder.Quantity - symbolOrder.ExecutedQuantity) {
            return;
        }

        // Otherwise a clone sized to the position, with a cleared exchange ID, replaces the old
        // order; e.g. position 2 against 3 remaining gives a new order of 2.
        var actualOrder = symbolOrder.Clone(userConnection, true);
        actualOrder.Quantity = uncoveredQty;
        actualOrder.ExchangeOrderID = string.Empty;

        ReplaceOrder(actualOrder, order, null);
    }

    protected DelayedOrder GetActualOrderFromDelayed(string orderID)
    {
        // Each found entry is removed and its order's ClientID becomes the next key; if A maps to
        // order B and B to order C, the entry holding C is returned.
        var result = new DelayedOrder();
        var id = orderID;
        while (DelayedOrders.ContainsKey(id)) {
            DelayedOrders.TryRemove(id, out result);
            id = result.Order.ClientID;
        }

        return result;
    }

    protected string ClearDelayedOrders(string orderID)
    {
        // Recursive form of the same walk, returning the last ID in the chain, or the input when
        // nothing is delayed.
        if (DelayedOrders.TryRemove(orderID, out var item)) {
            return ClearDelayedOrders(item.Order.ClientID);
        }

        return orderID;
    }

    /// <summary>
    /// Pairs an order with the source ID to pass when it is finally placed.
    /// </summary>
    protected struct DelayedOrder
    {
        public Order Order;

        public string SourceID;
    }
}
