/*
 * Connects a Bitget spot account to the trading core. It supplies the spot REST endpoints and
 * request bodies for placing and cancelling orders, loads a snapshot of assets and open orders
 * over REST, and applies fill, order, algo-order and account updates pushed over the socket.
 * Initialization and socket handling share two volatile flags. Any recognized socket message that
 * arrives while the snapshot is loading marks that pass as stale, so the load loop clears the spot
 * account and runs again. Limit orders are modified in pages through one batch cancel-replace
 * request, while stop orders are cancelled and placed again through the message bus.
 */
using SpanJson;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Utils;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Spot;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.TradingSystem.Exchanges.Bitget.Trading;

/// <summary>
/// Spot variant of the Bitget user connection. The overridden URL properties and Generate*Query
/// methods give the spot request shapes, and the static Generate*Internal* builders take every
/// input as a parameter, including the last tick.
/// </summary>
internal class BitgetSpotUserConnection : BitgetBaseUserConnection
{
    private volatile bool _pendingRestartInitialize; // Флаг, обозначающий что нужен перезапуск процесса инициализации аккаунта
    /// <summary>
    /// True only while InitializeExchangeDataAsync runs; the finally block there resets it.
    /// SocketMessageProcess copies this value into _pendingRestartInitialize, so socket data that
    /// arrives outside initialization always writes false and never causes a restart.
    /// </summary>
    private volatile bool _isInitializing;

    public BitgetSpotUserConnection(IExchangeUserConnection owner, HttpMessageHandler? handler = null) : base(owner, handler)
    {
    }

    /// <summary>
    /// Passed to ClearAccount, exception processing and log entries, so they act only on the spot
    /// part of the account.
    /// </summary>
    public override SymbolType SymbolType => SymbolType.Spot;
    protected override string PlaceOrderUrl => "/api/v2/spot/trade/place-order";
    protected override string CancelOrderUrl => "/api/v2/spot/trade/cancel-order";
    protected override string CancelOrdersUrl => "/api/v2/spot/trade/batch-cancel-order";
    protected override string CancelAllOrdersUrl => "/api/v2/spot/trade/cancel-symbol-order";
    protected override string PlaceTriggerOrderUrl => "/api/v2/spot/trade/place-plan-order";
    protected override string CancelTriggerOrderUrl => "/api/v2/spot/trade/cancel-plan-order";
    protected override string CancelAllTriggerOrdersUrl => "/api/v2/spot/trade/batch-cancel-plan-order";
    /// <summary>
    /// Stop-loss and take-profit orders use the same place and cancel endpoints as ordinary orders;
    /// only the tpslType and orderType fields in their bodies tell them apart.
    /// </summary>
    protected override string PlaceSltpOrderUrl => "/api/v2/spot/trade/place-order";
    protected override string CancelSltpOrderUrl => "/api/v2/spot/trade/cancel-order";

    /// <summary>
    /// Splits the work into pages of at most 50 order pairs and starts ModifyLimitOrders for each
    /// page without awaiting it, so the returned task is already complete. Failures are handled
    /// only inside ModifyLimitOrders. originalOrders is read by the same index as modifiedOrders,
    /// so it must be at least as long and in the same order. Example: 120 pairs give pages of 50,
    /// 50 and 20.
    /// </summary>
    public override Task ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string senderID, Guid chainID)
    {
        const int pageSize = 50;
        int count = 0;
        var tempModifiedOrders = new List<Order>(pageSize);
        var tempOriginalOrders = new List<Order>(pageSize);

        for (int i = 0, totalRecords = modifiedOrders.Count; i < totalRecords; i++)
        {
            var originalOrder = originalOrders[i];
            var modifiedOrder = modifiedOrders[i];

            // The check runs before the add, so a full page is sent only when the 51st item
            // arrives. Whatever remains after the loop, even a full page of 50, goes out below.
            if (count == pageSize)
            {
                _ = ModifyLimitOrders(tempModifiedOrders, tempOriginalOrders, senderID);
                count = 0;
                // New lists are created instead of clearing the old ones, because the unawaited
                // ModifyLimitOrders call still holds the previous lists.
                tempModifiedOrders = new(pageSize);
                tempOriginalOrders = new(pageSize);
            }

            tempOriginalOrders.Add(originalOrder);
            tempModifiedOrders.Add(modifiedOrder);

            count++;
        }

        // Empty input sends no request at all.
        if (tempOriginalOrders.Count > 0)
        {
            _ = ModifyLimitOrders(tempModifiedOrders, tempOriginalOrders, senderID);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Leverage is ignored. The result is the total balance of the symbol's quote asset, or null
    /// when the account has no spot entry for that asset.
    /// </summary>
    public override decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage)
    {
        // Для спота, ордера всегда на весь баланс
        return Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Spot)?.TotalBalance;
    }

    /// <summary>
    /// Requests fills for one symbol without lastTradeId, so only the first page is fetched. When
    /// the load fails and returns null, the daily trades are left as they were.
    /// </summary>
    public override async Task LoadTradesAsync(Symbol symbol)
    {
        BitgetSpotFill[]? fills = await LoadTradesInternalAsync(symbol).ConfigureAwait(false);
        if (fills == null)
            return;

        var adaptTrades = new List<Trade>(fills.Length);
        foreach (var itemTrade in fills)
        {
            var trade = BitgetTradeMapper.ToTrade(itemTrade, Exchange);
            // Fills that the mapper cannot convert are skipped.
            if (trade != null)
            {
                adaptTrades.Add(trade);
            }
        }

        Owner.Account.UpdateDailyTrades(symbol, adaptTrades);
    }

    /// <summary>
    /// Builds the spot place-order body. Every order gets symbol, side and clientOid. Market and
    /// limit orders add size and orderType, and any other order type leaves only those three keys.
    /// </summary>
    internal static Dictionary<string, object> GenerateInternalPlaceOrderQuery(Order order, Tick? lastTick)
    {
        var query = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "symbol", order.Symbol.Name },
            { "side", order.Side == OrderSide.Buy ? "buy" : "sell"},
            { "clientOid", order.ClientID }
        };

        switch (order.Type)
        {
            case OrderType.Market:
                {
                    if (order.Side == OrderSide.Buy)
                    {
                        // Особенность Bitget Spot Market Buy ордера: указываем quoteSize
                        var orderPrice = lastTick != null && lastTick.Value.Price != 0 ? lastTick.Value.Price : order.CurrentPriceService ?? 0;
                        // The price comes from the last tick when it exists and is nonzero, then
                        // from CurrentPriceService, then 0, which gives a size of 0. Example: a
                        // quantity of 0.5 and a real price of 40000 give a quote size of 20000,
                        // formatted with the symbol's TickSizeFormat.
                        query["size"] = (order.Quantity * order.Symbol.GetRealPrice(orderPrice)).ToString(order.Symbol.TickSizeFormat, CultureInfoUtility.DefaultCultureInfo);
                    }
                    else
                    {
                        // For a market sell, size is the base quantity as it is.
                        query["size"] = order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo);
                    }

                    query.Add("orderType", "market");
                    break;
                }
            case OrderType.Limit:
                {
                    // Limit orders need a Price; a null Price throws at .Value. The order's time
                    // in force is converted to the exchange value by BitgetEnumConverters.
                    query.Add("force", BitgetEnumConverters.ConvertTimeInForce(order.TimeInForce).ToString()); // gtc, ioc, fok
                    query.Add("price", order.Symbol.GetRealPrice(order.Price!.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
                    query.Add("size", order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo));
                    query.Add("orderType", "limit");
                    break;
                }
        }

        return query;
    }

    /// <summary>
    /// Builds the plan-order body. Size is the base quantity, and triggerPrice comes from
    /// StopPrice, which must be set. StopLimit also needs Price for its execute price. StopMarket
    /// is sent as a market order, and any other type gets no orderType key.
    /// </summary>
    internal static Dictionary<string, object> GenerateInternalPlaceTriggerOrderQuery(Order order)
    {
        var query = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "symbol", order.Symbol.Name }
        };

        query.Add("side", order.Side == OrderSide.Buy ? "buy" : "sell");
        query.Add("clientOid", order.ClientID);
        query.Add("size", order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo));
        query.Add("triggerType", "fill_price"); // last_price: (default) Сравнивать с последней ценой | fill_price: Сравнивать с ценой исполнения
        query.Add("planType", "amount");
        query.Add("triggerPrice", order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
        switch (order.Type)
        {
            case OrderType.StopLimit:
                query.Add("orderType", "limit");
                // A stop-limit order uses StopPrice to trigger and Price to execute, so both must
                // be non-null.
                query.Add("executePrice", order.Symbol.GetRealPrice(order.Price!.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
                break;
            case OrderType.StopMarket:
                query.Add("orderType", "market");
                break;
        }

        return query;
    }

    /// <summary>
    /// Builds the stop-loss or take-profit body sent to the ordinary place-order endpoint. A stop
    /// loss is a market order with triggerPrice from StopPrice and tpslType "tpsl", and a buy is
    /// sized in quote currency just like a market buy. A take profit is a limit order priced at
    /// StopPrice. Only the take-profit branch adds clientOid, and other types keep just symbol,
    /// side and force.
    /// </summary>
    internal static Dictionary<string, object> GenerateInternalPlaceSLTpOrderQuery(Order order, Tick? lastTick)
    {
        var query = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "symbol", order.Symbol.Name },
            { "side", order.Side == OrderSide.Buy ? "buy" : "sell"},
            { "force", "gtc"}
        };

        switch (order.Type)
        {
            case OrderType.StopLoss:
                query.Add("triggerPrice", order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
                query.Add("tpslType", "tpsl"); // Для привязки parentId
                query.Add("orderType", "market");

                if (order.Side == OrderSide.Buy)
                {
                    // Особенность Bitget Spot Market Buy ордера: указываем quoteSize
                    var orderPrice = lastTick != null && lastTick.Value.Price != 0 ? lastTick.Value.Price : order.CurrentPriceService ?? 0;
                    // Same quote-size calculation as a market buy in
                    // GenerateInternalPlaceOrderQuery, with the same fallback order for the price.
                    query["size"] = (order.Quantity * order.Symbol.GetRealPrice(orderPrice)).ToString(order.Symbol.TickSizeFormat, CultureInfoUtility.DefaultCultureInfo);
                }
                else
                {
                    query["size"] = order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo);
                }

                break;
            case OrderType.TakeProfit:
                query.Add("orderType", "limit");
                // The limit price of a take profit comes from StopPrice, not from Price.
                query.Add("price", order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
                query.Add("size", order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo));
                query.Add("clientOid", order.ClientID);
                break;
        }

        return query;
    }

    /// <summary>
    /// Cancels by the exchange order id when it is known; a null or whitespace id falls back to
    /// clientOid. Exactly one of the two keys is sent.
    /// </summary>
    internal static Dictionary<string, object> GenerateInternalCancelOrderQuery(Order order)
    {
        var query = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "symbol", order.Symbol.Name }
        };

        // По идее, если на бирже произошло Force closed ордера, то ClientID всегда будет равен нулю
        if (string.IsNullOrWhiteSpace(order.ExchangeOrderID))
        {
            query.Add("clientOid", order.ClientID);
        }
        else
        {
            query.Add("orderId", order.ExchangeOrderID);
        }

        return query;
    }

    /// <summary>
    /// Uses the same id choice as the ordinary cancel but sends no symbol key.
    /// </summary>
    internal static Dictionary<string, object> GenerateInternalCancelTriggerOrderQuery(Order order)
    {
        var query = new Dictionary<string, object>(StringComparer.Ordinal);

        // По идее, если на бирже произошло Force closed ордера, то ClientID всегда будет равен нулю
        if (string.IsNullOrWhiteSpace(order.ExchangeOrderID))
        {
            query.Add("clientOid", order.ClientID);
        }
        else
        {
            query.Add("orderId", order.ExchangeOrderID);
        }

        return query;
    }

    /// <summary>
    /// Requires ExchangeOrderID; there is no clientOid fallback here. A stop loss gets tpslType
    /// "tpsl", matching its placement body, a take profit gets "normal", and other types get no
    /// tpslType.
    /// </summary>
    internal static Dictionary<string, object> GenerateInternalCancelSlTpOrderQuery(Order order)
    {
        var query = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "symbol", order.Symbol.Name },
            { "orderId", order.ExchangeOrderID! }
        };

        switch (order.Type)
        {
            case OrderType.StopLoss:
                query.Add("tpslType", "tpsl");
                break;
            case OrderType.TakeProfit:
                query.Add("tpslType", "normal");
                break;
        }

        return query;
    }

    /// <summary>
    /// Each order becomes its own entry with its own symbol and one id key, so one batch can mix
    /// symbols and id kinds. Entries keep the order of the input list.
    /// </summary>
    internal static Dictionary<string, object> GenerateInternalCancelOrdersQuery(List<Order> orders)
    {
        var list = new List<Dictionary<string, object>>(orders.Count);
        foreach (var order in orders)
        {
            var query = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "symbol", order.Symbol.Name }
            };

            // По идее, если на бирже произошло Force closed ордера, то ClientID всегда будет равен нулю
            if (string.IsNullOrWhiteSpace(order.ExchangeOrderID))
            {
                query.Add("clientOid", order.ClientID);
            }
            else
            {
                query.Add("orderId", order.ExchangeOrderID);
            }

            list.Add(query);
        }

        var baseQuery = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "batchMode", "multiple" }, // или single
            { "orderList", list }
        };

        return baseQuery;
    }

    /// <summary>
    /// Cancel-all for ordinary orders names one symbol directly.
    /// </summary>
    internal static Dictionary<string, object> GenerateInternalCancelAllOrdersQuery(Symbol symbol)
    {
        var query = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "symbol", symbol.Name }
        };

        return query;
    }

    /// <summary>
    /// The plan-order cancel-all endpoint takes a list of symbols; this list always holds exactly
    /// one.
    /// </summary>
    internal static Dictionary<string, object> GenerateInternalCancelAllTriggerOrdersQuery(Symbol symbol)
    {
        var query = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "symbolList", new List<string> { symbol.Name } }
        };

        return query;
    }

    /// <summary>
    /// Reads the channel value from the raw bytes and compares it with the known channel names
    /// before deserializing, so only the matching payload type is parsed. Messages on any other
    /// channel are ignored. Each recognized branch first copies _isInitializing into
    /// _pendingRestartInitialize, so data that arrives in the middle of the REST snapshot makes
    /// InitializeExchangeDataAsync load it again.
    /// </summary>
    protected override void SocketMessageProcess(ReadOnlySpan<byte> message)
    {
        var subMessage = BinaryPrimitivesUtility.ExtractKeyValueString(BitgetConsts.ChannelKey, message);
        if (subMessage.SequenceEqual(BitgetConsts.UserTradeChannelNameBytes))
        {
            _pendingRestartInitialize = _isInitializing;
            var messageStruct = JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketMessage<BitgetSpotFillMessage[]>>(ref message);
            var fills = messageStruct.Data;
            UpdateTradeBySocket(fills);
        }
        else if (subMessage.SequenceEqual(BitgetConsts.OrdersChannelNameBytes))
        {
            _pendingRestartInitialize = _isInitializing;
            var messageStruct = JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketMessage<BitgetSpotOrderMessage[]>>(ref message);
            var orders = messageStruct.Data;
            UpdateOrderBySocket(orders);
        }
        else if (subMessage.SequenceEqual(BitgetConsts.AlgoOrdersChannelNameBytes))
        {
            _pendingRestartInitialize = _isInitializing;
            // Algo orders share the payload type of the orders channel but go to a separate update
            // handler.
            var messageStruct = JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketMessage<BitgetSpotOrderMessage[]>>(ref message);
            var orders = messageStruct.Data;
            UpdateAlgoOrderBySocket(orders);
        }
        else if (subMessage.SequenceEqual(BitgetConsts.AccountChannelNameBytes))
        {
            _pendingRestartInitialize = _isInitializing;
            var messageStruct = JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketMessage<BitgetSpotAccountMessage[]>>(ref message);
            var account = messageStruct.Data;
            // Account pushes update the assets and also notify the bus; see UpdateAccountBySocket.
            UpdateAccountBySocket(account);
        }
    }

    protected override Dictionary<string, object> GeneratePlaceOrderQuery(Order order)
    {
        // Uses the symbol's latest tick so a market buy can be sized in quote currency.
        return GenerateInternalPlaceOrderQuery(order, order.Symbol.LastTick);
    }

    protected override Dictionary<string, object> GeneratePlaceTriggerOrderQuery(Order order)
    {
        return GenerateInternalPlaceTriggerOrderQuery(order);
    }
    protected override Dictionary<string, object> GeneratePlaceSlTpOrderQuery(Order order)
    {
        // Passes the latest tick for the same reason, because a stop-loss buy is sized like a
        // market buy.
        return GenerateInternalPlaceSLTpOrderQuery(order, order.Symbol.LastTick);
    }

    protected override Dictionary<string, object> GenerateCancelOrderQuery(Order order)
    {
        return GenerateInternalCancelOrderQuery(order);
    }

    protected override Dictionary<string, object> GenerateCancelTriggerOrderQuery(Order order)
    {
        return GenerateInternalCancelTriggerOrderQuery(order);
    }

    protected override Dictionary<string, object> GenerateCancelSlTpOrderQuery(Order order)
    {
        return GenerateInternalCancelSlTpOrderQuery(order);
    }

    protected override Dictionary<string, object> GenerateCancelOrdersQuery(List<Order> orders)
    {
        return GenerateInternalCancelOrdersQuery(orders);
    }

    protected override Dictionary<string, object> GenerateCancelAllOrdersQuery(Symbol symbol)
    {
        return GenerateInternalCancelAllOrdersQuery(symbol);
    }

    protected override Dictionary<string, object> GenerateCancelAllTriggerOrdersQuery(Symbol symbol)
    {
        return GenerateInternalCancelAllTriggerOrdersQuery(symbol);
    }

    /// <summary>
    /// Each pass clears the spot account, loads assets, loads open orders and writes them. The
    /// restart flag is reset at the start of each pass. If socket data arrives during a pass,
    /// CheckPendingRestartInitialize throws RestartInitializeException, the inner catch swallows
    /// it, and the while condition, still true, starts another pass. A null load result throws
    /// InitializeException, which ends the method with false. Other exceptions propagate after the
    /// finally block clears _isInitializing.
    /// </summary>
    protected override async Task<bool> InitializeExchangeDataAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        _isInitializing = true;
        try
        {
            do
            {
                // Reset at the top of each pass, so only messages that arrive during this pass
                // cause another one.
                _pendingRestartInitialize = false;

                // Clearing first means every pass starts from an empty spot account, so nothing
                // from a stale pass is left behind.
                Owner.Account.ClearAccount(SymbolType);
                // Trades нет на спотовом аккаунте, подгружаем ее при выборе символа для торговли

                try
                {
                    // Загружаем аккаунт
                    BitgetSpotAccount[] exchangeAccounts = await LoadAccountWrapperAsync(LoadAccountAsync, cancellationTokenSource).ConfigureAwait(false);

                    // Загружаем позиции
                    // Позиции нет на спотовом аккаунте

                    // Загружаем открытые ордера
                    var exchangeOrders = await LoadAccountWrapperAsync(LoadOpenOrdersAsync, cancellationTokenSource).ConfigureAwait(false);

                    // UpdateInstance also checks the flag between writes, so a snapshot that is
                    // only partly written is abandoned and rebuilt on the next pass.
                    UpdateInstance(exchangeAccounts, exchangeOrders);
                }
                catch (RestartInitializeException)
                {

                }
            }
            while (_pendingRestartInitialize);
        }
        catch (InitializeException)
        {
            return false;
        }
        finally
        {
            _isInitializing = false;
        }

        return true;
    }

    /// <summary>
    /// Turns a null loader result into InitializeException, which ends initialization. Otherwise it
    /// checks the restart flag right after the await, so a stale pass is caught before its data is
    /// used.
    /// </summary>
    private async Task<T> LoadAccountWrapperAsync<T>(Func<CancellationTokenSource?, Task<T?>> loadFunc, CancellationTokenSource? cancellationTokenSource = null)
        where T : class
    {
        var loadResult = await loadFunc(cancellationTokenSource).ConfigureAwait(false);
        if (loadResult == null)
            throw new InitializeException();

        var result = loadResult;
        CheckPendingRestartInitialize();
        return result;
    }

    /// <summary>
    /// Returns null instead of throwing on every failure. A missing or disposed RestService is
    /// logged, a DefaultRestException goes to ProcessException, and anything else is logged with
    /// the symbol. idLessThan is added only when a non-blank lastTradeId is given.
    /// </summary>
    private async Task<BitgetSpotFill[]?> LoadTradesInternalAsync(
        Symbol symbol, string? lastTradeId = null, CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Bitget.Spot.LoadTrades", null);
            return null;
        }

        try
        {
            var query = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "symbol", symbol.Name }
            };
            if (!string.IsNullOrWhiteSpace(lastTradeId))
            {
                query.Add("idLessThan", lastTradeId);
            }

            // The linked source lets the caller's token cancel the request, and CancelAfter caps
            // the call at 120 seconds whether or not a caller token was supplied. The using
            // declaration disposes the source when the method exits.
            using var cancelSource = cancellationTokenSource != null ? CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token) : new CancellationTokenSource();
            cancelSource.CancelAfter(TimeSpan.FromSeconds(120));
            var responseBody = await RestService.SendSignedAsync<BitgetRestResponse<BitgetSpotFill[]>>("/api/v2/spot/trade/fills", HttpMethod.Get, SyncDateTime, 45000, cancelSource.Token, query).ConfigureAwait(false);
            return responseBody.Data;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTradesFailed, new object[] { symbol.Name, Owner.Type, SymbolType, Owner.Settings.Title }, ex);
        }

        return null;
    }

    /// <summary>
    /// Loads spot asset balances with the same null-on-failure contract. It does not log when
    /// RestService is missing or disposed.
    /// </summary>
    private async Task<BitgetSpotAccount[]?> LoadAccountAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
        {
            return null;
        }

        try
        {
            using var cancelSource = cancellationTokenSource != null ? CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token) : new CancellationTokenSource();
            cancelSource.CancelAfter(TimeSpan.FromSeconds(120));
            var responseBody = await RestService.SendSignedAsync<BitgetRestResponse<BitgetSpotAccount[]>>("/api/v2/spot/account/assets", HttpMethod.Get, SyncDateTime, 45000, cancelSource.Token).ConfigureAwait(false);
            return responseBody.Data;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, ex);
        }

        return null;
    }

    /// <summary>
    /// Runs the unfilled-order request, limited to tpslType "normal", at the same time as the
    /// plan-order request and joins their results, unfilled orders first. If either returns null,
    /// the whole result is null, so initialization fails instead of keeping a partial order list.
    /// </summary>
    private async Task<List<BitgetSpotOrder>?> LoadOpenOrdersAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        var query = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "tpslType", "normal" }
        };

        // Task.WhenAll returns the results in the order of the input tasks, whatever order they
        // finish in.
        BitgetSpotOrder[]?[] pageOrders = await Task.WhenAll(new List<Task<BitgetSpotOrder[]?>>(3)
        {
            LoadOrdersAsync("/api/v2/spot/trade/unfilled-orders", query, cancellationTokenSource),
            LoadOrdersAsync(cancellationTokenSource)
        }).ConfigureAwait(false);

        var orders = new List<BitgetSpotOrder>();
        foreach (var page in pageOrders)
        {
            if (page == null)
                return null;

            orders.AddRange(page);
        }

        return orders;
    }

    /// <summary>
    /// Generic signed GET for an order array. Failures are handled as in the other loaders and all
    /// end in null.
    /// </summary>
    private async Task<BitgetSpotOrder[]?> LoadOrdersAsync(string url, Dictionary<string, object> query, CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
        {
            return null;
        }

        try
        {
            using var cancelSource = cancellationTokenSource != null ? CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token) : new CancellationTokenSource();
            cancelSource.CancelAfter(TimeSpan.FromSeconds(120));
            var responseBody = await RestService.SendSignedAsync<BitgetRestResponse<BitgetSpotOrder[]>>(url, HttpMethod.Get, SyncDateTime, 45000, cancelSource.Token, query).ConfigureAwait(false);
            return responseBody.Data;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, ex);
        }

        return null;
    }

    /// <summary>
    /// Loads current plan orders with a single request and a limit of 100. The array sits inside
    /// BitgetSpotOrdersResult, and a missing Data yields null, which LoadOpenOrdersAsync treats as
    /// a failure.
    /// </summary>
    private async Task<BitgetSpotOrder[]?> LoadOrdersAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
        {
            return null;
        }

        try
        {
            var query = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "symbol", string.Empty },
                { "limit", 100 }
            };

            using var cancelSource = cancellationTokenSource != null ? CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token) : new CancellationTokenSource();
            cancelSource.CancelAfter(TimeSpan.FromSeconds(120));
            var responseBody = await RestService.SendSignedAsync<BitgetRestResponse<BitgetSpotOrdersResult>>("/api/v2/spot/trade/current-plan-order", HttpMethod.Get, SyncDateTime, 45000, cancelSource.Token, query).ConfigureAwait(false);
            return responseBody.Data?.Orders;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, ex);
        }

        return null;
    }

    /// <summary>
    /// Writes assets first, then each convertible order stamped with this connection's owner ID.
    /// The restart flag is checked before each order is appended and once more at the end; a set
    /// flag throws RestartInitializeException to abandon the pass.
    /// </summary>
    private void UpdateInstance(BitgetSpotAccount[] exchangeAccounts, List<BitgetSpotOrder> exchangeOrders)
    {
        Owner.Account.Append(exchangeAccounts.Select(item => BitgetAccountMapper.ToAsset(item)));
        foreach (var order in exchangeOrders)
        {
            var convertOrder = BitgetOrderMapper.ToOrder(order, Exchange);
            if (convertOrder != null)
            {
                convertOrder.ExchangeConnectionID = Owner.ID;
                CheckPendingRestartInitialize();
                Owner.Account.Append(convertOrder);
            }
        }

        CheckPendingRestartInitialize();
    }

    /// <summary>
    /// The only place that turns the flag into an exception. Both callers run inside
    /// InitializeExchangeDataAsync's loop, which catches it.
    /// </summary>
    private void CheckPendingRestartInitialize()
    {
        if (_pendingRestartInitialize)
            throw new RestartInitializeException();
    }

    private void UpdateAccountBySocket(BitgetSpotAccountMessage[] values)
    {
        // Appends the pushed assets, then sends the whole account to the trading system on the bus
        // with a newly generated message id.
        Owner.Account.Append(values.Select(x => BitgetAccountMapper.ToAsset(x)));

        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
    }

    // Приходится отменять запрос и создавать заново, из-за слишком большого кол-ва багов на бирже
    // https://github.com/BitgetLimited/v3-bitget-api-sdk/issues/116
    // Да и в целом, нет гарантий, что ордер заменится, а не отменится
    private async Task ModifyLimitOrders(List<Order> modifiedOrders, List<Order> originalOrders, string senderID)
    {
        // Stop orders are handed one by one to CancelAndPlaceOrder. All other orders go into one
        // batch cancel-replace request, and each response entry is matched back to its order. A
        // failed entry restores the original prices and raises an error, and a successful one
        // records latency and raises placed. A request-level failure marks every batched order as
        // failed.
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Bitget.Spot.ModifyLimitOrders", null);
            return;
        }

        var reqList = new List<Dictionary<string, object>>(modifiedOrders.Count);
        var reqOrders = new List<Order>(modifiedOrders.Count);
        for (int i = 0; i < modifiedOrders.Count; i++)
        {
            var order = modifiedOrders[i];
            switch (order.Type)
            {
                // stop-limit и stop-market ордера отменяем и выставляем заново
                case OrderType.StopLimit:
                case OrderType.StopMarket:
                    // Pairs the original by the index within this page. The failure path below
                    // looks up originals by ClientID instead.
                    CancelAndPlaceOrder(order, originalOrders[i], senderID);
                    continue;
            }

            // Registers an OutputModifyOrder under the order's ClientID before the request is
            // sent.
            Owner.AddWaitedMessage(order.ClientID, new BusMessage(this, new OutputModifyOrder(order)));
            // Each replacement gets a newly generated newClientOid; the local order's ClientID is
            // not changed here.
            var query = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "newClientOid", GuidUtility.GenerateNotCryptoQualityGuid().ToString() },
                { "symbol", order.Symbol.Name },
                { "size", order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo) },
                { "price", order.Symbol.GetRealPrice(order.Price!.Value).ToString(CultureInfoUtility.DefaultCultureInfo) }
            };

            // Same id choice as cancelling: the exchange id when known, otherwise the client id.
            if (string.IsNullOrWhiteSpace(order.ExchangeOrderID))
            {
                // ClientID
                query.Add("clientOid", order.ClientID);
            }
            else
            {
                // ExchangeID
                query.Add("orderId", order.ExchangeOrderID);
            }

            reqList.Add(query);
            reqOrders.Add(order);
        }

        // When every order in the page was a stop order, no batch request is sent.
        if (reqList.Count == 0)
            return;

        var body = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "orderList", reqList }
        };

        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Запрос
            var bodyContent = Newtonsoft.Json.JsonConvert.SerializeObject(body);
            using var cancelSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Uses its own fixed 15-second cancellation, independent of any caller token.
            var responseBody = await RestService!.SendSignedAsync<BitgetRestResponse<BitgetSpotModifyOrdersResult[]>>("/api/v2/spot/trade/batch-cancel-replace-order", HttpMethod.Post, SyncDateTime, 45000, cancelSource.Token, null, bodyContent).ConfigureAwait(false);
            stopwatch.Stop();

            // A response without Data becomes a DefaultRestException, so the catch below fails
            // every batched order with the API message and code.
            if (responseBody.Data == null)
            {
                throw new DefaultRestException(responseBody.Message!)
                {
                    ApiException = new BitgetAPIException(responseBody.Message!, responseBody.Code)
                };
            }

            // Results are paired with reqOrders by position, so the response must list them in
            // request order.
            for (int i = 0; i < responseBody.Data.Length; i++)
            {
                var result = responseBody.Data[i];
                var modifiedOrder = reqOrders[i];
                if (result.Status.Equals("failure", StringComparison.OrdinalIgnoreCase))
                {
                    // Вернуть исходные значения без копирования объекта Order
                    var originalOrder = originalOrders.Find(x => string.Equals(x.ClientID, modifiedOrder.ClientID, StringComparison.Ordinal));
                    // When no original with the same ClientID exists, the modified prices stay in
                    // place.
                    if (originalOrder != null)
                    {
                        modifiedOrder.Price = originalOrder.Price;
                        modifiedOrder.StopPrice = originalOrder.StopPrice;
                    }

                    // The error event uses the client id reported by the exchange for that entry.
                    RaiseOnOrderPlacedError(this, result.ClientOrderId);
                    new DefaultRestException(result.ErrorMessage!)
                    {
                        ApiException = new BitgetAPIException(result.ErrorMessage!)
                    }.ProcessException(ExchangeType, SymbolType.Spot, this, senderID, modifiedOrder.Symbol, modifiedOrder, body, out _);
                }
                else
                {
                    // Ping is the time in milliseconds from the request to the response, and it is
                    // the same for every order in the batch.
                    modifiedOrder.Ping = (uint)stopwatch.ElapsedMilliseconds;
                    RaiseOnOrderPlaced(this, new OrderPlacedEventArgs(result.OrderId, result.ClientOrderId!));
                }

                modifiedOrder.ModifyingStatus = OrderModifyingStatus.None;
            }
        }
        catch (DefaultRestException ex)
        {
            // A DefaultRestException, whether thrown by the request or by the result loop, fails
            // every order in reqOrders. It also clears IsClosing on any linked position.
            stopwatch.Stop();
            foreach (var order in reqOrders)
            {
                order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                if (order.Position != null)
                {
                    // Проверка IsClosing == true по нажатию кнопки 'ЗАКРЫТЬ... '
                    order.Position.IsClosing = false;
                }

                RaiseOnOrderPlacedError(this, order.ClientID);
                ex.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, body, out _);
            }
        }
        catch (Exception ex)
        {
            // Any other exception is handled the same way, except that it is logged per order
            // instead of going to ProcessException.
            stopwatch.Stop();
            foreach (var order in reqOrders)
            {
                order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                if (order.Position != null)
                {
                    // Проверка IsClosing == true по нажатию кнопки 'ЗАКРЫТЬ... '
                    order.Position.IsClosing = false;
                }

                RaiseOnOrderPlacedError(this, order.ClientID);
                ProgramCore.LogManager.Logging(AppNotification.ExchangeModifyOrderFailed,
                    new object[] { order.ClientID, Owner.Type, SymbolType, Owner.Settings.Title }, ex);
            }
        }
        finally
        {
            // Runs over modifiedOrders, so stop orders sent through CancelAndPlaceOrder also get
            // their Ping and ModifyingStatus reset once the batch request ends.
            stopwatch.Stop();
            foreach (var order in modifiedOrders)
            {
                order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                order.ModifyingStatus = OrderModifyingStatus.None;
            }
        }
    }

    /// <summary>
    /// Sends the cancel for the original order first, then the modified order as a new placement.
    /// Both go over the bus, not REST. The modified order gets a newly generated ClientID, so the
    /// replacement does not share an id with the order being cancelled.
    /// </summary>
    private void CancelAndPlaceOrder(Order order, Order cancelOrder, string senderID)
    {
        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrder(cancelOrder));

        order.ClientID = GuidUtility.GenerateOrderID();
        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputPlaceOrder(order));
    }
}
