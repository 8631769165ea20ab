/*
 * Connects a user account to the Kucoin spot market. It supplies the spot REST endpoints, builds
 * the request dictionaries for placing, cancelling and fee queries, and loads balances, open
 * orders and open stop orders into Owner.Account through signed REST calls. Live websocket pushes
 * for orders, balances and stop orders are applied to the same account. m_ExceptionHandled is true
 * only while InitializeExchangeDataAsync runs. During that window, any of those three pushes sets
 * NeedRestartInitialize, so the initialization loop clears the account and reloads the snapshot.
 * This keeps a push that arrives mid-load from being overwritten by stale REST data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SpanJson;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.Trading;

internal sealed class KucoinSpotUserConnection : KucoinBaseUserConnection
{
    #region Fields

    /// <summary>
    /// Set by the initialization task and read by the socket callback on another thread. volatile
    /// makes each read see the latest write.
    /// </summary>
    private volatile bool m_ExceptionHandled;

    #endregion

    #region Life cycle

    public KucoinSpotUserConnection(IExchangeUserConnection owner, HttpMessageHandler? handler = null) : base(owner, handler)
    {
    }

    #endregion

    #region Properties

    public override SymbolType SymbolType => SymbolType.Spot;
    public override string BaseURL => KucoinConsts.DefaultSpotUrl;
    public override string BaseSocketURL => KucoinConsts.DefaultSpotUserStreamUrl;

    protected override string PlaceOrderUri => "/api/v1/hf/orders";
    protected override string PlaceStopOrderUri => "/api/v1/stop-order";
    protected override string CancelOrderUri => "/api/v1/hf/orders/";
    protected override string CancelStopOrderUri => "/api/v1/stop-order/";
    protected override string CancelAllOrdersUrl => "/api/v1/hf/orders/cancelAll";
    protected override string CancelAllStopOrdersUrl => "/api/v1/stop-order/cancel";
    protected override string GetFeeRateUri => "/api/v1/base-fee";

    #endregion

    #region Methods

    /// <summary>
    /// Starts one cancel per order, spacing the starts 50 ms apart, then awaits them all. The
    /// cancels overlap: for 10 orders the last one starts about 450 ms after the first, whatever
    /// state the earlier ones are in. An empty list creates no tasks and returns at once. An
    /// exception from any cancel is rethrown by Task.WhenAll, but only after every cancel has
    /// finished.
    /// </summary>
    public override async Task CancelOrdersAsync(List<Order> orders, string? senderID = null)
    {
        List<Task> tasks = new();

        int count = orders.Count;
        for (int i = 0; i < count; i++)
        {
            Order order = orders[i];
            tasks.Add(CancelOrderAsync(order, senderID));
            // The delay separates request starts, not completions. The CancelOrderAsync task for
            // this order is already running when the delay begins.
            await Task.Delay(50).ConfigureAwait(false);
        }

        if (tasks.Count > 0)
            await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    /// <summary>
    /// Fetches up to 100 recent fills for the symbol and maps each one to a Trade, dropping fills
    /// the mapper returns null for. The result is passed to the account's daily-trade update. When
    /// the REST call fails or returns no items, the account is left untouched.
    /// </summary>
    public override async Task LoadTradesAsync(Symbol symbol)
    {
        KucoinRestDataList<KucoinSpotUserTrade>? trades = await LoadUserTradesAsync(symbol).ConfigureAwait(false);
        if (trades?.Items is null)
            return;

        List<Trade> tradesToUpdate = new(trades.Items.Length);
        foreach (KucoinSpotUserTrade kucoinTrade in trades.Items)
        {
            Trade? trade = KucoinTradeMapper.ToTrade(kucoinTrade, Exchange);
            if (trade is not null)
                tradesToUpdate.Add(trade);
        }

        Owner.Account.UpdateDailyTrades(symbol, tradesToUpdate);
    }

    /// <summary>
    /// The leverage argument is ignored here. The figure is the total balance of the symbol's quote
    /// asset; for a BTC-USDT symbol it is the USDT spot total. Returns null when the account holds
    /// no such asset.
    /// </summary>
    public override decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage) =>
        Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Spot)?.TotalBalance;

    /// <summary>
    /// Builds the REST body for a new spot order. It always holds symbol, side, size and clientOid.
    /// A stop direction is added when StopPrice is set, and the type-specific price fields come
    /// from the switch. Prices are stored as long values and converted with Symbol.GetRealPrice
    /// before formatting. Formatting uses the fixed default culture, so decimal separators do not
    /// depend on the machine locale.
    /// </summary>
    internal static Dictionary<string, object> GeneratePlaceOrderQuery(Order order, Tick? lastTick)
    {
        Dictionary<string, object> query = new(StringComparer.Ordinal)
        {
            { "symbol", order.Symbol.Name },
            { "side", KucoinEnumConverters.ConvertOrderSide(order.Side).ToString() },
            { "size", order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo) },
            { "clientOid", order.ClientID }
        };

        if (order.StopPrice is not null)
        {
            // Chooses the reference price for the stop direction. It uses the last tick unless
            // that tick is missing or its price is 0, then falls back to CurrentPriceService, then
            // to 0. This stays in the raw long units that StopPrice also uses, so the comparison
            // below needs no conversion.
            long realPrice = lastTick?.Price is null or 0
                ? order.CurrentPriceService ?? 0
                : lastTick.Value.Price;

            // A stop above the reference becomes entry, and anything at or below it becomes loss.
            // With a reference of 100, a stop of 120 gives entry, while 80 or 100 give loss. If
            // the reference fell back to 0, every positive stop gives entry.
            KucoinSpotStopOrderSide stop = order.StopPrice > realPrice ? KucoinSpotStopOrderSide.entry : KucoinSpotStopOrderSide.loss;
            query.Add("stop", stop.ToString());
        }

        // Order types without a case add no type or price fields, and the query keeps only the
        // common and stop fields.
        switch (order.Type)
        {
            case OrderType.Market:
                query.Add("type", "market");
                break;
            case OrderType.Limit:
                // Limit orders require Price. A null Price throws InvalidOperationException from
                // Nullable.Value before any request is sent.
                query.Add("price", order.Symbol.GetRealPrice(order.Price!.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
                query.Add("type", "limit");
                query.Add("timeInForce", KucoinEnumConverters.ConvertTimeInForce(order.TimeInForce).ToString());
                // GTX is sent as a timeInForce value and also as postOnly=true.
                if (order.TimeInForce == TimeInForce.GTX)
                    query.Add("postOnly", true);
                break;
            // A stop-limit order goes out as type limit with both price and stopPrice. The three
            // market-style stop types below send identical fields and are told apart only by the
            // stop direction added earlier.
            case OrderType.StopLimit:
                query.Add("price", order.Symbol.GetRealPrice(order.Price!.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
                query.Add("type", "limit");
                query.Add("stopPriceType", "TP");
                query.Add("stopPrice", order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
                break;
            case OrderType.StopMarket:
                query.Add("type", "market");
                query.Add("stopPriceType", "TP");
                query.Add("stopPrice", order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
                break;
            case OrderType.StopLoss:
                query.Add("type", "market");
                query.Add("stopPriceType", "TP");
                query.Add("stopPrice", order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
                break;
            case OrderType.TakeProfit:
                query.Add("type", "market");
                query.Add("stopPriceType", "TP");
                query.Add("stopPrice", order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
                break;
        }

        return query;
    }

    /// <summary>
    /// Reads the type and topic straight from the raw UTF-8 bytes, so pongs and unknown topics are
    /// skipped without a full JSON parse. Only a recognised topic is deserialized into its typed
    /// message.
    /// </summary>
    protected override void SocketOnMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> message, long receivedAtMs)
    {
        ReadOnlySpan<byte> type = BinaryPrimitivesUtility.ExtractKeyValueString(KucoinConsts.TypeKey, message);
        if (type.SequenceEqual(KucoinConsts.TypePongValue))
            return;

        ReadOnlySpan<byte> topic = BinaryPrimitivesUtility.ExtractKeyValueString(KucoinConsts.TopicKey, message);

        if (topic.SequenceEqual(KucoinConsts.SpotOrdersChannelBytes))
        {
            // During initialization this sets the restart flag, so the snapshot being loaded is
            // redone after this push. Outside initialization m_ExceptionHandled is false, so the
            // flag is reset.
            NeedRestartInitialize = m_ExceptionHandled;
            KucoinSocketMessage<KucoinSpotOrderDataMessage> kucoinMessage = JsonSerializer.Generic.Utf8.Deserialize<KucoinSocketMessage<KucoinSpotOrderDataMessage>>(message);
            OrderUpdates? order = kucoinMessage.Data?.ToOrderUpdates(Exchange);
            // Both the exchange order ID and the client order ID are passed, so the update can be
            // matched by either. They are null when the message carries no data.
            UpdateOrderBySocket(order, kucoinMessage.Data?.OrderID, kucoinMessage.Data?.ClientOrderId);
        }
        else if (topic.SequenceEqual(KucoinConsts.SpotBalancesChannelBytes))
        {
            NeedRestartInitialize = m_ExceptionHandled;
            KucoinSocketMessage<KucoinSpotAccountMessage> account = JsonSerializer.Generic.Utf8.Deserialize<KucoinSocketMessage<KucoinSpotAccountMessage>>(message);
            // A balance message is assumed to carry data; the null-forgiving operator adds no
            // check.
            AppendAccount(account.Data!);
        }
        else if (topic.SequenceEqual(KucoinConsts.SpotStopOrdersChannelBytes))
        {
            NeedRestartInitialize = m_ExceptionHandled;
            KucoinSocketMessage<KucoinSpotStopOrderDataMessage> kucoinMessage = JsonSerializer.Generic.Utf8.Deserialize<KucoinSocketMessage<KucoinSpotStopOrderDataMessage>>(message);
            Order? order = kucoinMessage.Data?.ToOrder(Exchange);
            UpdateStopOrderBySocket(order);
        }
    }

    /// <summary>
    /// Retries the full snapshot load until a pass completes with no restart request. Each pass
    /// clears the spot side of the account, then loads accounts, open orders and stop orders in
    /// that order, and applies them. A RestartInitializeException ends a pass early, and the loop
    /// then decides from NeedRestartInitialize whether to run another. An InitializeException ends
    /// the whole process with false. The finally block always clears m_ExceptionHandled, so socket
    /// pushes stop forcing restarts once this method returns.
    /// </summary>
    protected override async Task<bool> InitializeExchangeDataAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        try
        {
            m_ExceptionHandled = true;

            do
            {
                NeedRestartInitialize = false;
                // Clearing at the start of every pass keeps a repeated pass from appending assets
                // and orders a second time.
                Owner.Account.ClearAccount(SymbolType);

                try
                {
                    KucoinSpotAccount[]? accounts = await LoadSafeAsync(LoadAccountAsync, cancellationTokenSource).ConfigureAwait(false);
                    List<KucoinSpotOrder>? orders = await LoadSafeAsync(LoadOpenOrdersAsync, cancellationTokenSource).ConfigureAwait(false);
                    List<KucoinSpotStopOrder>? stopOrders = await LoadSafeAsync(LoadOpenStopOrdersAsync, cancellationTokenSource).ConfigureAwait(false);
                    // The three loads run one after another, not in parallel. The null-forgiving
                    // operators pass their results on unchecked.
                    await InitializeExchangeDataAsync(accounts!, orders!, stopOrders!, cancellationTokenSource).ConfigureAwait(false);
                }
                catch (RestartInitializeException)
                {
                }
            } while (NeedRestartInitialize == true);

            return true;
        }
        catch (InitializeException)
        {
            return false;
        }
        finally
        {
            m_ExceptionHandled = false;
        }
    }

    /// <summary>
    /// Subscribes to three private topics: balance changes, spot order updates and advanced orders.
    /// The capacity of 4 leaves one slot spare.
    /// </summary>
    protected override List<ISocketRequest> GetPrivateTopicsSubscriptionRequests()
    {
        List<ISocketRequest> requests = new(4);

        KucoinSocketRequest request = new("subscribe", "/account/balance", true);
        requests.Add(request);
        request = new("subscribe", "/spotMarket/tradeOrdersV2", true);
        requests.Add(request);
        request = new("subscribe", "/spotMarket/advancedOrders", true);
        requests.Add(request);

        return requests;
    }

    /// <summary>
    /// Passes the symbol's current LastTick, so the stop direction reflects the market at the time
    /// of the call.
    /// </summary>
    protected override Dictionary<string, object> GeneratePlaceOrderQuery(Order order) =>
        GeneratePlaceOrderQuery(order, order.Symbol.LastTick);

    /// <summary>
    /// The cancel body carries only the symbol name.
    /// </summary>
    protected override Dictionary<string, object> GenerateCancelOrderQuery(Order order)
    {
        Dictionary<string, object> query = new(StringComparer.Ordinal)
        {
            { "symbol", order.Symbol.Name }
        };
        return query;
    }

    protected override Dictionary<string, object> GenerateFeeRateQuery() =>
        new(StringComparer.Ordinal)
        {
            { "currencyType", 0 }
        };

    /// <summary>
    /// A spot order is modified by cancelling the original and placing a replacement; the two steps
    /// are not atomic. The replacement gets a fresh ClientID because the place request sends
    /// ClientID as clientOid. If the cancel throws, the new order is never placed. Between the two
    /// calls the account has neither order open.
    /// </summary>
    protected override async Task ModifyOrderInternalAsync(Order modifiedOrder, Order originalOrder, string? senderID = null)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Kucoin.Spot.ModifyOrders");
            return;
        }

        // Without this line the replacement would reuse the original order's clientOid.
        modifiedOrder.ClientID = GuidUtility.GenerateOrderID();

        await CancelOrderAsync(originalOrder, senderID).ConfigureAwait(false);
        await PlaceNewOrderAsync(modifiedOrder, senderID).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the symbols that currently have active spot orders. The result is null when the REST
    /// service is unusable or the call fails, and an empty array when the response holds no symbol
    /// list.
    /// </summary>
    private async Task<string[]?> LoadSymbolsWithOpenOrdersAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Kucoin.Spot.LoadSymbolsWithOpenOrders");
            return null;
        }

        try
        {
            using CancellationTokenSource linkedCts = cancellationTokenSource is null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            // The linked source cancels the request when the caller's token fires or after 120
            // seconds, whichever comes first. The using declaration disposes it when the try block
            // exits.
            linkedCts.CancelAfter(TimeSpan.FromSeconds(120));
            KucoinRestResponse<KucoinSpotSymbolsWithOpenOrders?>? result = await
                RestService.SendSignedAsync<KucoinRestResponse<KucoinSpotSymbolsWithOpenOrders?>?>(
                    "/api/v1/hf/orders/active/symbols",
                    HttpMethod.Get,
                    SyncDateTime,
                    45000,
                    linkedCts.Token).ConfigureAwait(false);

            // The response object itself is assumed non-null, and only its Data and Symbols are
            // checked.
            if (result!.Data is null || result.Data.Symbols is null)
                return [];

            return result.Data.Symbols;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
        }

        return null;
    }

    /// <summary>
    /// Fetches the latest fills for one symbol, capped at 100 by the limit parameter. The result is
    /// null on a disposed service or any failure.
    /// </summary>
    private async Task<KucoinRestDataList<KucoinSpotUserTrade>?> LoadUserTradesAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Kucoin.Spot.LoadTrades");
            return null;
        }

        Dictionary<string, object> query = new(StringComparer.Ordinal)
        {
            { "symbol", symbol.Name },
            { "limit", 100 }
        };

        try
        {
            using CancellationTokenSource linkedCts = cancellationTokenSource is null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            linkedCts.CancelAfter(TimeSpan.FromSeconds(120));
            KucoinRestResponse<KucoinRestDataList<KucoinSpotUserTrade>?>? result = await
                RestService.SendSignedAsync<KucoinRestResponse<KucoinRestDataList<KucoinSpotUserTrade>?>?>(
                    "/api/v1/hf/fills",
                    HttpMethod.Get,
                    SyncDateTime,
                    45000,
                    linkedCts.Token,
                    query).ConfigureAwait(false);

            // Returns the payload as received. Null Data yields null, which the caller treats as
            // nothing to load.
            return result!.Data;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.ExchangeLoadTradesFailed,
                [symbol.Name, Owner.Type, SymbolType, Owner.Settings.Title],
                ex);
        }

        return null;
    }

    /// <summary>
    /// Loads spot account balances using the fixed query from KucoinConsts. The result is null on a
    /// disposed service or any failure.
    /// </summary>
    private async Task<KucoinSpotAccount[]?> LoadAccountAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Kucoin.Spot.LoadAccount");
            return null;
        }

        try
        {
            using CancellationTokenSource linkedCts = cancellationTokenSource is null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            linkedCts.CancelAfter(TimeSpan.FromSeconds(120));
            KucoinRestResponse<KucoinSpotAccount[]> result = await
                RestService.SendSignedAsync<KucoinRestResponse<KucoinSpotAccount[]>>(
                    "/api/v1/accounts",
                    HttpMethod.Get,
                    SyncDateTime,
                    45000,
                    linkedCts.Token,
                    KucoinConsts.LoadAccountQuery).ConfigureAwait(false);

            return result.Data;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
        }

        return null;
    }

    /// <summary>
    /// Gathers open spot orders in two stages: first the list of symbols with active orders, then
    /// one request per symbol, awaited in turn. If the symbol list came back null, the foreach
    /// throws, the general catch logs it, and null is returned. A failure on any symbol discards
    /// the orders already collected for earlier symbols.
    /// </summary>
    private async Task<List<KucoinSpotOrder>?> LoadOpenOrdersAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        string[]? symbols = await LoadSymbolsWithOpenOrdersAsync(cancellationTokenSource).ConfigureAwait(false);
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Kucoin.Spot.LoadOpenOrders");
            return null;
        }

        try
        {
            List<KucoinSpotOrder> result = new();

            foreach (string symbol in symbols!)
            {
                Dictionary<string, object> query = new(1, StringComparer.OrdinalIgnoreCase)
                {
                    { "symbol", symbol }
                };

                using CancellationTokenSource linkedCts = cancellationTokenSource is null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                // Each symbol gets its own 120-second budget, so the total time grows with the
                // number of symbols.
                linkedCts.CancelAfter(TimeSpan.FromSeconds(120));
                KucoinRestResponse<KucoinSpotOrder[]?>? orders = await
                    RestService.SendSignedAsync<KucoinRestResponse<KucoinSpotOrder[]?>>(
                        "/api/v1/hf/orders/active",
                        HttpMethod.Get,
                        SyncDateTime,
                        45000,
                        linkedCts.Token,
                        query).ConfigureAwait(false);
                // Symbols that report no orders add nothing, and the result may be empty but not
                // null.
                if (orders.Data is not null && orders.Data.Length > 0)
                    result.AddRange(orders.Data);
            }

            return result;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
        }

        return null;
    }

    /// <summary>
    /// Pages through open stop orders, 500 per page, starting at page 1. It requests the next page
    /// while currentPage is below TotalPage and stops at the last page or on an empty page. With
    /// TotalPage 3, pages 1, 2 and 3 are requested and the loop then breaks. An error on any page
    /// returns null and discards the pages already collected.
    /// </summary>
    private async Task<List<KucoinSpotStopOrder>?> LoadOpenStopOrdersAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Kucoin.Spot.LoadOpenStopOrders");
            return null;
        }

        int currentPage = 1;
        List<KucoinSpotStopOrder> result = new();
        Dictionary<string, object> query = new(2, StringComparer.OrdinalIgnoreCase)
        {
            { "pageSize", 500 },
            { "currentPage", currentPage }
        };

        while (true)
        {
            try
            {
                using CancellationTokenSource linkedCts = cancellationTokenSource is null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                linkedCts.CancelAfter(TimeSpan.FromSeconds(120));
                KucoinRestResponse<KucoinRestDataList<KucoinSpotStopOrder>?>? stopOrders = await
                    RestService.SendSignedAsync<KucoinRestResponse<KucoinRestDataList<KucoinSpotStopOrder>?>?>(
                        "/api/v1/stop-order",
                        HttpMethod.Get,
                        SyncDateTime,
                        45000,
                        linkedCts.Token,
                        query).ConfigureAwait(false);
                if (stopOrders!.Data?.Items is not null && stopOrders.Data.Items.Length > 0)
                {
                    result.AddRange(stopOrders.Data.Items);
                    if (currentPage < stopOrders.Data.TotalPage)
                        query["currentPage"] = ++currentPage;
                    else
                        break;
                }
                else
                    break;
            }
            catch (DefaultRestException ex)
            {
                ex.ProcessException(ExchangeType, SymbolType, this);
                return null;
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
                return null;
            }
        }

        return result;
    }

    /// <summary>
    /// Applies one snapshot to the account in three stages: assets, then regular orders, then stop
    /// orders. A restart check follows each stage, so a socket push during application can end this
    /// pass early. Orders the mapper cannot convert are skipped. Every added order is stamped with
    /// the owning connection's ID. The work runs synchronously and returns a completed task.
    /// </summary>
    private Task InitializeExchangeDataAsync(IEnumerable<KucoinSpotAccount> accounts, IEnumerable<KucoinSpotOrder> orders, IEnumerable<KucoinSpotStopOrder> stopOrders, CancellationTokenSource? cancellationTokenSource = null)
    {
        Owner.Account.Append(accounts.Select(item => item.ToAsset()));
        ThrowIfNeedRestartInitialize();

        foreach (KucoinSpotOrder order in orders)
        {
            Order? acc = order.ToOrder(Exchange);
            if (acc is not null)
            {
                acc.ExchangeConnectionID = Owner.ID;
                Owner.Account.Append(acc);
            }
        }
        ThrowIfNeedRestartInitialize();

        foreach (KucoinSpotStopOrder stopOrder in stopOrders)
        {
            Order? acc = stopOrder.ToOrder(Exchange);
            if (acc is not null)
            {
                acc.ExchangeConnectionID = Owner.ID;
                Owner.Account.Append(acc);
            }
        }
        ThrowIfNeedRestartInitialize();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Merges a single pushed balance into the account, then publishes the updated account on the
    /// bus with a freshly generated message ID.
    /// </summary>
    private void AppendAccount(KucoinSpotAccountMessage accountMessage)
    {
        Owner.Account.Append(new[] { accountMessage.ToAsset() });
        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
    }

    #endregion
}
