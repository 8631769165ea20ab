/*
 * Routes trading bus messages between order senders, the strategic and trigger order handlers, and
 * exchange user connections, and keeps its own list of live orders in step with the exchange
 * replies. The constructor subscribes to the bus and starts a background loop that drains the
 * Messages channel and passes each message to HandleMessage, which dispatches on the payload type.
 * Shared state is the order list guarded by a reader-writer lock, a locked list of cancel requests
 * for orders not yet known, and the last account snapshot per connection. Async helpers cancel
 * conflicting orders, poll for up to five seconds, then resend a place order to the bus with this
 * instance as sender.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using EnumsNET;
using Microsoft.EntityFrameworkCore.Storage;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Product;
using TradeApp.Core.SoundNotifications;
using TradeApp.Core.UserNotifications;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using DbConnection = TradeApp.Core.Configuration.Contexts.TradingSystemDBContext;

namespace TradeApp.TradingSystem.Trading;

/// <summary>
/// Acts as both bus sender and listener: messages arrive through the Messages channel, and the
/// sender's type (exchange connection, trigger handler, strategic sender) decides how each one is
/// routed onward with this instance as the new sender.
/// </summary>
internal sealed class TradingSystem : ITradingSystem, IBusSender, IBusListener, IFinancialResultListener, IPriceLevelListener, IDisposable
{
    /// <summary>
    /// Orders this system treats as live. Every read or write goes through _ordersLock, and loops
    /// that may call RemoveOrder iterate a ToList snapshot taken under the read lock, never the
    /// list itself.
    /// </summary>
    private readonly List<Order> _orders;
    /// <summary>
    /// NoRecursion means a thread holding this lock cannot take it again, so AddOrder and
    /// RemoveOrder call GetOrderByID, which takes the read lock, before entering the write lock
    /// rather than inside it.
    /// </summary>
    private readonly ReaderWriterLockSlim _ordersLock;
    /// <summary>
    /// Cancel requests that arrived while no tracked order matched their ClientID. AddOrder checks
    /// this list and reissues the cancel when a matching order appears; RemoveOrder drops matching
    /// entries.
    /// </summary>
    private readonly List<Order> _noExchangeOrders;
    private readonly Lock _noExchangeOrdersLock;
    /// <summary>
    /// Latest account snapshot per connection-by-type. The first snapshot for a key only adds
    /// orders, later ones reconcile the whole order list; the entry is removed when that connection
    /// reports any status other than Connected. It is touched only from HandleMessage.
    /// </summary>
    private readonly Dictionary<IExchangeUserConnectionByType, ExchangeAccount> _accounts;
    
    /// <summary>
    /// Token for the message loop. The loop's finally sets this to null once the loop ends, which
    /// also stops the loop condition and turns later Dispose calls on it into no-ops.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    private OrderValidator? _validator;
    private OrdersAmountChangedEventArgs.OrdersAmountChangedEventHandler? _onOrdersAmountChanged;
    private FinancialResultChangedEventArgs.FinancialResultChangedEventHandler? _onFinancialResultChanged;
    private EventHandler? _onFinancialResultCleared;

    private readonly IStrategicOrderHandler _strategicOrderHandler;
    private readonly TriggerOrderHandler _triggerOrderHandler;

    private Channel<BusMessage>? _messages;
    private Channel<Ticker>? _tickerMessages;
    private Channel<Tick>? _tickMessages;
    /// <summary>
    /// Backing fields for ConditionHash and AdditionalConditionHash; the first is reset to zero in
    /// the constructor, the second starts at long.MaxValue.
    /// </summary>
    private long _millisecondsHash;
    private long _additionalMillisecondsHash = long.MaxValue;
    private TickersProcessor? _tickersProcessor;
    private readonly PingHandler _pingHandler = new();

    /// <summary>
    /// InitListener and the bus subscription run before the loop task is started, and the loop
    /// reads the Messages channel with a null-forgiving operator, so the channel is expected to
    /// exist by the time the task runs.
    /// </summary>
    public TradingSystem()
    {
        _orders = [];
        _ordersLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        _noExchangeOrders = [];
        _noExchangeOrdersLock = new Lock();
        _accounts = [];
        ConditionHash = default;
        ((IBusListener)this).InitListener();
        ProgramCore.BusService.Subscribe(this);
        TickersProcessor = new TickersProcessor();
        _strategicOrderHandler = new StrategicOrderHandler();
        _triggerOrderHandler = new TriggerOrderHandler();
        _cancellation = new CancellationTokenSource();
        // The task is discarded; the loop runs until the token is cancelled or the channel reports
        // that no more messages will come.
        _ = Task.Run(MessageHandler, _cancellation.Token);
    }

    /// <summary>
    /// The three events use explicit accessors over private delegate fields so the class can invoke
    /// them through those fields with a null-conditional call.
    /// </summary>
    public event OrdersAmountChangedEventArgs.OrdersAmountChangedEventHandler OnOrdersAmountChangedEvent
    {
        add => _onOrdersAmountChanged += value;
        remove => _onOrdersAmountChanged -= value;
    }

    public event FinancialResultChangedEventArgs.FinancialResultChangedEventHandler? OnFinancialResultChanged
    {
        add => _onFinancialResultChanged += value;
        remove => _onFinancialResultChanged -= value;
    }

    public event EventHandler? OnFinancialResultCleared
    {
        add => _onFinancialResultCleared += value;
        remove => _onFinancialResultCleared -= value;
    }

    public IStrategicOrderHandler StrategicOrderHandler => _strategicOrderHandler;
    public TriggerOrderHandler TriggerOrderHandler => _triggerOrderHandler;

    /// <summary>
    /// Returns a new list copied under the read lock, so callers can enumerate or change it without
    /// holding the lock; the Order objects themselves are the same instances as in the tracked
    /// list.
    /// </summary>
    public List<Order> Orders
    {
        get
        {
            _ordersLock.EnterReadLock();
            try
            {
                return _orders.ToList();
            }
            finally
            {
                _ordersLock.ExitReadLock();
            }
        }
    }

    /// <summary>
    /// Created on first access and reused afterwards.
    /// </summary>
    public OrderValidator Validator => _validator ??= new OrderValidator();
    public Channel<BusMessage>? Messages { get => _messages; set => _messages = value; }
    public Channel<Ticker>? TickerMessages { get => _tickerMessages; set => _tickerMessages = value; }
    public Channel<Tick>? TickMessages { get => _tickMessages; set => _tickMessages = value; }
    public long ConditionHash { get => _millisecondsHash; set => _millisecondsHash = value; }

    public long AdditionalConditionHash { get => _additionalMillisecondsHash; set => _additionalMillisecondsHash = value; }

    public TickersProcessor? TickersProcessor { get => _tickersProcessor; set => _tickersProcessor = value; }

    /// <summary>
    /// Counts tracked orders that are not strategic and not Market, StopLoss or TakeProfit. For
    /// example, tracked Limit, Market and StopLoss orders, none strategic, give 1. This is the
    /// value passed with OnOrdersAmountChangedEvent.
    /// </summary>
    public int SimpleOrdersCount {
        get
        {
            _ordersLock.EnterReadLock();
            try
            {
                return _orders.Count(o => !StrategicOrderHandler.IsStrategicOrder(o.ClientID, false) && o.Type is not OrderType.Market and not OrderType.StopLoss and not OrderType.TakeProfit);
            }
            finally
            {
                _ordersLock.ExitReadLock();
            }
        }
    }

    public PingHandler PingHandler => _pingHandler;

    /// <summary>
    /// WaitToReadAsync returns false once the channel is completed, ending the outer loop; the
    /// inner TryRead loop drains every buffered message before awaiting again. Cancellation
    /// surfaces as OperationCanceledException and is swallowed, and the finally clears the field
    /// before disposing the token source.
    /// </summary>
    private async void MessageHandler()
    {
        try
        {
            var token = _cancellation?.Token ?? CancellationToken.None;
            // Both conditions are rechecked each round, so the loop also stops once the finally of
            // an earlier run or Dispose has dealt with the token source.
            while (_cancellation != null && await _messages!.Reader.WaitToReadAsync(token).ConfigureAwait(false))
            {
                while (_messages.Reader.TryRead(out var message)) 
                { 
                    // Null entries in the channel are skipped instead of reaching the type switch.
                    if (message == null) continue;
                    HandleMessage(message);
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            var cancellation = _cancellation;
            _cancellation = null;
            cancellation?.Dispose();
        }
    }

    /// <summary>
    /// One switch on the payload type. Input messages come from order senders and are validated or
    /// forwarded to a handler or exchange connection; Output messages come back from exchange
    /// connections or the trigger handler, update the tracked orders, and are then re-sent through
    /// the overload without a target listener, keyed by the symbol hash or 0 and carrying the
    /// original chain ID.
    /// </summary>
    private void HandleMessage(BusMessage message)
    {
        switch (message.Value)
        {
            // The trigger handler is told first, then the connection whose ID matches the request,
            // if that connection is a bus listener; the strategic handler is not sent this
            // message.
            case InputCancelOrders inputCancelOrders:
                ProgramCore.BusService.SendMessage(this, _triggerOrderHandler, message.Value, message.ChainID);
                var connection = TradingCore.ExchangeUserConnectionStorage[inputCancelOrders.ExchangeConnectionID];
                if (connection is IBusListener busListener && message.Value is not null)
                {
                    ProgramCore.BusService.SendMessage(this, busListener, message.Value, message.ChainID);
                    ProgramCore.LogManager.Logging(AppNotification.SendingOrderSymbolCancellation, inputCancelOrders.Symbol?.Title ?? string.Empty, connection?.Settings.Title ?? string.Empty);
                }
                break;

            // Only replies whose sender is an exchange connection are handled. After re-sending
            // the reply, every tracked order on the same symbol that is not strategic is removed,
            // iterating a snapshot because RemoveOrder rewrites the list under the write lock.
            case OutputCancelOrders outputCancelOrders:
                if (message.Sender is not IExchangeUserConnection exchangeUserConnection) break;
                ProgramCore.BusService.SendMessage(this, message.Value, 0, message.ChainID);

                ProgramCore.LogManager.Logging(AppNotification.ReceiveOrdersSymbolCancellation, [outputCancelOrders.Symbol?.Title ?? string.Empty, exchangeUserConnection.Settings.Title]);

                List<Order> ordersCopy;
                _ordersLock.EnterReadLock();
                try
                {
                    ordersCopy = _orders.ToList();
                }
                finally
                {
                    _ordersLock.ExitReadLock();
                }

                foreach (var order in ordersCopy)
                {
                    if (order.Symbol.Equals(outputCancelOrders.Symbol) && !StrategicOrderHandler.IsStrategicOrder(order.ClientID, false))
                        RemoveOrder(order.ClientID);
                }
                break;

            // The first tracked order that is not an SL/TP execution is used only to raise one
            // cancel notification. The request then goes to the strategic handler, the trigger
            // handler and every subscriber of type IExchangeUserConnection.
            case InputCancelAllOrders:
                _ordersLock.EnterReadLock();
                Order? killOrder;
                try
                {
                    killOrder = _orders.Find(static o => !NotificationProvider.IsSLTPOrderExecution(o));
                }
                finally
                {
                    _ordersLock.ExitReadLock();
                }
                if (killOrder != null)
                {
                    ProgramCore.NotificationProvider.TriggerCancelOrderNotification(killOrder);
                }
                ProgramCore.BusService.SendMessage(this, _strategicOrderHandler, message.Value, message.ChainID);
                ProgramCore.BusService.SendMessage(this,_triggerOrderHandler, message.Value, message.ChainID);
                ProgramCore.BusService.SendMessage(this, typeof(IExchangeUserConnection), message.Value, 0, message.ChainID);

                ProgramCore.LogManager.Logging(AppNotification.SendingOrdersAllCancellation);
                break;

            // A successful reply removes that connection's non-strategic orders.
            case OutputCancelAllOrders outputCancelAllOrders:
                if (message.Sender is IExchangeUserConnection connectionSender && outputCancelAllOrders.IsSuccess)
                {
                    List<Order> ordersForCancelAll;
                    _ordersLock.EnterReadLock();
                    try
                    {
                        ordersForCancelAll = _orders.ToList();
                    }
                    finally
                    {
                        _ordersLock.ExitReadLock();
                    }

                    foreach (var order in ordersForCancelAll)
                    {
                        if (order.ExchangeConnectionID == connectionSender.ID && !StrategicOrderHandler.IsStrategicOrder(order.ClientID, false))
                            RemoveOrder(order.ClientID);
                    }
                }

                // The reply is passed on only when no tracked orders remain at all. With
                // connections A and B, A's reply is held back while B's orders are still tracked;
                // B's reply empties the list and is the one re-sent. A failed reply is re-sent too
                // if the list happens to be empty.
                bool hasOrders;
                _ordersLock.EnterReadLock();
                try
                {
                    hasOrders = _orders.Count != 0;
                }
                finally
                {
                    _ordersLock.ExitReadLock();
                }

                if (hasOrders)
                    break;
                ProgramCore.BusService.SendMessage(this, message.Value, 0, message.ChainID);
                ProgramCore.LogManager.Logging(AppNotification.ReceiveOrdersAllCancellation);
                break;

            // Passed straight on with key 0 and no chain ID.
            case OutputCancelPartialOrderForCancelAll outputCancelPartialOrderForCancelAll:
                ProgramCore.BusService.SendMessage(this, message.Value, 0);
                break;

            // Validation failure clears RelatedPosition.IsClosing, which
            // SendCloseOrderAfterLeverageIfNeededAsync sets before sending, so the position is not
            // left marked as closing; the failure goes back to the sender if it listens, or to the
            // strategic handler if the sender is a strategic sender.
            case InputPlaceOrder inputPlaceOrder:
                var result = Validator.Validate(inputPlaceOrder.Order);
                if (!result.IsValid!)
                {
                    if (inputPlaceOrder.RelatedPosition != null)
                        inputPlaceOrder.RelatedPosition.IsClosing = false;

                    if (message.Sender is IBusListener senderListener)
                        ProgramCore.BusService.SendMessage(this, senderListener, new OutputValidationFailed(result.Order), message.ChainID);
                    else if (message.Sender is IStrategicOrderBusSender)
                        ProgramCore.BusService.SendMessage(this, _strategicOrderHandler, new OutputValidationFailed(result.Order), message.ChainID);
                    ProgramCore.LogManager.Logging(AppNotification.OrderValidationError, result.Order!);
                    break;
                }
                // SL/TP types from any sender other than a strategic sender go to the strategic
                // handler; the first valid order carries the chain ID, the rest are sent
                // separately. A message whose sender is a strategic sender skips this branch and
                // can reach the exchange below.
                if ((inputPlaceOrder.Order.Type is OrderType.StopLoss or OrderType.TakeProfit or OrderType.AppStopLoss or OrderType.AppTakeProfit) && message.Sender is not IStrategicOrderBusSender)
                {
                    if (result.ValidOrders.Count <= 0)
                        break;
                    ProgramCore.BusService.SendMessage(this, _strategicOrderHandler, new InputPlaceOrder(result.ValidOrders[0]) { SourceID = inputPlaceOrder.SourceID }, message.ChainID);
                    for (var i = 1; i < result.ValidOrders.Count; i++)
                        ProgramCore.BusService.SendMessage(this, _strategicOrderHandler, new InputPlaceOrder(result.ValidOrders[i]) { SourceID = inputPlaceOrder.SourceID });
                    break;
                }
                // Trigger types go to the trigger handler unless it sent them; only the first
                // valid order is sent there, and a message from the trigger handler continues to
                // the exchange path.
                if (inputPlaceOrder.Order.Type is OrderType.TriggerLimit or OrderType.TriggerMarket && message.Sender is not Trading.TriggerOrderHandler)
                {
                    if (result.ValidOrders.Count <= 0)
                        break;
                    ProgramCore.BusService.SendMessage(this, _triggerOrderHandler, new InputPlaceOrder(result.ValidOrders[0]) { SourceID = inputPlaceOrder.SourceID }, message.ChainID);
                    break;
                }

                // In Prop mode with alt-close cancelling enabled, the order is held until
                // conflicting orders are cancelled, then resent with this instance as sender; when
                // this instance is the one in TradingCore.TradingSystem, that resend skips this
                // branch and goes to the exchange.
                if (result.Order.IsAltCloseMode == true && ProgramCore.ConfigManager.Trade.CancelOrdersInAltClose)
                {
                    if (ProductContext.Current.Mode == ProductMode.Prop
                        && !ReferenceEquals(message.Sender, TradingCore.TradingSystem))
                    {
                        _ = CancelOppositeSideOrdersBeforePlaceAsync(inputPlaceOrder);
                        break;
                    }
                }

                // The ping is prepared before the order leaves so the reply in OutputPlaceOrder
                // can be matched and timed.
                _pingHandler.PrepareOrderPing(message, result.Order.Symbol.GetHashCode(), useSource: true);

                // Nothing is sent when the order's connection is not a bus listener or validation
                // produced no orders. Otherwise the first valid order carries the chain ID and
                // each extra one is sent as its own InputPlaceOrder; all keep the SourceID and are
                // logged.
                if (TradingCore.ExchangeUserConnectionStorage[inputPlaceOrder.Order.ExchangeConnectionID] is IBusListener connectionListener && result.ValidOrders.Count > 0)
                {
                    ProgramCore.BusService.SendMessage(this, connectionListener, new InputPlaceOrder(result.ValidOrders[0]) { SourceID = inputPlaceOrder.SourceID }, message.ChainID);
                    ProgramCore.LogManager.Logging(AppNotification.SendingPlaceOrder, result.ValidOrders[0]);
                    for (var i = 1; i < result.ValidOrders.Count; i++)
                    {
                        ProgramCore.BusService.SendMessage(this, connectionListener, new InputPlaceOrder(result.ValidOrders[i]) { SourceID = inputPlaceOrder.SourceID });
                        ProgramCore.LogManager.Logging(AppNotification.SendingPlaceOrder, result.ValidOrders[i]);
                    }
                }
                break;

            // The preflight cancels and waits asynchronously, then puts a plain InputPlaceOrder
            // back on the bus.
            case InputPlaceSpotCloseOrder placeSpot:
                _ = PlaceSpotClosePreflightAsync(placeSpot);
                break;

            // When the exchange did not set Ping, it becomes the milliseconds since CreateTime,
            // for example 120 for an order created 120 ms earlier.
            case OutputPlaceOrder placeOrder:
                if (message.Sender is IExchangeUserConnection conn)
                {
                    if (placeOrder.Order != null)
                        placeOrder.Order.Ping ??= (uint)(DateTime.UtcNow - placeOrder.Order.CreateTime).TotalMilliseconds;

                    if (placeOrder.IsSuccess)
                    {
                        // The order is added only if the account has no record of it or still
                        // shows it Open, so an order already filled or cancelled by the time this
                        // reply is handled is not tracked again.
                        var existing = conn.Account.GetOrder(placeOrder.Order.ExchangeOrderID);
                        if (existing == null || existing.Status == OrderStatus.Open)
                            AddOrder(placeOrder.Order);
                        ProgramCore.NotificationProvider.TriggerOrderPlacementNotification(placeOrder.Order);
                    }
                    if (placeOrder.Order != null)
                        _pingHandler.SendOrderPing(message, placeOrder.Order.Ping ?? 0);
                    else
                        _pingHandler.SendOrderPing(message);
                    
                    ProgramCore.LogManager.Logging(AppNotification.ReceivePlaceOrder, [placeOrder.Order, placeOrder.IsSuccess]);
                    ProgramCore.BusService.SendMessage(this, message.Value, placeOrder.Order.Symbol.GetHashCode(), message.ChainID);
                }

                // Replies from the trigger handler are tracked without the account check, since
                // they do not pass through an exchange account.
                if (message.Sender is TriggerOrderHandler)
                {
                    AddOrder(placeOrder.Order);
                    ProgramCore.NotificationProvider.TriggerOrderPlacementNotification(placeOrder.Order);
                }
                break;

            case InputCancelOrder inputCancelOrder:
                HandleInputCancelOrder(message);
                break;

            // ModifyingStatus is reset whenever the cancelled order is known, success or not.
            case OutputCancelOrder outputCancelOrder:
                if (message.Sender is IExchangeUserConnection)
                {
                    var order = outputCancelOrder.CancelOrder;
                    if (order != null && order.Ping == null)
                        order.Ping = (uint)(DateTime.UtcNow - order.CreateTime).TotalMilliseconds;

                    if (order is not null)
                    {
                        order.ModifyingStatus = OrderModifyingStatus.None;
                        _pingHandler.SendOrderPing(message, order.Ping ?? 0);
                        ProgramCore.LogManager.Logging(AppNotification.ReceiveOrderCancellation, order);
                    }
                    else
                    {
                        _pingHandler.SendOrderPing(message);
                    }

                    // Success removes by the reply's ClientOrderID; failure puts the order back,
                    // which AddOrder ignores if it is already tracked or in a final status.
                    if (outputCancelOrder.IsSuccess)
                        RemoveOrder(outputCancelOrder.ClientOrderID);
                    else if (order != null)
                        AddOrder(order);

                    ProgramCore.BusService.SendMessage(this, message.Value, order?.Symbol.GetHashCode() ?? 0, message.ChainID);
                }
                if (message.Sender is TriggerOrderHandler)
                {
                    RemoveOrder(outputCancelOrder.ClientOrderID);
                }
                break;

            // The ping key is the first modified order's symbol hash, or 0 for an empty request.
            case InputModifyOrders inputModifyOrders:
                var modified = new List<Order>(inputModifyOrders.ModifiedOrders.Count);
                var validationResults = new List<OrderValidationResult>(inputModifyOrders.ModifiedOrders.Count);
                _pingHandler.PrepareOrderPing(message, inputModifyOrders.ModifiedOrders.FirstOrDefault()?.Symbol.GetHashCode() ?? 0, useSource: true);
                for (var i = 0; i < inputModifyOrders.ModifiedOrders.Count; i++)
                {
                    var order = inputModifyOrders.ModifiedOrders[i];
                    var validationResult = Validator.Validate(order);
                    if (!validationResult.IsValid)
                    {
                        if (message.Sender is IBusListener senderListener)
                            ProgramCore.BusService.SendMessage(this, senderListener, new OutputValidationFailed(validationResult.Order), message.ChainID);
                        ProgramCore.LogManager.Logging(AppNotification.OrderValidationError, validationResult.Order!);
                        continue;
                    }

                    // SL/TP types and strategic IDs are redirected to the strategic handler as
                    // place requests unless the strategic sender itself sent the modify, in which
                    // case they fall through to the trigger and exchange paths.
                    if ((validationResult.Order.Type is OrderType.StopLoss or OrderType.TakeProfit or OrderType.AppStopLoss or OrderType.AppTakeProfit) ||
                        StrategicOrderHandler.IsStrategicOrder(validationResult.Order.ClientID, false))
                    {
                        if (message.Sender is not IStrategicOrderBusSender)
                        {
                            if (validationResult.ValidOrders.Count <= 0)
                                continue;
                            ProgramCore.BusService.SendMessage(this, _strategicOrderHandler, new InputPlaceOrder(validationResult.ValidOrders[0]), message.ChainID);
                            ProgramCore.LogManager.Logging(AppNotification.SendingModifyOrder, validationResult.ValidOrders[0]);
                            for (var j = 1; j < validationResult.ValidOrders.Count; j++)
                            {
                                ProgramCore.BusService.SendMessage(this, _strategicOrderHandler, new InputPlaceOrder(validationResult.ValidOrders[j]) { SourceID = inputModifyOrders.SourceID });
                                ProgramCore.LogManager.Logging(AppNotification.SendingPlaceOrder, validationResult.ValidOrders[j]);
                            }
                            continue;
                        }
                    }

                    // Trigger types always stop here: valid results are sent to the trigger
                    // handler as place requests and never reach the exchange modify below.
                    if (validationResult.Order.Type is OrderType.TriggerLimit or OrderType.TriggerMarket)
                    {
                        if (validationResult.ValidOrders.Count > 0)
                        {
                            ProgramCore.BusService.SendMessage(this, _triggerOrderHandler, new InputPlaceOrder(validationResult.ValidOrders[0]), message.ChainID);
                            ProgramCore.LogManager.Logging(AppNotification.SendingModifyOrder, validationResult.ValidOrders[0]);
                            for (var j = 1; j < validationResult.ValidOrders.Count; j++)
                            {
                                ProgramCore.BusService.SendMessage(this, _triggerOrderHandler, new InputPlaceOrder(validationResult.ValidOrders[j]) { SourceID = inputModifyOrders.SourceID });
                                ProgramCore.LogManager.Logging(AppNotification.SendingPlaceOrder, validationResult.ValidOrders[j]);
                            }
                        }
                        continue;
                    }

                    if (validationResult.ValidOrders.Count <= 0)
                        continue;
                    validationResults.Add(validationResult);
                    // The original is taken by the same index, so OriginalOrders must be at least
                    // as long as ModifiedOrders and in the same order; modified and
                    // validationResults stay paired index by index.
                    modified.Add(inputModifyOrders.OriginalOrders[i]);
                }

                // Nothing goes to the exchange when the connection is not a bus listener or every
                // order was invalid or redirected.
                if (TradingCore.ExchangeUserConnectionStorage[inputModifyOrders.ExchangeConnectionID] is not IBusListener busListenerModify || validationResults.Count <= 0)
                    break;
                // The first valid order of each result joins one batched modify; extra valid
                // orders are sent as separate place requests first. For two results yielding 2 and
                // 1 orders, one InputPlaceOrder is sent, then an InputModifyOrders with 2 new and
                // 2 original orders.
                var validOrders = new List<Order>(validationResults.Count);
                foreach (var validationResult in validationResults)
                {
                    validOrders.Add(validationResult.ValidOrders[0]);
                    for (var i = 1; i < validationResult.ValidOrders.Count; i++)
                        ProgramCore.BusService.SendMessage(this, busListenerModify, new InputPlaceOrder(validationResult.ValidOrders[i]) { SourceID = inputModifyOrders.SourceID });
                }

                if (validOrders.Count <= 0)
                    break;
                ProgramCore.BusService.SendMessage(this, busListenerModify, new InputModifyOrders(validOrders, modified) { SourceID = inputModifyOrders.SourceID }, message.ChainID);
                break;

            // Marked partial so the ping handler treats it as a partial reply; nothing else
            // changes.
            case OutputCancelModifyOrder cancelModifyOrder:
                if (message.Sender is IExchangeUserConnection) _pingHandler.SendOrderPing(message, cancelModifyOrder.Order.Ping ?? 0, isPartial: true);
                break;
            case OutputModifyOrder modifyOrder:
                if (message.Sender is IExchangeUserConnection)
                {
                    // Replaces the tracked copy before the reply is re-sent, so listeners reading
                    // Orders see the new state.
                    FixOutputModifyOrder(modifyOrder);
                    _pingHandler.SendOrderPing(message, modifyOrder.Order.Ping ?? 0);
                    ProgramCore.BusService.SendMessage(this, message.Value, modifyOrder.Order.Symbol.GetHashCode(), message.ChainID);
                    ProgramCore.LogManager.Logging(AppNotification.ReceiveModifyOrder, modifyOrder.Order);
                }
                break;

            // A first snapshot for a connection adds every order whose ClientID is not yet known.
            case ExchangeAccount incomeAccount:
                if (message.Sender is not IExchangeUserConnectionByType exchangeUserConnectionByType) break;

                if (_accounts.TryAdd(exchangeUserConnectionByType, incomeAccount))
                {
                    foreach (var order in incomeAccount.GetOrders())
                        if (GetOrderByID(order.ClientID) == null)
                            AddOrder(order);
                }
                else
                {
                    // A later snapshot replaces the stored one, then reconciles against open
                    // orders across all stored accounts, using Order's own equality. With tracked
                    // {A, B, T} where T is a trigger order, and open {B, C}, A is removed, T is
                    // kept and C is added.
                    _accounts[exchangeUserConnectionByType] = incomeAccount;

                    HashSet<Order> leftOrders = [];
                    foreach (var pair in _accounts)
                        foreach (var lOrder in pair.Value.GetOrders())
                            if (lOrder.Status == OrderStatus.Open)
                                leftOrders.Add(lOrder);

                    List<Order> knownOrders;
                    _ordersLock.EnterReadLock();
                    try
                    {
                        knownOrders = _orders.Distinct().ToList();
                    }
                    finally
                    {
                        _ordersLock.ExitReadLock();
                    }

                    foreach (var order in knownOrders.Where(order => !leftOrders.Contains(order) && order.Type is not OrderType.TriggerMarket and not OrderType.TriggerLimit).ToList())
                        RemoveOrder(order.ClientID);

                    // The owning connection supplies an ID for new orders whose
                    // ExchangeConnectionID is empty.
                    IExchangeUserConnection? exchangeConnection = null;
                    foreach (var connectionItem in TradingCore.ExchangeUserConnectionStorage)
                    {
                        if (!connectionItem.GetUserConnections().Contains(exchangeUserConnectionByType)) continue;
                        exchangeConnection = connectionItem;
                        break;
                    }

                    foreach (var order in leftOrders)
                        if (!knownOrders.Contains(order))
                        {
                            var connectionId = order.ExchangeConnectionID;
                            if (connectionId == Guid.Empty && exchangeConnection != null)
                                order.ExchangeConnectionID = exchangeConnection.ID;
                            AddOrder(order);
                        }
                }

                // The strategic handler receives every snapshot, first or later.
                if (StrategicOrderHandler is IBusListener strategicListener)
                    ProgramCore.BusService.SendMessage(this, strategicListener, incomeAccount);
                break;

            case ConnectionStatus connectionStatus:
                if (message.Sender is null) break;
                switch (message.Sender)
                {
                    // conn info message
                    case IExchangeUserConnectionByType userConnectionByType:
                    {
                        // Dropping the snapshot when not Connected makes the next account arrival
                        // take the first-snapshot path again.
                        if (connectionStatus != ConnectionStatus.Connected)
                            _accounts.Remove(userConnectionByType);
                        // The status is re-sent as a connection-level message for the parent
                        // connection that owns this connection-by-type, with its symbol type; if
                        // none owns it, nothing is sent.
                        var userConnection = TradingCore.ExchangeUserConnectionStorage.FirstOrDefault(connectionItem =>
                            connectionItem.GetUserConnections()
                                .Contains(userConnectionByType));

                        if (userConnection == null) break;
                        ExchangeUserConnectionStatusMessage message2 = new(
                            userConnection, userConnectionByType.SymbolType, connectionStatus);
                        ProgramCore.BusService.SendMessage(this, message2, 0, message.ChainID);
                        break;
                    }

                    // market data info message
                    case IMarketDataProvider marketDataProvider:
                    {
                        ExchangeMarketDataConnectionStatusMessage message2 = new(
                            marketDataProvider, connectionStatus);
                        ProgramCore.BusService.SendMessage(this, message2, 0, message.ChainID);

                        // On the first Connected with symbols not yet loaded from the database,
                        // symbols are loaded and the flag set only if loading succeeds, and
                        // subscriptions are not restored on that connect; later connects restore
                        // them. Disconnect clears subscriptions only after a successful load.
                        if (connectionStatus == ConnectionStatus.Connected)
                        {
                            if (!marketDataProvider.Storage.WasLoadedFromDB)
                            {
                                using (var symDb = new ExchangeDBContext())
                                {
                                    if (marketDataProvider.Exchange.SymbolStorage.LoadFromDB(symDb, marketDataProvider.Exchange.Type))
                                        marketDataProvider.Storage.WasLoadedFromDB = true;
                                }
                                break;
                            }
                            marketDataProvider.Exchange.SymbolStorage.RestoreSymbolsSubscriptions();
                        }
                        else if (connectionStatus == ConnectionStatus.Disconnected 
                                 && marketDataProvider.Storage.WasLoadedFromDB)
                            marketDataProvider.Exchange.SymbolStorage.ClearSymbolsSubscriptions();
                        break;
                    }
                }
                break;

            // The payload is not read; the total is recomputed from every account each time.
            case FinancialResult financialResult:
                _onFinancialResultChanged?.Invoke(this, new FinancialResultChangedEventArgs(GetFinancialResult()));
                break;

            case BasePriceLevelMessage priceLevelMessage:
                ProcessPriceLevelMessage(message, priceLevelMessage.ActionType);
                break;

            // Forwarded to the connection with the message's ID, cast to a bus listener.
            case SetLeverageMessage setLeverageMessage:
                ProgramCore.BusService.SendMessage(this, TradingCore.ExchangeUserConnectionStorage[setLeverageMessage.ExchangeConnectionID] as IBusListener, setLeverageMessage);
                break;
            // Runs asynchronously so the message loop is not blocked while the close path waits
            // for cancellations.
            case InputClosePositionMessage closePositionMessage:
                _ = SendCloseOrderAfterLeverageIfNeededAsync(closePositionMessage.Position, closePositionMessage.SourceID);
                break;
        }
    }

    /// <summary>
    /// Alerted, ResetAlertedState, Add and Edit expect a PriceLevelMessage payload; Remove expects
    /// PriceLevelsMessage with several levels. Any other payload type makes the cast throw
    /// InvalidCastException. Unknown action types are ignored.
    /// </summary>
    private void ProcessPriceLevelMessage(BusMessage message, PriceLevelActionType actionType)
    {
        switch (actionType)
        {
            case PriceLevelActionType.Alerted:
                var jmsg = (PriceLevelMessage)message.Value!;
                TradingCore.ExchangeStorage.RaisePriceLevelAlerted(jmsg.Symbol, jmsg.Level, ProgramCore.Localizer["SignalLevelNotificationTitle"]
                    , isSilentForUser: jmsg.IsSilentForUser);
                break;
            case PriceLevelActionType.ResetAlertedState:
                jmsg = (PriceLevelMessage)message.Value!;
                TradingCore.ExchangeStorage.RaisePriceLevelResetAlertedState(jmsg.Symbol, jmsg.Level);
                break;
            case PriceLevelActionType.Add:
                jmsg = (PriceLevelMessage)message.Value!;
                TradingCore.ExchangeStorage.RaisePriceLevelAdded(jmsg.Symbol, jmsg.Level, jmsg.IsLoading);
                break;
            case PriceLevelActionType.Edit:
                jmsg = (PriceLevelMessage)message.Value!;
                TradingCore.ExchangeStorage.RaisePriceLevelEdited(jmsg.Symbol, jmsg.Level);
                break;
            case PriceLevelActionType.Remove:
                var jlMsg = (PriceLevelsMessage)message.Value!;
                TradingCore.ExchangeStorage.RaisePriceLevelsRemoved(jlMsg.Symbol, jlMsg.Levels, jlMsg.IsShadowRemove);
                break;
        }
    }

    /// <summary>
    /// GetOrderByID searches tracked orders, trigger orders and strategic app-side orders, ignoring
    /// case.
    /// </summary>
    private void HandleInputCancelOrder(BusMessage message)
    {
        var inputCancelOrder = (InputCancelOrder)message.Value!;
        var order = TradingCore.TradingSystem.GetOrderByID(inputCancelOrder.ClientOrderID);
        // When nothing matches, each account is searched by exact, case-sensitive ClientID and the
        // cancel goes to the connection of the first match there; the request is recorded in
        // _noExchangeOrders either way so AddOrder can replay it when the order later appears.
        if (order == null)
        {
            if (!string.IsNullOrWhiteSpace(inputCancelOrder.ClientOrderID))
            {
                foreach (var connection in TradingCore.ExchangeUserConnectionStorage)
                    foreach (var o in connection.Account.GetOrders())
                    {
                        if (!string.Equals(o.ClientID, inputCancelOrder.ClientOrderID, StringComparison.Ordinal)) continue;
                        // This break and the one below leave only the inner loop, so the search
                        // goes on through the remaining connections.
                        if (TradingCore.ExchangeUserConnectionStorage[o.ExchangeConnectionID] is not IBusListener busListener || message.Value == null) break;
                
                        // In this branch order is null, so the ping key is always 0.
                        _pingHandler.PrepareOrderPing(message, order?.Symbol.GetHashCode() ?? 0, useSource: false);
                        ProgramCore.BusService.SendMessage(this, busListener, message.Value, message.ChainID);
                        ProgramCore.LogManager.Logging(AppNotification.SendingOrderCancellation, o);
                        break;
                    }
            }
            _noExchangeOrdersLock.Enter();
            try
            {
                _noExchangeOrders.Add(inputCancelOrder.Order!);
            }
            finally
            {
                _noExchangeOrdersLock.Exit();
            }
            return;
        }
        // A cancel coming back from the strategic sender or trigger handler is not redirected
        // again and falls to the exchange branch; app SL/TP, strategic IDs and trigger types from
        // other senders are routed to their handler.
        var notFromStrategicSender = message.Value != null && message.Sender is not IStrategicOrderBusSender;
        var notFromTriggerHandler = message.Value != null && message.Sender is not Trading.TriggerOrderHandler;
        if (notFromStrategicSender && (order.Type == OrderType.AppStopLoss || order.Type == OrderType.AppTakeProfit || StrategicOrderHandler.IsStrategicOrder(order.ClientID, false)))
            ProgramCore.BusService.SendMessage(this, _strategicOrderHandler, message.Value, message.ChainID);
        else if (notFromTriggerHandler && order.Type is OrderType.TriggerLimit or OrderType.TriggerMarket)
            ProgramCore.BusService.SendMessage(this, _triggerOrderHandler, message.Value, message.ChainID);
        else if (TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID] is IBusListener busListener && message.Value != null)
        {
            _pingHandler.PrepareOrderPing(message, order?.Symbol.GetHashCode() ?? 0, useSource: false);
            ProgramCore.BusService.SendMessage(this, busListener, message.Value, message.ChainID);
            ProgramCore.LogManager.Logging(AppNotification.SendingOrderCancellation, order);
        }
    }

    /// <summary>
    /// The lookup happens before the success check, and a failed modify changes nothing. On success
    /// the tracked copy is replaced by the returned order; if that order is Cancelled, Rejected or
    /// Filled, AddOrder ignores it, so the old copy is removed and nothing takes its place.
    /// </summary>
    private void FixOutputModifyOrder(OutputModifyOrder outputModifyOrder)
    {
        var order = GetOrderByID(outputModifyOrder.Order.ClientID);
        if (!outputModifyOrder.IsSuccess) return;

        if (order == null)
        {
            AddOrder(outputModifyOrder.Order);
            return;
        }
        RemoveOrder(order.ClientID);
        AddOrder(outputModifyOrder.Order);
    }

    /// <summary>
    /// The lookup runs before the write lock because the lock does not allow recursion. Pending
    /// cancel entries with the same ClientID are dropped, compared ignoring case, whether or not a
    /// tracked order was found.
    /// </summary>
    private void RemoveOrder(string clientOrderID)
    {
        var foundOrder = GetOrderByID(clientOrderID);
        _ordersLock.EnterWriteLock();
        try
        {
            if (foundOrder != null)
                _orders.Remove(foundOrder);
        }
        finally
        {
            _ordersLock.ExitWriteLock();
        }
        if (foundOrder is not null)
            OnSimpleOrdersAmountChanged();

        _noExchangeOrdersLock.Enter();
        try
        {
            var foundNoExchangeOrder = _noExchangeOrders.Find(item => string.Equals(item.ClientID, clientOrderID, StringComparison.OrdinalIgnoreCase));
            if (foundNoExchangeOrder != null)
                _noExchangeOrders.Remove(foundNoExchangeOrder);
        }
        finally
        {
            _noExchangeOrdersLock.Exit();
        }
    }

    /// <summary>
    /// Orders in a final status are never tracked.
    /// </summary>
    private void AddOrder(Order order)
    {
        if (order.Status is OrderStatus.Cancelled or OrderStatus.Rejected or OrderStatus.Filled)
            return;

        var foundOrder = GetOrderByID(order.ClientID);
        _ordersLock.EnterWriteLock();
        try
        {
            // The return inside try still releases the lock in finally, but skips the event and
            // the pending cancel replay. A different instance with the same ClientID is replaced.
            if (_orders.Contains(order))
                return;
            if (foundOrder != null)
                _orders.Remove(foundOrder);
            _orders.Add(order);
        }
        finally
        {
            _ordersLock.ExitWriteLock();
        }

        // Market, StopLoss and TakeProfit orders do not count toward SimpleOrdersCount, so adding
        // them raises no event.
        if (order.Type is not OrderType.Market and not OrderType.StopLoss and not OrderType.TakeProfit)
            OnSimpleOrdersAmountChanged();

        // A matching pending cancel is replayed through HandleInputCancelOrder in a new message
        // with this instance as sender, so the order is routed by its type as for a fresh cancel.
        var list = _noExchangeOrders.ToList();
        if (list.Exists(item => string.Equals(item.ClientID, order.ClientID, StringComparison.OrdinalIgnoreCase)))
            HandleInputCancelOrder(new BusMessage(this, new InputCancelOrder(order), null));
    }

    /// <summary>
    /// Blank IDs give null. Matching ignores case and checks tracked orders first, then trigger
    /// orders, then strategic app-side orders, returning the first hit.
    /// </summary>
    public Order? GetOrderByID(string? clientOrderID)
    {
        if (string.IsNullOrWhiteSpace(clientOrderID))
            return null;
        Order? result = null;
        _ordersLock.EnterReadLock();
        try
        {
            result = _orders.Find(o => string.Equals(o!.ClientID, clientOrderID, StringComparison.OrdinalIgnoreCase));
            if (result != null)
                return result;
        }
        finally
        {
            _ordersLock.ExitReadLock();
        }
        result = _triggerOrderHandler.GetTriggerOrderByID(clientOrderID);
        if (result != null)
            return result;
        return _strategicOrderHandler.GetAppSideOrderByID(clientOrderID);
    }

    /// <summary>
    /// Builds a new list from the account's open orders for the symbol plus app-side and trigger
    /// orders; a null connection or symbol gives an empty list.
    /// </summary>
    public List<Order> GetOrders(IExchangeUserConnection connection, Symbol symbol)
    {
        if (connection == null || symbol == null)
            return [];

        var result = new List<Order>();
        connection.Account.AddOpenOrders(symbol, result);
        _strategicOrderHandler.AddAppSideOrders(connection, symbol, result);
        _triggerOrderHandler.AddTriggerOrders(connection, symbol, result);

        return result;
    }

    /// <summary>
    /// Loads strategic orders from the database, then restores cached ones; the context is disposed
    /// when the method returns.
    /// </summary>
    public void LoadOrders(IExchangeUserConnection connection, SymbolType symbolType)
    {
        using var dbContext = new DbConnection();
        _strategicOrderHandler.Load(dbContext, connection, symbolType);
        _strategicOrderHandler.RestoreCached(connection, symbolType);
    }

    public void ClearFinancialResult()
    {
        _onFinancialResultCleared?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Orders are removed by List.Remove, which matches by Order's equality, and the event fires
    /// only when the count changed.
    /// </summary>
    public void RemoveOrders(IEnumerable<Order> orders)
    {
        _ordersLock.EnterWriteLock();
        int count;
        try
        {
            count = _orders.Count;
            foreach (var order in orders)
                _orders.Remove(order);
        }
        finally
        {
            _ordersLock.ExitWriteLock();
        }

        if (count != _orders.Count)
            OnSimpleOrdersAmountChanged();
    }

    /// <summary>
    /// Saving without rethrowing: failures are only logged and rolled back.
    /// </summary>
    public void SaveToDB() => SaveToDB(false);

    /// <summary>
    /// The strategic handler writes its state into one transaction that is committed after
    /// SaveChanges. On failure the error is logged, the rollback helper is called, and the
    /// exception is rethrown only when throwOnError is true; the transaction is disposed in every
    /// case.
    /// </summary>
    public void SaveToDB(bool throwOnError)
    {
        ProgramCore.LogManager.Logging(AppNotification.TradingSystemSaving);
        IDbContextTransaction? transaction = null;
        try
        {
            using var context = new DbConnection();
            transaction = context.Database.BeginTransaction();
            StrategicOrderHandler.SaveToDB(context);
            context.SaveChanges();
            transaction.Commit();
            ProgramCore.LogManager.Logging(AppNotification.TradingSystemSaved);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.DBSavingTradingSystemError, e);
            DBUtility.Rollback(transaction, DBUtility.RollbackType.TradingSystem);
            if (throwOnError)
                throw;
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    /// <summary>
    /// Handlers and the tickers processor are disposed first, then the message loop is cancelled,
    /// the order lock is disposed and the bus subscription removed.
    /// </summary>
    public void Dispose()
    {
        _strategicOrderHandler.Dispose();
        TickersProcessor?.Dispose();
        _triggerOrderHandler.Dispose();
        _cancellation?.Cancel();
        _cancellation?.Dispose();
        _ordersLock.Dispose();
        ProgramCore.BusService.UnSubscribe(this);
    }

    /// <summary>
    /// Messages are accepted from every sender.
    /// </summary>
    public bool IsSenderReceiving(IBusSender sender) => true;

    /// <summary>
    /// Sums FinRes over every connection of every exchange, keeping only results whose quote asset
    /// is "USDT" ignoring case. Results of 12.5 on a USDT pair, 3 on a BTC pair and -2.5 on a usdt
    /// pair give 10.
    /// </summary>
    public decimal GetFinancialResult()
    {
        decimal result = 0;
        foreach (var exchange in TradingCore.ExchangeStorage)
            foreach (var connection in exchange.UserConnections)
                foreach (var finResult in connection.Account.GetFinancialResults())
                    if (finResult.Symbol.QuoteAsset.Equals("USDT", StringComparison.OrdinalIgnoreCase))
                        result += finResult.FinRes;
        return result;
    }

    /// <summary>
    /// The count is computed under the read lock when the event is raised, on the calling thread.
    /// </summary>
    public void OnSimpleOrdersAmountChanged()
    {
        _onOrdersAmountChanged?.Invoke(this, new OrdersAmountChangedEventArgs(SimpleOrdersCount));
    }

    /// <summary>
    /// При включенной настройке и AltClose должны быть удалены все ордера противоположного направления (чтобы например при включенном AltClose на хэджинге, когда открыта шорт позиция, 
    /// при спаме непереворотными лонг ордерами они удалялись и спам не мешал выйти из позиции)
    /// </summary>
    private async Task CancelOppositeSideOrdersBeforePlaceAsync(InputPlaceOrder inputPlaceOrder)
    {
        // The cancel wait finishes, whether confirmed or timed out, before the order is resent
        // with this instance as sender.
        await CancelOppositeSideOrdersAsync(inputPlaceOrder.Order).ConfigureAwait(false);
        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem as IBusListener,
            new InputPlaceOrder(inputPlaceOrder.Order) { SourceID = inputPlaceOrder.SourceID });
    }

    /// <summary>
    /// Open Limit, StopLimit and StopMarket orders on the same symbol are selected by side and
    /// cancelled through this system's bus path, so each cancel is routed like any other.
    /// </summary>
    private async Task CancelOppositeSideOrdersAsync(Order order)
    {
        var symbol = order.Symbol;
        var newOrderSide = order.Side == OrderSide.Buy ? OrderSide.Sell : OrderSide.Buy;

        var opposite = new List<string>();
        var connection = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID];
        if (connection != null)
        {
            foreach (Order o in connection.Account.GetOrders())
            {
                if (o.Status != OrderStatus.Open || !Equals(o.Symbol, symbol)) continue;
                if ((o.Type != OrderType.Limit && o.Type != OrderType.StopLimit && o.Type != OrderType.StopMarket) || o.Side == newOrderSide) continue;

                opposite.Add(o.ClientID);
                ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem as IBusListener, new InputCancelOrder(o));
            }

            // Ждём подтверждений отмен
            if (opposite.Count > 0)
            {
                // Polls every 250 ms until GetOrderByID no longer finds any cancelled ID or 5000
                // ms pass, about 20 checks. If one cancel is confirmed at 300 ms and another never
                // is, the loop ends after about 5 s and the caller proceeds anyway.
                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 5000)
                {
                    for (var i = opposite.Count - 1; i >= 0; i--)
                    {
                        var id = opposite[i];
                        if (TradingCore.TradingSystem.GetOrderByID(id) == null)
                            opposite.RemoveAt(i);
                    }
                    if (opposite.Count == 0)
                        break;
                    await Task.Delay(250).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// A reduce-only close order is built from the position; with none, nothing happens.
    /// </summary>
    private async Task SendCloseOrderAfterLeverageIfNeededAsync(Position position, string? sourceID)
    {
        var order = position.GetCloseOrder(isReduceOnly: true);
        if (order is null)
            return;

        var connection = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID];
        // When the account is RMS-blocked, a notification is published, generic or with the
        // account's block text, and the position is not marked as closing.
        if (connection is not null && connection.Account.RMSBlockedUntil.HasValue)
        {
            var notification = 
                new NotificationSettings(NotificationType.Both).WithExchange(order.Symbol.Exchange);
            if (string.IsNullOrEmpty(connection.Account.RMSBlockedStr))
            {
                ProgramCore.Notifier.Publish(AppNotification.RMSBlocked, notification);
            }
            else
            {
                ProgramCore.Notifier
                    .Publish(AppNotification.AccountRMSBlocked, notification, connection.Account.RMSBlockedStr);
            }
            return;
        }

        // Set before sending so the position shows as closing while the order is in flight;
        // validation failure in HandleMessage resets it.
        position.IsClosing = true;

        // Spot positions first have strategic and open orders on the symbol cancelled and waited
        // for.
        if (position.Symbol.Type == SymbolType.Spot)
            await SetLeverage1BeforeReduceOnlyIfNeededAsync(connection, position.Symbol).ConfigureAwait(false);

        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem as IBusListener,
            new InputPlaceOrder(order) { RelatedPosition = position, SourceID = sourceID });
    }

    /// <summary>
    /// Waits for the cancellation of strategic and open orders on the symbol, then places the order
    /// through the normal InputPlaceOrder path.
    /// </summary>
    private async Task PlaceSpotClosePreflightAsync(InputPlaceSpotCloseOrder message)
    {
        var conn = TradingCore.ExchangeUserConnectionStorage[message.Order.ExchangeConnectionID];
        await SetLeverage1BeforeReduceOnlyIfNeededAsync(conn, message.Order.Symbol).ConfigureAwait(false);
        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem as IBusListener,
            new InputPlaceOrder(message.Order) { SourceID = message.SourceID });
    }

    /// <summary>
    /// Sends a cancel for each strategic order on this connection and symbol, plus one
    /// InputCancelOrders when the account has open orders there.
    /// </summary>
    private async Task SetLeverage1BeforeReduceOnlyIfNeededAsync(IExchangeUserConnection conn, Symbol symbol)
    {
        var strategicOrders = TradingCore.TradingSystem.StrategicOrderHandler.GetStrategicOrders(conn, symbol);
        
        foreach (var strategicOrder in strategicOrders) 
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem as IBusListener,
                new InputCancelOrder(strategicOrder));
        
        var hasOpenSpotOrders = conn.Account.GetOrders().Exists(x => Equals(x.Symbol, symbol) && x.Status == OrderStatus.Open);
        if (hasOpenSpotOrders)
        {
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem as IBusListener,
                new InputCancelOrders(symbol, conn.ID));
        }

        // Polls every 250 ms for up to 5000 ms until no strategic orders and no orders from
        // GetOrders remain, which also counts app-side and trigger orders; after the timeout it
        // returns anyway.
        var swKill = Stopwatch.StartNew();
        while (swKill.ElapsedMilliseconds < 5000)
        {
            var stratCount = TradingCore.TradingSystem.StrategicOrderHandler.GetStrategicOrders(conn, symbol).Count;
            var activeCount = TradingCore.TradingSystem.GetOrders(conn, symbol).Count;
            if (stratCount == 0 && activeCount == 0)
                break;
            await Task.Delay(250).ConfigureAwait(false);
        }
    }
}
