/*
 * Tracks protective orders per connection and symbol in two sets: stop-loss and take-profit orders
 * that per-exchange handlers place, replace and cancel, and app-side orders held locally until a
 * trade tick crosses their stop price, when a reduce-only market order is sent. A background task
 * feeds bus messages and ticks from two channels into ProcessBusMessage and ProcessTickerResponse.
 * Position-change messages wait for the next account snapshot, which reconciles orders with
 * positions and may place automatic stop and take orders. SaveToDB and Load move both sets to and
 * from the database. Clear and RestoreCached park strategic orders in a pending list and bring
 * them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Product;
using TradeApp.Models.Configuration;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Exchanges.Aster.Trading;
using TradeApp.TradingSystem.Exchanges.Bitget.Trading;
using TradeApp.TradingSystem.Exchanges.Binance.Trading;
using TradeApp.TradingSystem.Exchanges.Binance.BraroroLink;
using TradeApp.TradingSystem.Exchanges.Bybit.Trading;
using TradeApp.TradingSystem.Exchanges.Bybit.BraroroLink;
using TradeApp.TradingSystem.Exchanges.GateIo.Trading;
using TradeApp.TradingSystem.Exchanges.Hyperliquid.Trading;
using TradeApp.TradingSystem.Exchanges.Kucoin.Trading;
using TradeApp.TradingSystem.Exchanges.Mexc.Trading;
using TradeApp.TradingSystem.Exchanges.OKX.Trading;
using TradeApp.TradingSystem.Exchanges.PropBraroro.Trading;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.DOM;
using ConfigOrder = TradeApp.Models.Configuration.DBOrder;
using TradeApp.Core.Utils;

namespace TradeApp.TradingSystem.Trading;

internal sealed class StrategicOrderHandler : IStrategicOrderHandler, IStrategicOrderBusSender, IBusSender, IBusListener, IDisposable,
                                              ITickListener, IPositionListener, IOrderListener {
    #region Properties

    /// <summary>
    /// Messages feeds the subscription loop and TickMessages the tick loop. Both start as null! and
    /// are read as soon as the constructor's last step starts those loops, so they must be set by
    /// then.
    /// </summary>
    public Channel<BusMessage> Messages { get; set; } = null!;
    public Channel<Ticker> TickerMessages { get; set; } = null!;
    public Channel<Tick> TickMessages { get; set; } = null!;

    /// <summary>
    /// _appSideOrdersLocker guards _appSideOrders, _additionalOrdersLocker guards both
    /// _strategicOrders and _pendingStrategicOrders, and _deletedOrdersLocker guards
    /// _deletedOrders.
    /// </summary>
    private readonly Lock _appSideOrdersLocker = new();
    private readonly Lock _additionalOrdersLocker = new();
    private readonly Lock _deletedOrdersLocker = new();
    private readonly List<Order> _strategicOrders = [];
    /// <summary>
    /// Holds at most 64 cancelled orders, oldest first, because AddCancelOrder drops index 0 when
    /// full. It lets OutputCancelOrder replies find their symbol and lets FindMatchingOrder answer
    /// for orders that are no longer active.
    /// </summary>
    private readonly List<Order> _deletedOrders = new(64);
    private readonly Task _moniterSubscriptionUpdatesTask;
    /// <summary>
    /// Position-change messages waiting for the next ExchangeAccount snapshot, at most one per
    /// position. Only ProcessBusMessage reads or writes this list, and the message loop runs it one
    /// message at a time, so it has no lock.
    /// </summary>
    private readonly List<PositionChangedMessage> _positionChangedMessages = new List<PositionChangedMessage>();
    /// <summary>
    /// Filled once by FillOrderManagers. GetOrderHandlerFor returns the first entry that fits, so
    /// the order of registration decides which handler serves an exchange and symbol type.
    /// </summary>
    private readonly List<IStrategicOrderHandlerByType> _orderManagers = [];
    private readonly List<Order> _appSideOrders = [];
    /// <summary>
    /// Strategic orders parked by Clear until RestoreCached re-adds them. They still count in
    /// FindMatchingOrder and are written by SaveToDB.
    /// </summary>
    private readonly List<Order> _pendingStrategicOrders = [];

    /// <summary>
    /// Symbols currently subscribed to trades on behalf of app-side orders.
    /// AdjustChannelSubscriptions drains and rebuilds it on each wake of either loop, pushing from
    /// a set, so each symbol appears once.
    /// </summary>
    private readonly Stack<Symbol> _subscribeStack = new();
    /// <summary>
    /// Shared by both monitoring loops. The subscription loop's finally block sets it to null and
    /// disposes it, which also ends the tick loop at its next check.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Taken only in Load, so two Load calls run their database rebuild one at a time.
    /// </summary>
    private Lock _messagesLocker = new();
    private long _conditionHash;
    private long _additionalConditionHash = long.MaxValue;

    public long ConditionHash {
        get => _conditionHash;
        set => _conditionHash = value;
    }

    public long AdditionalConditionHash {
        get => _additionalConditionHash;
        set => _additionalConditionHash = value;
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Sets up listening, registers the per-exchange handlers and subscribes to the bus before
    /// starting the monitoring task, so the handlers exist before the first message is processed.
    /// </summary>
    public StrategicOrderHandler() {
        ConditionHash = 0;

        ((IBusListener)this).InitListener();
        FillOrderManagers();
        CheckFilesExistence();

        ProgramCore.BusService.Subscribe(this);

        _cts = new();
        // The delegate starts two async void loops, and each returns at its first incomplete
        // await. This task therefore finishes early while the loops keep running on their own.
        _moniterSubscriptionUpdatesTask = Task.Run(AsyncICommunicationChannelMonitoring, _cts.Token);
    }

    #endregion

    #region Interface methods

    /// <summary>
    /// Shifts a price by an offset and returns null for a null price. Percent scales the offset by
    /// price/100 and Ticks scales it by one tick in long-price units; both then fall into Money,
    /// which adds the offset as it is. Example: price 50000 with offset 2 in Percent gives
    /// 2*50000/100 = 1000 and returns 51000. Offset 5 in Ticks with a tick of 10 gives 50 and
    /// returns 50050. A negative offset moves the price down.
    /// </summary>
    public static long? UseOffsetStopOrders(long? price, decimal offset, AutoTakeStopMode mode, Symbol symbol) {
        if (price is null) return null;

        switch (mode) {
            case AutoTakeStopMode.Percent:
                offset *= (decimal)price.Value / 100;
                goto case AutoTakeStopMode.Money;

            case AutoTakeStopMode.Ticks:
                // A zero or negative tick size cannot scale the offset, so the result is null
                // rather than an unshifted price.
                if (symbol.TickSize <= 0) return null;

                offset *= (decimal)symbol.GetLongPrice(symbol.TickSize);
                goto case AutoTakeStopMode.Money;

            case AutoTakeStopMode.Money:
                // The cast truncates toward zero: 1.5 percent of 101 is 1.515, so only 1 is added.
                return price + (long)(offset);

            default:
                throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unsupported auto-order offset mode.");
        }
    }

    /// <summary>
    /// Cancelling makes the subscription loop's WaitToReadAsync throw, and that loop's finally
    /// block may dispose the same source a second time. Task.Dispose only accepts a finished task,
    /// hence the status check before it.
    /// </summary>
    public void Dispose() {
        _cts?.Cancel();
        _cts?.Dispose();

        if (_moniterSubscriptionUpdatesTask is { Status: TaskStatus.RanToCompletion })
            _moniterSubscriptionUpdatesTask.Dispose();

        ProgramCore.BusService.UnSubscribe(this);
    }

    /// <summary>
    /// Ищет ордер среди клиентских ордеров по ClientID.
    /// Возвращает null, если ордер не найден.
    /// Метод потокобезопасен и использует блокировку клиентских ордеров.
    /// </summary>
    public Order? GetAppSideOrderByID(string clientOrderID) {
        lock (_appSideOrdersLocker)
            return FindOrderByClientID(clientOrderID, _appSideOrders);
    }

    /// <summary>
    /// Ищет стратегический ордер, добавленный в внутренний кэш.
    /// Возвращает null, если ордер не найден.
    /// Метод следит за потокобезопасным чтением списка стратегических ордеров.
    /// </summary>
    public Order? GetStrategicOrderByID(string clientOrderID) {
        lock (_additionalOrdersLocker)
            return FindOrderByClientID(clientOrderID, _strategicOrders);
    }

    /// <summary>
    /// Rewrites the Orders table from memory. Rows of connections still in storage are set aside,
    /// every row is deleted, and then all strategic and pending stop and take orders are written
    /// and dropped from the in-memory sets. A set-aside row is added back unless a new row has its
    /// connection, symbol and type. App-side orders are written as ClientSide and stay in memory.
    /// Example: a stored stop and a tracked stop for A on X leave one row, the tracked one. A
    /// stored take for A on Y with nothing tracked is written back.
    /// </summary>
    public void SaveToDB(TradingSystemDBContext context) {
        var tempConfigOrders = new List<ConfigOrder>();
        foreach (var order in context.Orders) {
            var configConnection = TradingCore.ExchangeUserConnectionStorage[order.ConnectionID];

            if (configConnection is not null) {
                tempConfigOrders.Add(order);
            }
        }

        // ExecuteDelete runs against the database at once, outside SaveChanges, so the rows are
        // gone even if the final SaveChanges fails.
        context.Orders.ExecuteDelete();

        List<Order> items;

        lock (_additionalOrdersLocker) {
            items = _strategicOrders.ToList();
            items.AddRange(_pendingStrategicOrders);
        }

        // RemoveOrder runs for every item, whether written or not. Strategic orders leave
        // _strategicOrders, while pending ones stay in the pending list because RemoveOrder never
        // touches it.
        foreach (var item in items) {
            switch (item.Type) {
                case OrderType.TakeProfit:
                    context.Orders.Add(new ConfigOrder(ConfigOrder.DBType.TakeProfit, item));
                    break;
                case OrderType.StopLoss:
                    context.Orders.Add(new ConfigOrder(ConfigOrder.DBType.StopLoss, item));
                    break;
            }

            RemoveOrder(item);
        }

        // Only entries in the Added state count here. The rows read at the start are still tracked
        // as Unchanged, so they cannot match themselves.
        var newOrders = context.ChangeTracker.Entries<ConfigOrder>().Where(entry => entry.State == EntityState.Added).Select(entry => entry.Entity).ToList();
        foreach (var order in tempConfigOrders) {
            // An old row is re-added only when no new row written above has the same connection,
            // symbol and type.
            if (!newOrders.Any(item => item.ConnectionID == order.ConnectionID &&
                item.SymbolHash == order.SymbolHash &&
                (int)item.Type == (int)order.Type)) {
                // Adding an entity the context already tracks switches it to Added, so SaveChanges
                // inserts the old row again.
                context.Orders.Add(order);
            }
        }

        Order[] items2;

        lock (_appSideOrdersLocker) {
            items2 = _appSideOrders.ToArray();
        }

        foreach (var item in items2) {
            context.Orders.Add(new ConfigOrder(ConfigOrder.DBType.ClientSide, item));
        }

        // One SaveChanges commits every insert; the delete has already taken effect.
        context.SaveChanges();
    }

    /// <summary>
    /// Restores one connection's orders of one symbol type. Rows of other connections, of unknown
    /// symbols or of another type are left untouched. ClientSide rows become app-side orders, and
    /// TakeProfit and StopLoss rows become strategic orders. The rows used are deleted, since
    /// SaveToDB writes the in-memory orders back. TryGetTPSLFromPosition then runs outside the lock
    /// to match the restored strategic orders with the account.
    /// </summary>
    public void Load(TradingSystemDBContext context, IExchangeUserConnection connection, SymbolType symbolType) {
        var exchangeStorage = TradingCore.ExchangeStorage[connection.Type];

        var leftOrders = new List<ConfigOrder>();
        var configOrders = new List<ConfigOrder>();

        foreach (var order in context.Orders) {
            if (order.ConnectionID != connection.ID ||
                exchangeStorage.SymbolStorage[order.SymbolHash] is not { } symbol ||
                symbol.Type != symbolType) continue;

            switch (order.OrderType) {
                case ConfigOrder.DBType.ClientSide:
                    configOrders.Add(order);
                    break;
                case ConfigOrder.DBType.TakeProfit:
                case ConfigOrder.DBType.StopLoss:
                    leftOrders.Add(order);
                    break;
            }
        }

        lock (_messagesLocker) {
            if (leftOrders.Count > 0) {
                context.Orders.RemoveRange(leftOrders);

                foreach (var configOrder in leftOrders) {
                    var symbol = TradingCore.ExchangeStorage[connection.Type].SymbolStorage[configOrder.SymbolHash];

                    if (symbol is null) continue;

                    var userConnection = connection.GetUserConnection(symbol.Type);

                    // A fresh client ID is generated for the constructor, but the initializer
                    // replaces it with the stored ClientID, so the order keeps its saved identity.
                    // A null stored price becomes 0 here.
                    var order = new Order(userConnection.GenerateClientOrderID(), symbol, configOrder.Type, configOrder.Side,
                                          configOrder.CreateTime
                                         )
                                    {
                                        ClientID            = configOrder.ClientID,
                                        ExchangeConnectionID = configOrder.ConnectionID,
                                        ExchangeOrderID      = configOrder.ExchangeID,
                                        ExecutedQuantity     = configOrder.ExecutedQuantity,
                                        Ping                 = configOrder.Ping,
                                        IsPositionClose      = configOrder.IsPositionClose,
                                        Price                = configOrder.Price ?? 0,
                                        Quantity             = configOrder.Quantity,
                                        RejectReason         = configOrder.RejectReason,
                                        RejectReasonOriginal = configOrder.RejectReasonOriginal,
                                        Status               = configOrder.Status,
                                        StopPrice            = configOrder.StopPrice is not null ?  configOrder.StopPrice.Value : null,
                                        TrailingDelta        = configOrder.TrailingDelta,
                                        UpdateTime           = configOrder.UpdateTime,
                                        GoodTillTime         = configOrder.GoodTillTime
                                    };

                    // AddStrategicOrder keeps only the first order per connection, type and
                    // symbol, so a second stored row of the same kind is dropped.
                    AddStrategicOrder(order);
                }
            }

            if (configOrders.Count > 0) {
                context.Orders.RemoveRange(configOrders);

                foreach (var configOrder in configOrders) {
                    var symbol = TradingCore.ExchangeStorage[connection.Type].SymbolStorage[configOrder.SymbolHash];

                    if (symbol is null) continue;

                    var userConnection = connection.GetUserConnection(symbol.Type);

                    // Without a user connection for the symbol's type the app-side order is not
                    // restored, although its row is still deleted.
                    if (userConnection is not null) {
                        lock (_appSideOrdersLocker) {
                            var order = new Order(userConnection.GenerateClientOrderID(), symbol, configOrder.Type, configOrder.Side,
                                         configOrder.CreateTime) {
                                ClientID             = configOrder.ClientID,
                                ExchangeConnectionID = configOrder.ConnectionID,
                                ExchangeOrderID      = configOrder.ExchangeID,
                                ExecutedQuantity     = configOrder.ExecutedQuantity,
                                Ping                 = configOrder.Ping,
                                IsPositionClose      = configOrder.IsPositionClose,
                                Price                = configOrder.Price is not null ?  configOrder.Price.Value : null,
                                Quantity             = configOrder.Quantity,
                                RejectReason         = configOrder.RejectReason,
                                RejectReasonOriginal = configOrder.RejectReasonOriginal,
                                Status               = configOrder.Status,
                                StopPrice            = configOrder.StopPrice is not null ?  configOrder.StopPrice.Value : null,
                                TrailingDelta        = configOrder.TrailingDelta,
                                UpdateTime           = configOrder.UpdateTime,
                                GoodTillTime         = configOrder.GoodTillTime
                            };

                            _appSideOrders.Add(order);
                        }
                    }
                }
            }

            // Commits the RemoveRange calls, so the loaded rows stay out of the database until the
            // next SaveToDB.
            context.SaveChanges();
        }

        TryGetTPSLFromPosition(connection, symbolType);
    }

    /// <summary>
    /// Moves this connection's pending orders of the given type back into the strategic set, then
    /// reconciles them with the account. It does nothing until the matching spot or futures data is
    /// loaded. Any other symbol type passes the check, since &amp;&amp; binds tighter than ||.
    /// </summary>
    public void RestoreCached(IExchangeUserConnection connection, SymbolType symbolType) {
        if (symbolType == SymbolType.Spot && !connection.WasSpotDataLoaded ||
            symbolType == SymbolType.Future && !connection.WasFuturesDataLoaded) return;

        Order[] items;

        lock (_additionalOrdersLocker) {
            items = _pendingStrategicOrders.ToArray();
        }

        // Works on a copy so that AddStrategicOrder, which takes the same lock, is called outside
        // it. An order that AddStrategicOrder skips as a duplicate still leaves the pending list.
        foreach (var order in items) {
            if (order.ExchangeConnectionID != connection.ID ||
                order.Symbol.Type != symbolType) continue;

            AddStrategicOrder(order);

            lock (_additionalOrdersLocker) {
                _pendingStrategicOrders.Remove(order);
            }
        }

        TryGetTPSLFromPosition(connection, symbolType);
    }

    /// <summary>
    /// Moves the connection's strategic orders of one symbol type into the pending list.
    /// FindMatchingOrder and SaveToDB still see them there until RestoreCached returns them.
    /// </summary>
    public void Clear(Guid connection, SymbolType symbolType) {
        var orders = new List<Order>();
        var array = new List<Order>();

        lock (_additionalOrdersLocker) {
            orders = _strategicOrders.Where(item =>
                item.ExchangeConnectionID == connection &&
                item.Symbol.Type == symbolType).ToList();
        }

        foreach (var order in orders) {
            array.Add(order);
            RemoveOrder(order);
        }

        lock (_additionalOrdersLocker) {
            _pendingStrategicOrders.AddRange(array);
        }
    }

    /// <summary>
    /// OrderType.Invalid matches every type. This reports whether the ID belongs to any active or
    /// pending strategic order, and also to a recently cancelled one when includeNonActual is set.
    /// </summary>
    public bool IsStrategicOrder(string orderId, bool includeNonActual = false) {
        return FindMatchingOrder(orderId, OrderType.Invalid, includeNonActual);
    }

    public bool IsOrderTakeProfit(string orderId, bool includeNonActual = false) {
        return FindMatchingOrder(orderId, OrderType.TakeProfit, includeNonActual);
    }

    public bool IsOrderStopLoss(string orderId, bool includeNonActual = false) {
        return FindMatchingOrder(orderId, OrderType.StopLoss, includeNonActual);
    }

    public List<Order> GetStrategicOrders(IExchangeUserConnection connection, Symbol symbol) {
        lock (_additionalOrdersLocker) {
            return _strategicOrders.Where(x => x.ExchangeConnectionID == connection.ID && x.Symbol.Equals(symbol)).ToList();
        }
    }

    public List<Order> GetStrategicOrders(IExchangeUserConnection connection, SymbolType symbolType) {
        lock (_additionalOrdersLocker) {
            return _strategicOrders.Where(x => x.ExchangeConnectionID == connection.ID && x.Symbol.Type == symbolType).ToList();
        }
    }

    public List<Order> GetAppSideOrders(IExchangeUserConnection connection, Symbol symbol) {
        lock (_appSideOrdersLocker) {
            return _appSideOrders.Where(x => x.ExchangeConnectionID == connection.ID && x.Symbol.Equals(symbol)).ToList();
        }
    }

    /// <summary>
    /// Appends to the caller's list under the app-side lock without clearing it, so the caller
    /// receives the orders without a second copy.
    /// </summary>
    public void AddAppSideOrders(IExchangeUserConnection connection, Symbol symbol, List<Order> result) {
        var id = connection.ID;

        lock (_appSideOrdersLocker) {
            foreach (var order in _appSideOrders) {
                if (order.ExchangeConnectionID == id &&
                    order.Symbol.Equals(symbol)) {
                    result.Add(order);
                }
            }
        }
    }

    /// <summary>
    /// Only drops matching orders from the app-side set. Nothing is sent to the exchange and no
    /// OrdersChangedMessage is raised here.
    /// </summary>
    public void CancelAppSideOrders(IExchangeUserConnection connection, Symbol symbol) {
        Order[] items;

        lock (_appSideOrdersLocker) {
            items = _appSideOrders.ToArray();
        }

        foreach (var order in items) {
            if (order.ExchangeConnectionID == connection.ID && order.Symbol.Equals(symbol)) {
                lock (_appSideOrdersLocker) {
                    _appSideOrders.Remove(order);
                }
            }
        }
    }

    public bool IsSenderReceiving(IBusSender sender) => true;
    #endregion

    #region Internal methods

    /// <summary>
    /// Removes every active strategic order with this client ID, not just the first; pending orders
    /// are left alone.
    /// </summary>
    internal void OnlyRemoveByID(string orderID) {
        Order[] orders;

        lock (_additionalOrdersLocker) {
            orders = _strategicOrders.ToArray();
        }

        foreach (var order in orders) {
            if (order.ClientID == orderID) {
                lock (_additionalOrdersLocker) {
                    _strategicOrders.Remove(order);
                }
            }
        }
    }

    internal void RemoveStrategicOrder(Order order) {
        lock (_additionalOrdersLocker) {
            _strategicOrders.Remove(order);
        }
    }

    /// <summary>
    /// Adds an order only when no active order shares its connection, type and symbol, so the first
    /// order wins. Example: with a stop on A/X tracked, a second stop on A/X is ignored while a
    /// take on A/X is added.
    /// </summary>
    internal void AddStrategicOrder(Order order) {
        lock (_additionalOrdersLocker) {
            if (!_strategicOrders.Exists(item => item.ExchangeConnectionID == order.ExchangeConnectionID &&
                                                 item.Type == order.Type &&
                                                 item.Symbol.Equals(order.Symbol))) {
                _strategicOrders.Add(order);
            }
        }
    }

    /// <summary>
    /// Stop and take orders live in the strategic set and every other type lives in the app-side
    /// set, so the removal goes to the list that can hold the order.
    /// </summary>
    internal void RemoveOrder(Order order) {
        switch (order.Type) {
            case OrderType.StopLoss:
            case OrderType.TakeProfit:
                RemoveStrategicOrder(order);
                break;

            default:
                lock (_appSideOrdersLocker) {
                    _appSideOrders.Remove(order);
                }
                break;
        }
    }

    /// <summary>
    /// StopLoss and TakeProfit orders go to the exchange handler and are never stored directly
    /// here. They are placed when none of that type exists for the connection and symbol, and
    /// replaced otherwise. Any other type is kept client-side, open, in place of the held one of
    /// its type, and announced through OrdersChangedMessage.
    /// </summary>
    internal void ActualizeOrder(Order order, string sourceID = null) {
        var isPositionOrder = order.Type is OrderType.StopLoss or OrderType.TakeProfit;
        Order? existed;

        if (isPositionOrder) {
            lock (_additionalOrdersLocker)
                existed = TryGetConnectionSymbolOrders(_strategicOrders, order.ExchangeConnectionID, order.Symbol)
                    .Find(item => item.Type == order.Type);
        }
        else {
            lock (_appSideOrdersLocker)
                existed = TryGetConnectionSymbolOrders(_appSideOrders, order.ExchangeConnectionID, order.Symbol)
                    .Find(item => item.Type == order.Type);
        }

        // The existing order is looked up before preparation, keyed on the incoming connection,
        // symbol and type. PrepareOrderToPlace takes the order by ref and may hand back another
        // instance, which is then placed or stored. A missing handler throws NotSupportedException
        // before anything changes.
        var orderManager = GetOrderHandlerFor(order.Symbol.Exchange, order.Symbol.Type);
        orderManager.PrepareOrderToPlace(ref order);
        
        if (isPositionOrder) {
            if (existed is null) {
                orderManager.PlaceOrder(order, sourceID);
            }
            else {
                orderManager.ReplaceOrder(order, existed, sourceID);
            }

            return;
        }

        // An app-side order never reaches the exchange from here. It is stored as Open and waits
        // for ticks in ProcessTickerResponse.
        order.Status = OrderStatus.Open;
        lock (_appSideOrdersLocker) {
            if (existed is not null) _appSideOrders.Remove(existed);
            _appSideOrders.Add(order);
        }

        ProgramCore.BusService.SendMessage(this, typeof(IOrderListener), new OrdersChangedMessage());
    }

    /// <summary>
    /// Keeps the latest 64 cancelled orders: at 64 entries the oldest is removed first, so the 65th
    /// add drops the 1st.
    /// </summary>
    internal void AddCancelOrder(Order order) {
        lock (_deletedOrdersLocker) {
            if (_deletedOrders.Count >= 64) _deletedOrders.RemoveAt(0);

            _deletedOrders.Add(order);
        }
    }

    #endregion

    #region Static methods

    /// <summary>
    /// Filters a list by connection and symbol into a new list; the caller holds that list's lock
    /// while it runs.
    /// </summary>
    private static List<Order> TryGetConnectionSymbolOrders(List<Order> source, Guid connectionId, Symbol symbol) {
        return source.Where(x => x.ExchangeConnectionID == connectionId && x.Symbol.Equals(symbol)).ToList();
    }

    private static List<Order> GetTypedOrdersFor(List<Order> source, Guid connectionId, SymbolType symbolType) {
        return source.Where(x => x.ExchangeConnectionID == connectionId && x.Symbol.Type == symbolType).ToList();
    }

    /// <summary>
    /// A blank ID returns null without a scan. Otherwise the first order with an ordinal-equal
    /// ClientID is returned, and the caller holds the lock of the list passed in.
    /// </summary>
    private static Order? FindOrderByClientID(string clientOrderID, List<Order> orders) {
        if (string.IsNullOrWhiteSpace(clientOrderID)) return null;

        foreach (var order in orders) {
            if (string.Equals(order.ClientID, clientOrderID, StringComparison.Ordinal)) return order;
        }

        return null;
    }

    /// <summary>
    /// Builds the order sent when an app-side order fires: a reduce-only market order with the same
    /// symbol, side, quantity and connection, stamped with local time. If the connection is not in
    /// storage, the client ID passed is null.
    /// </summary>
    private static Order BuildMarketCloseOrder(Order posClosePriceOrder) {
        var manager = TradingCore.ExchangeUserConnectionStorage[posClosePriceOrder.ExchangeConnectionID]
                                 ?.GetUserConnection(posClosePriceOrder.Symbol.Type);

        return new Order(
            manager?.GenerateClientOrderID(), posClosePriceOrder.Symbol, OrderType.Market, posClosePriceOrder.Side, DateTime.Now) {
            ExchangeConnectionID = posClosePriceOrder.ExchangeConnectionID,
            Quantity = posClosePriceOrder.Quantity,
            ReduceOnly = true
        };
    }

    /// <summary>
    /// Fires only when the tick's side equals the order's side. A Buy AppStopLoss fires at a tick
    /// price &gt;= its stop and a Sell one at &lt;=, while AppTakeProfit reverses both tests.
    /// Example: a Sell AppStopLoss at 100 fires on a Sell tick at 99 or 100, and a Sell
    /// AppTakeProfit at 100 fires at 100 or 101. A null StopPrice makes every lifted comparison
    /// false, and any other type returns false.
    /// </summary>
    private static bool ShouldCashByLatestTick(Order order, Tick tick) {
        if (order.Side != tick.OrderSide) return false;

        switch (order.Type) {
            case OrderType.AppStopLoss:
                if (order.Side == OrderSide.Buy && tick.Price >= order.StopPrice ||
                    order.Side == OrderSide.Sell && tick.Price <= order.StopPrice) return true;

                return false;

            case OrderType.AppTakeProfit:
                if (order.Side == OrderSide.Buy && tick.Price <= order.StopPrice ||
                    order.Side == OrderSide.Sell && tick.Price >= order.StopPrice) return true;

                return false;
        }

        return false;
    }

    private static void CheckFilesExistence() {
    }

    #endregion

    #region Methods

    /// <summary>
    /// Searches active and pending orders, and also the recent cancellations from AddCancelOrder
    /// when includeNonActual is set, comparing ClientID ordinally. Each list is copied under its
    /// own lock and searched outside it. Example: a pending take with ID x makes
    /// IsOrderTakeProfit(x) true and IsOrderStopLoss(x) false.
    /// </summary>
    private bool FindMatchingOrder(string orderIdentifier, OrderType requiredType, bool includeNonActual = false) {
        Order[] activeOrders, pendingOrders;
        lock (_additionalOrdersLocker) {
            activeOrders = _strategicOrders?.ToArray() ?? Array.Empty<Order>();
            pendingOrders = _pendingStrategicOrders?.ToArray() ?? Array.Empty<Order>();
        }
        Order[] archivedOrders;
        lock (_deletedOrdersLocker) {
            archivedOrders = _deletedOrders?.ToArray() ?? Array.Empty<Order>();
        }

        var matchFound = false;

        foreach (var order in activeOrders) {
            if (order == null) continue;

            if (!string.Equals(order.ClientID, orderIdentifier, StringComparison.Ordinal)) continue;

            if (requiredType == OrderType.Invalid || order.Type == requiredType) {
                matchFound = true;
                break;
            }
        }

        var pendingMatch = pendingOrders.Any(order =>
            order != null &&
            string.Equals(order.ClientID, orderIdentifier, StringComparison.Ordinal) &&
            (requiredType == OrderType.Invalid || order.Type == requiredType));

        var archivedMatch = includeNonActual &&
                            archivedOrders.Any(order =>
                                order != null &&
                                string.Equals(order.ClientID, orderIdentifier, StringComparison.Ordinal) &&
                                (requiredType == OrderType.Invalid || order.Type == requiredType));

        return matchFound || pendingMatch || archivedMatch;
    }

    /// <summary>
    /// Returns the handler's own answer; AttemptToCancelOrderById untracks an order only when that
    /// answer is true.
    /// </summary>
    private bool CancelOrderWithHandler(Order order) =>
        GetOrderHandlerFor(order.Symbol.Exchange, order.Symbol.Type).CancelOrder(order);

    /// <summary>
    /// Crypto products register one handler per exchange and symbol type, some from a shared class
    /// built with an explicit type; other products get a single handler. An exchange and type with
    /// no handler here makes GetOrderHandlerFor throw.
    /// </summary>
    private void FillOrderManagers() {
        if (ProductContext.Current.IsCrypto) {
            _orderManagers.Add(new BinanceFutureStrategicOrderHandler(this));
            _orderManagers.Add(new BinanceSpotStrategicOrderHandler(this));

            _orderManagers.Add(new BinanceBraroroFutureStrategicOrderHandler(this));
            _orderManagers.Add(new BinanceBraroroSpotStrategicOrderHandler(this));

            _orderManagers.Add(new BybitFuturesStrategicOrderHandler(this));
            _orderManagers.Add(new BybitSpotStrategicOrderHandler(this));

            _orderManagers.Add(new BybitBraroroFutureStrategicOrderHandler(this));
            _orderManagers.Add(new BybitBraroroSpotStrategicOrderHandler(this));

            _orderManagers.Add(new OKXStrategicOrderHandler(this, SymbolType.Future));
            _orderManagers.Add(new OKXStrategicOrderHandler(this, SymbolType.Spot));

            _orderManagers.Add(new GateIoSpotStrategicOrderHandler(this));
            _orderManagers.Add(new GateIoFuturesStrategicOrderHandler(this));

            _orderManagers.Add(new BitgetFutureStrategicOrderHandler(this));
            _orderManagers.Add(new BitgetSpotStrategicOrderHandler(this));
            _orderManagers.Add(new KucoinSpotStrategicOrderHandler(this));
            _orderManagers.Add(new KucoinFutureStrategicOrderHandler(this));
            _orderManagers.Add(new MexcSpotStrategicOrderHandler(this));
            _orderManagers.Add(new AsterFuturesStrategicOrderHandler(this));
            _orderManagers.Add(new AsterSpotStrategicOrderHandler(this));

            _orderManagers.Add(new HyperliquidSpotStrategicOrderHandler(this));
            _orderManagers.Add(new HyperliquidFuturesStrategicOrderHandler(this));
        } else {
            _orderManagers.Add(new PropBraroroStrategicOrderHandler(this));
        }
    }

    /// <summary>
    /// Both calls are async void, so each returns at its first pending await and the two loops then
    /// run on their own.
    /// </summary>
    private void AsyncICommunicationChannelMonitoring() {
        MonitorSubscriptionUpdatesAsync();
        MonitorPriceUpdatesAsync();
    }

    /// <summary>
    /// Waits for bus messages until cancellation, channel completion or _cts being cleared.
    /// Subscriptions are adjusted once per wake, and then every queued message is processed. An
    /// exception in one message is logged with the sender and value type names, and the loop moves
    /// on to the next message.
    /// </summary>
    private async void MonitorSubscriptionUpdatesAsync() {
        var token = _cts?.Token ?? CancellationToken.None;

        try {
            while (_cts is not null && await Messages.Reader.WaitToReadAsync(token).ConfigureAwait(false)) {
                AdjustChannelSubscriptions();

                while (Messages.Reader.TryRead(out var message)) {
                    try {
                        ProcessBusMessage(message);
                    } catch (Exception ex) {
                        ProgramCore.LogManager.Logging(AppNotification.SohProcessMessageError,
                                                       $"{message.Sender.GetType().Name}|{message.Value.GetType().Name}", ex);
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        finally {
            // Clearing _cts also stops the tick loop, whose conditions require a live source.
            var cts = _cts;
            _cts = null;
            cts?.Dispose();
        }
    }

    /// <summary>
    /// Drains trade ticks into ProcessTickerResponse. WaitToReadAsync takes no token here, so _cts
    /// is re-checked after each wake, and a cancelled or cleared source ends the loop before any
    /// tick is handled.
    /// </summary>
    private async void MonitorPriceUpdatesAsync() {
        try {
            using var registration = TickMessages.Writer.WakeReaderOnCancel(_cts?.Token ?? CancellationToken.None);

            while (_cts is { IsCancellationRequested: false } &&
                   await TickMessages.Reader.WaitToReadAsync().ConfigureAwait(false)) {
                if (_cts is not { IsCancellationRequested: false }) break;

                AdjustChannelSubscriptions();

                while (TickMessages.Reader.TryRead(out var tradeTick)) {
                    ProcessTickerResponse(tradeTick);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Dispatches one bus message by the runtime type of its Value; null messages and unmatched
    /// types are ignored.
    /// </summary>
    private void ProcessBusMessage(BusMessage busMessage) {
        if (busMessage == null) return;

        switch (busMessage.Value) {
            case ExchangeAccount exchAccount:
                // Position changes gathered since the last account snapshot are settled here.
                // Positions in the snapshot that were changed but not closed count as "removed",
                // and those get their orders actualized. Closed or reversed positions have their
                // orders cancelled. New or reversed positions without orders get auto stop and
                // take orders. Terminal-held orders are kept for every position that the snapshot
                // holds and that was not closed or reversed, changed or not.
                var positions = exchAccount.GetPositions();
                var aggregatesModel = new List<Position>();
                var closedModels = new List<Position>();

                foreach (var eventModel in _positionChangedMessages) {
                    var entity = eventModel.Position;
                    aggregatesModel.Add(entity);

                    if (entity.IsClosed || eventModel.IsReversed)
                        closedModels.Add(entity);
                }

                // Example: the snapshot holds {P1, P2}, and the buffered changes are P1 changed,
                // P2 new and P3 closed. Then closed = {P3}, removed = {P1, P2} and added = {P2},
                // and all three messages leave the buffer. A change for a position that is absent
                // from the snapshot and not closed stays for a later snapshot. Intersect and
                // Except use Position equality.
                var removed = positions.Intersect(aggregatesModel).Except(closedModels).ToList();

                var added = new List<Position>();
                var removeEvent = new List<PositionChangedMessage>();

                foreach (var eventModel in _positionChangedMessages) {
                    var entity = eventModel.Position;

                    if (removed.Contains(entity) || closedModels.Contains(entity)) {
                        if (eventModel.IsNew || eventModel.IsReversed)
                            added.Add(entity);

                        removeEvent.Add(eventModel);
                    }
                }

                removeEvent.ForEach(item => _positionChangedMessages.Remove(item));

                // Strategic orders are synced first and app-side orders are then trimmed against
                // the open positions. Automatic orders come last, so a reversed position, whose
                // old strategic orders were just untracked, gets fresh ones.
                SyncPositionOrders(exchAccount, removed, closedModels);
                RemoveOrdersWithoutPositions(exchAccount.Owner, positions.Except(closedModels).ToList());
                MapUnboundOrders(exchAccount.Owner, added);
                break;

            case PositionChangedMessage eventModel:
                // Only the first change message per position is buffered; later ones for the same
                // position are dropped until a snapshot settles it.
                if (_positionChangedMessages.Exists(item => item.Position.Equals(eventModel.Position)))
                    break;

                _positionChangedMessages.Add(eventModel);
                break;

            case Order order:
                // Only open orders are considered. The first tracked strategic order that shares
                // connection, type and symbol and is not filled, cancelled or rejected is passed
                // to order.Map. A stop or take whose client ID is unknown among active, pending
                // and recently cancelled orders is then tracked.
                if (order.Status != OrderStatus.Open) break;

                Order[] existingOrders;

                lock (_additionalOrdersLocker) {
                    existingOrders = _strategicOrders.ToArray();
                }

                foreach (var item in existingOrders) {
                    // A tracked order that is already done (e.g. cancelled by a cancel-all) is the
                    // account's record of that order and is not turned into the new one.
                    if (item.ExchangeConnectionID != order.ExchangeConnectionID ||
                        item.Type != order.Type ||
                        item.Status is OrderStatus.Filled or OrderStatus.Cancelled or OrderStatus.Rejected ||
                        !item.Symbol.Equals(order.Symbol)) continue;

                    order.Map(item);
                    break;
                }

                if (order.Type is OrderType.StopLoss or OrderType.TakeProfit) {
                    if (!IsStrategicOrder(order.ClientID, true)) {
                        AddStrategicOrder(order);
                    }
                }

                break;

            case InputPlaceOrder eventModel:
                ActualizeOrder(eventModel.Order, eventModel.SourceID);
                break;

            case OutputPlaceOrder eventModel:
                // On a failed placement the handler is told first, while the order is still
                // tracked, and then every strategic order with that client ID is dropped.
                if (!eventModel.IsSuccess) {
                    var symbol = eventModel.Order.Symbol;
                    GetOrderHandlerFor(symbol.Exchange, symbol.Type).OnOrderPlaceError(eventModel.Order.ClientID);
                    OnlyRemoveByID(eventModel.Order.ClientID);
                }
                break;

            case InputCancelOrder inputCancelOrder:
                // An ID that is not app-side goes to the exchange handler as a strategic cancel.
                // Otherwise every app-side order with the ID is removed locally, and one
                // OrdersChangedMessage is sent if any were removed.
                if (GetAppSideOrderByID(inputCancelOrder.ClientOrderID) is null) {
                    AttemptToCancelOrderById(inputCancelOrder.ClientOrderID);
                    break;
                }

                Order[] removeOrders;

                lock (_appSideOrdersLocker) {
                    removeOrders = _appSideOrders.ToArray();
                }

                var flag = false;

                foreach (var removeOrder in removeOrders) {
                    if (removeOrder.ClientID == inputCancelOrder.ClientOrderID) {
                        lock (_appSideOrdersLocker)
                            flag |= _appSideOrders.Remove(removeOrder);
                    }
                }

                if (flag) {
                    ProgramCore.BusService.SendMessage(this, typeof(IOrderListener), new OrdersChangedMessage());
                }

                break;

            // The reply goes to the handler for the tracked order's symbol. When no active
            // strategic order has the ID, every handler receives it.
            case OutputValidationFailed outputValidationFailed:
                Symbol? symbolValid = null;

                lock (_additionalOrdersLocker) {
                    symbolValid = _strategicOrders.Find(item => item.ClientID == outputValidationFailed.ClientOrderID)?.Symbol;
                }

                if (symbolValid is not null) {
                    GetOrderHandlerFor(symbolValid.Exchange, symbolValid.Type).OnOrderValidateFailed(outputValidationFailed);
                }
                else {
                    foreach (var orderHandler in _orderManagers) {
                        orderHandler.OnOrderValidateFailed(outputValidationFailed);
                    }
                }

                break;

            // Uses the same routing, but looks the ID up in the recent cancellations that
            // AddCancelOrder records.
            case OutputCancelOrder outputCancelOrder:
                Symbol? symbolCancel = null;

                lock (_deletedOrdersLocker) {
                    symbolCancel = _deletedOrders.Find(item => item.ClientID == outputCancelOrder.ClientOrderID)?.Symbol;
                }

                if (symbolCancel is not null) {
                    GetOrderHandlerFor(symbolCancel.Exchange, symbolCancel.Type).OnOrderCanceled(outputCancelOrder);
                }
                else {
                    foreach (var orderHandler in _orderManagers) {
                        orderHandler.OnOrderCanceled(outputCancelOrder);
                    }
                }

                break;

            // Sends the same ping value back on the bus with the incoming ChainID.
            case PingMessage:
                ProgramCore.BusService.SendMessage(this, busMessage.Value, id: busMessage.ChainID);
                break;
        }
    }

    /// <summary>
    /// Acts on strategic orders of the snapshot's connection and exchange. If a changed but still
    /// open position exists on the order's symbol, the handler actualizes the order; that test
    /// comes first, so it wins when a symbol is in both lists. A closed or reversed position
    /// untracks the order and may cancel it.
    /// </summary>
    private void SyncPositionOrders(ExchangeAccount accountSnapshot, IEnumerable<Position> removedPositions, IEnumerable<Position> closedPositions) {
        Order[] orders;

        lock (_additionalOrdersLocker) {
            orders = _strategicOrders.ToArray();
        }

        foreach (var order in orders) {
            if (order.Symbol.Exchange != accountSnapshot.Owner.Type || order.ExchangeConnectionID != accountSnapshot.Owner.ID)
                continue;

            if (removedPositions.FirstOrDefault(item => item.Symbol.Equals(order.Symbol)) is not null) {
                var manager = GetOrderHandlerFor(order.Symbol.Exchange, order.Symbol.Type);
                manager.ActualizeOrder(order);
            }
            else if (closedPositions.FirstOrDefault(item => item.Symbol.Equals(order.Symbol)) is not null) {
                RemoveStrategicOrder(order);

                var existing = TradingCore.TradingSystem.Orders.Find(item => item.ClientID == order.ClientID);

                // The cancel is sent only for an order the trading system holds as Open. Orders it
                // lists with another status, or not at all, are only untracked.
                if (existing is { Status: OrderStatus.Open }) {
                    CancelOrderWithHandler(order);
                }
            }
        }
    }

    /// <summary>
    /// Fires every app-side order on the tick's symbol whose condition ShouldCashByLatestTick
    /// accepts. The order is removed before the market close order is sent, so a later tick cannot
    /// fire it twice. No OrdersChangedMessage is raised here.
    /// </summary>
    private void ProcessTickerResponse(Tick tickCandle) {
        Order[] orders;

        lock (_appSideOrdersLocker) {
            orders = _appSideOrders.ToArray();
        }

        foreach (var order in orders) {
            if (!tickCandle.Symbol.Equals(order.Symbol) || !ShouldCashByLatestTick(order, tickCandle)) continue;
            lock (_appSideOrdersLocker) {
                _appSideOrders.Remove(order);
            }

            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem,
                                               new InputPlaceOrder(BuildMarketCloseOrder(order)));
        }
    }

    /// <summary>
    /// Takes the first handler for the exchange whose SymbolType is Unified or equals the requested
    /// type, so a Unified handler registered first serves every type. If there is none,
    /// NotSupportedException is thrown.
    /// </summary>
    private IStrategicOrderHandlerByType GetOrderHandlerFor(ExchangeType exchange, SymbolType symbol) {
        var manager = GetAllOrdersHandlerFor(exchange).FirstOrDefault(item =>
            item.SymbolType == SymbolType.Unified ||
            item.SymbolType == symbol);

        return manager ??
               throw new NotSupportedException($"Вжух. Стратегические ордера для биржи '{exchange.GetDescription()}' и/или типа символа " +
                   $"'{symbol.GetDescription()}' не учтены. Нужно добавить обработчик.");
    }

    private IEnumerable<IStrategicOrderHandlerByType> GetAllOrdersHandlerFor(ExchangeType exchange) {
        return _orderManagers.Where(item => item.ExchangeType == exchange);
    }

    /// <summary>
    /// Matches the account's orders with this connection's strategic orders of the given type by
    /// ordinal ClientID. A match on a symbol with no position is cancelled and untracked. A match
    /// with a position is reset to Open with no modifying status and appended to the account.
    /// Unmatched account orders in Loading become None, and strategic orders the account lacks are
    /// untracked. Example: tracked {A, B}, account {A, C in Loading}, position on A's symbol: A is
    /// re-appended, C is reset and B is dropped.
    /// </summary>
    private void TryGetTPSLFromPosition(IExchangeUserConnection connection, SymbolType symbolType) {
        var account = connection.Account;
        var accountOrders = account.GetOrders();
        var strategicOrders = GetStrategicOrders(connection, symbolType);

        foreach (var accountOrder in accountOrders) {
            var strategicOrder = strategicOrders.Find(item =>
                string.Equals(item.ClientID, accountOrder.ClientID, StringComparison.Ordinal));

            if (strategicOrder is not null) {
                // Removing from the local copy leaves only unmatched strategic orders for the loop
                // below.
                strategicOrders.Remove(strategicOrder);

                if (account.GetPosition(accountOrder.Symbol) is null) {
                    // The cancel uses the account's instance, while the strategic instance is the
                    // one that leaves the set.
                    CancelOrderWithHandler(accountOrder);
                    RemoveStrategicOrder(strategicOrder);
                }
                else {
                    strategicOrder.ModifyingStatus = OrderModifyingStatus.None;
                    strategicOrder.Status = OrderStatus.Open;
                    account.Append(strategicOrder);
                }
            }
            else if (accountOrder.ModifyingStatus == OrderModifyingStatus.Loading) {
                accountOrder.ModifyingStatus = OrderModifyingStatus.None;
            }
        }

        foreach (var order in strategicOrders) {
            RemoveStrategicOrder(order);
        }

        ((TradingSystem)TradingCore.TradingSystem).OnSimpleOrdersAmountChanged();
    }

    /// <summary>
    /// Синхронизирует подписки на сделки с текущим набором клиентских ордеров.
    /// Символы из стека, по которым больше нет ордеров, отписываются; символы с ордерами возвращаются в стек,
    /// а новые символы подписываются.
    /// </summary>
    private void AdjustChannelSubscriptions() {
        Order[] snapshot;

        lock (_appSideOrdersLocker) {
            // With no app-side orders and nothing subscribed there is nothing to change, so the
            // drain below is skipped.
            if (_appSideOrders.Count == 0 && _subscribeStack.Count == 0) return;

            snapshot = _appSideOrders.ToArray();
        }

        var required = new HashSet<Symbol>();

        foreach (var order in snapshot) {
            required.Add(order.Symbol);
        }

        var toUnsubscribe = new List<Symbol>();
        var alreadySubscribed = new List<Symbol>();

        // Example: the stack holds {X, Y} and app-side orders exist on Y and Z. X is unsubscribed,
        // Y is pushed back without subscribing again, and Z is subscribed and pushed. The
        // subscribe and unsubscribe calls are not awaited.
        while (_subscribeStack.Count > 0) {
            var symbol = _subscribeStack.Pop();
            if (symbol == null) continue;

            if (required.Contains(symbol)) {
                alreadySubscribed.Add(symbol);
            } else {
                toUnsubscribe.Add(symbol);
            }
        }

        foreach (var symbol in required) {
            if (toUnsubscribe.Contains(symbol)) {
                symbol.CombinedUnsubscribeAsync(new(SubscriptionType.Trades));
            } else {
                _subscribeStack.Push(symbol);
                if (!alreadySubscribed.Contains(symbol)) {
                    symbol.CombinedSubscribeAsync(new(SubscriptionType.Trades));
                }
            }
        }

        foreach (var symbol in toUnsubscribe) {
            symbol.CombinedUnsubscribeAsync(new(SubscriptionType.Trades));
        }
    }

    /// <summary>
    /// An order is kept when it belongs to another connection, or when it has IsPositionClose and a
    /// position in the list is on its symbol. A kept order's quantity is reset to the absolute size
    /// of its connection's current position. Every other app-side order of this connection is
    /// removed, and one OrdersChangedMessage follows if any were. Example: a position-close order
    /// on X with a position of -3 gets the real quantity for 3, while an order on X without
    /// IsPositionClose is removed.
    /// </summary>
    private void RemoveOrdersWithoutPositions(IExchangeUserConnection connection, List<Position> positions) {
        var attemptGuid = connection.ID;
        var positionsHasChanged = false;

        Order[] orders;

        lock (_appSideOrdersLocker) {
            orders = _appSideOrders.ToArray();
        }

        foreach (var order in orders) {
            if (order.ExchangeConnectionID != attemptGuid || positions.Exists(position =>
                    position.Symbol.Equals(order.Symbol) &&
                    order is { IsPositionClose: true })) {
                // The size comes from the live account rather than the snapshot list, and orders
                // of other connections are resized too.
                var symbolPosition = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID]?.Account
                    .GetPosition(order.Symbol);
                if (symbolPosition is not null) {
                    order.Quantity = order.Symbol.GetRealQuantity(Math.Abs(symbolPosition.Quantity));
                }
            }
            else {
                lock (_appSideOrdersLocker) {
                    positionsHasChanged |= _appSideOrders.Remove(order);
                }
            }
        }

        if (positionsHasChanged) {
            ProgramCore.BusService.SendMessage(this, typeof(IOrderListener), new OrdersChangedMessage());
        }
    }

    /// <summary>
    /// Cancels every strategic order with the client ID through its handler, and untracks only
    /// those the handler accepts.
    /// </summary>
    private void AttemptToCancelOrderById(string clientOrderId) {
        Order[] orders;

        lock (_additionalOrdersLocker) {
            orders = _strategicOrders.ToArray();
        }

        foreach (var order in orders) {
            if (!order.ClientID.Equals(clientOrderId)) continue;
            if (!CancelOrderWithHandler(order)) continue;

            lock (_additionalOrdersLocker) {
                _strategicOrders.Remove(order);
            }
        }
    }

    /// <summary>
    /// Places automatic stop and take orders for new or reversed positions. It skips closed
    /// positions, positions whose user connection is missing or not Connected, and symbols with any
    /// tracked strategic order from any connection. A positive AutoStop or AutoTake in the symbol's
    /// trading settings places that order, using the dynamic average price as entry with the
    /// configured offset and mode, after ConvertMoneyOffsetToTicks adjusts the parameters for the
    /// position.
    /// </summary>
    private void MapUnboundOrders(IExchangeUserConnection connection, List<Position> positions) {
        var attemptGuid = connection.ID;

        Order[] orders;

        // The strategic set is copied once, so orders placed during this loop are not seen by the
        // skip check for later positions.
        lock (_additionalOrdersLocker) {
            orders = _strategicOrders.ToArray();
        }

        foreach (var position in positions) {
            var positionSymbol = position.Symbol;

            if (position.IsClosed) continue;

            var manager = connection?.GetUserConnection(positionSymbol.Type);

            if (manager is null || manager.Status != ConnectionStatus.Connected ||
                orders.Any(item => positionSymbol.Equals(item.Symbol)))
                continue;

            // Blocks the thread for 150 ms before each position's placements; since this runs
            // inside ProcessBusMessage, the message loop waits too.
            Thread.Sleep(150);

            var orderManager = GetOrderHandlerFor(positionSymbol.Exchange, positionSymbol.Type);
            var settings = DOMUserConfig.GetSettings(positionSymbol).TradingConfig;
            var averagePrice = position.GetAveragePrice(CalculateAveragePriceType.Dynamic);

            if (settings.AutoStop > 0) {
                var takeProfitParams = new AutoOrderParams(positionSymbol) {
                    ExchangeConnectionID = attemptGuid,
                    OrderType = OrderType.StopLoss,
                    EntryPrice = averagePrice,
                    Offset = settings.AutoStop,
                    OffsetMode = settings.AutoStopMode,
                };

                takeProfitParams.ConvertMoneyOffsetToTicks(position);
                orderManager.PlaceAutoStopLoss(takeProfitParams);
            }

            if (settings.AutoTake > 0) {
                var takeProfitParams = new AutoOrderParams(positionSymbol) {
                    ExchangeConnectionID = attemptGuid,
                    OrderType = OrderType.TakeProfit,
                    EntryPrice = averagePrice,
                    Offset = settings.AutoTake,
                    OffsetMode = settings.AutoTakeMode,
                };

                takeProfitParams.ConvertMoneyOffsetToTicks(position);
                orderManager.PlaceAutoTakeProfit(takeProfitParams);
            }
        }
    }
    
    #endregion
}
