using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TradeApp.Core;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.OKX.Trading;

// The interface members that no piece holds, written as the other connectors write them, on the
// pieces' own steps: connect (Connection) runs time sync (AccountInitialization), the user socket
// (ApiKeyAndLoaders), the account (AccountInitialization, RestLoads) and the fee rates (RestLoads);
// orders go through RestService with the queries of RequestsAndSocketEvents.
internal partial class OKXUserConnectionByType
{
    public Task<SyncDateTime> GetServerTimeAsync(CancellationTokenSource? cancellationTokenSource = null) => GetExchangeServerTime(cancellationTokenSource);

    public Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null) => PerformOpenConnectionAsync(cancellationTokenSource);

    public Task DisconnectAsync() => PerformCloseConnectionAsync();

    /// <summary>
    /// An existing user socket is reused; a new one logs in and subscribes to the private channels.
    /// </summary>
    public async Task<bool> InitializeSocketAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (SocketUserStream is not null)
            return true;

        return await ConnectUserSocketAsync(cancellationTokenSource!).ConfigureAwait(false);
    }

    public Task<bool> InitializeAccountAsync(CancellationTokenSource? cancellationTokenSource = null) => ConnectUserAccount(cancellationTokenSource!);

    public Task<bool> SetLeverageAsync(Symbol symbol, object leverage, CancellationTokenSource? cancellationTokenSource = null) => SetLeverage(symbol, leverage, cancellationTokenSource);

    public Task<CredentialValidationResult> IsValidAsync(ExchangeCredential credential, CancellationTokenSource cancellationToken) => IsValidApiKey();

    public async Task<long?> PingAsync(bool isLoggable)
    {
        DateTime localTimestampBeforeRequest = DateTime.UtcNow;

        SyncDateTime syncDateTime = await GetServerTimeAsync().ConfigureAwait(false);
        DateTime localTimestampAfterResponse = DateTime.UtcNow;

        // The round trip of the time request in milliseconds, or null when it failed.
        return syncDateTime.IsEmpty() ? null : (long)(localTimestampAfterResponse - localTimestampBeforeRequest).TotalMilliseconds;
    }

    /// <summary>
    /// Stop orders go to the algo endpoint; market, limit and take-profit orders to the order
    /// endpoint (GeneratePlaceOrderQuery refuses the stop types).
    /// </summary>
    public async Task PlaceNewOrderAsync(Order order, string senderID)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"OKX.{SymbolType}.PlaceOrder");
            return;
        }

        var isAlgo = IsAlgoOrder(order);
        Dictionary<string, object>? query = null;
        var sw = Stopwatch.StartNew();

        try
        {
            query = isAlgo
                ? GeneratePlaceAlgoOrderQuery(order, SignatureService.Referer, GetTradeMode(order))
                : GeneratePlaceOrderQuery(order, SignatureService.Referer, GetTradeMode(order));

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            var response = await RestService.SendSignedAsync<OKXRestResponse<OKXOrderPlace[]>>(
                isAlgo ? OKXConsts.PlaceAlgoOrderUrl : OKXConsts.PlaceOrderUrl,
                HttpMethod.Post, SyncDateTime, 45000, cts.Token, content: JsonConvert.SerializeObject(query)).ConfigureAwait(false);

            sw.Stop();
            order.Ping = (uint)sw.ElapsedMilliseconds;

            var placed = response.Data?.FirstOrDefault();

            if (response.ErrorCode > 0 || placed is null || !IsSuccessCode(placed.Code))
                throw CreateRestException(placed?.Message ?? response.ErrorMessage, placed?.Code, response.ErrorCode);

            var exchangeOrderID = placed.OrderId?.ToString(CultureInfo.InvariantCulture) ?? placed.AlgoOrderId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

            OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(exchangeOrderID, order.ClientID));
        }
        catch (DefaultRestException ex)
        {
            sw.Stop();
            order.Ping = (uint)sw.ElapsedMilliseconds;

            // A failed close may be tried again.
            if (order.Position != null)
                order.Position.IsClosing = false;

            OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            OnRestException(ex, senderID, order.Symbol, order, query);
        }
        catch (Exception ex)
        {
            sw.Stop();
            order.Ping = (uint)sw.ElapsedMilliseconds;

            if (order.Position != null)
                order.Position.IsClosing = false;

            OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            ProgramCore.LogManager.Logging(AppNotification.ExchangePlaceOrderFailed, new object[] { Exchange.Type, Owner.Settings.Title, order }, ex);
        }
    }

    public Task CancelOrderAsync(Order order, string senderID) => CancelOrders([order], senderID, IsAlgoOrder(order));

    public Task CancelOrdersAsync(List<Order> orders, string senderID) => CancelOrdersInBatchesAsync(orders, senderID);

    /// <summary>
    /// OKX has no cancel-all for one instrument, so the symbol's open orders are cancelled in
    /// batches; each order reports its own result.
    /// </summary>
    public async Task<bool> CancelAllOrdersAsync(Symbol symbol, string senderID)
    {
        var orders = new List<Order>();
        Owner.Account.AddOpenOrders(symbol, orders);

        if (orders.Count == 0)
            return true;

        try
        {
            await CancelOrdersInBatchesAsync(orders, senderID).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeCancelAllOrdersFailed, new object[] { Owner.Type, Owner.Settings.Title, symbol.Title }, ex);
            return false;
        }
    }

    /// <summary>
    /// Loads the symbol's fills of the last days into the account's daily trades.
    /// </summary>
    public async Task LoadTradesAsync(Symbol symbol)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"OKX.{SymbolType}.LoadTrades");
            return;
        }

        try
        {
            var query = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "instType", OKXEnumConverters.ConvertSymbolType(symbol.Type, symbol.ContractType == ContractType.Timed).ToString() },
                { "instId", symbol.Name }
            };

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));

            var response = await RestService.SendSignedAsync<OKXRestResponse<OKXUserTrade[]>>(OKXConsts.GetUserTradesUrl, HttpMethod.Get, SyncDateTime, 45000, cts.Token, query).ConfigureAwait(false);

            if (response.ErrorCode > 0)
                throw CreateRestException(response.ErrorMessage, null, response.ErrorCode);

            var trades = (response.Data ?? [])
                .Select(trade => trade.ToTrade(Exchange, symbol.Type))
                .OfType<Trade>()
                .ToList();

            Owner.Account.UpdateDailyTrades(symbol, trades);
        }
        catch (DefaultRestException ex)
        {
            OnRestException(ex, null!, symbol, null, null);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTradesFailed, new object[] { symbol.Name, Owner.Type, SymbolType, Owner.Settings.Title }, ex);
        }
    }

    private static bool IsAlgoOrder(Order order) => order.Type is OrderType.StopLimit or OrderType.StopMarket or OrderType.StopLoss;

    private static bool IsSuccessCode(string? code) => string.IsNullOrWhiteSpace(code) || string.Equals(code, "0", StringComparison.Ordinal);

    private static DefaultRestException CreateRestException(string? message, string? itemCode, int errorCode)
    {
        message ??= string.Empty;

        // The item's sCode is more precise than the envelope code when both are given.
        var code = int.TryParse(itemCode, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed != 0 ? parsed : errorCode;

        return new DefaultRestException(message) { ApiException = new DefaultApiException(message, code) };
    }

    /// <summary>
    /// A conditional order cannot be amended in a batch: the original is cancelled and the
    /// modified order is placed again under a new client ID.
    /// </summary>
    private void ModifyConditionalOrder(Order order, Order originalOrder)
    {
        _ = ReplaceConditionalOrderAsync(order, originalOrder);
    }

    private async Task ReplaceConditionalOrderAsync(Order order, Order originalOrder)
    {
        await CancelOrderAsync(originalOrder, string.Empty).ConfigureAwait(false);

        order.ClientID = GuidUtility.GenerateOrderID();

        await PlaceNewOrderAsync(order, string.Empty).ConfigureAwait(false);
    }

    /// <summary>
    /// Amends up to 20 orders in one request; each amended order reports through OnOrderPlaced, a
    /// refused one through OnOrderPlacedError. The lists are paired by index.
    /// </summary>
    private void SendModifyOrdersBatch(List<Order> modifiedOrders, List<Order> originalOrders, string senderID, Guid chainID)
    {
        _ = SendModifyOrdersBatchAsync(modifiedOrders, originalOrders, senderID);
    }

    private async Task SendModifyOrdersBatchAsync(List<Order> modifiedOrders, List<Order> originalOrders, string senderID)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"OKX.{SymbolType}.ModifyOrders");
            return;
        }

        var body = new List<Dictionary<string, object>>(modifiedOrders.Count);

        foreach (var order in modifiedOrders)
        {
            var item = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "instId", order.Symbol.Name },
                { "ordId", order.ExchangeOrderID ?? string.Empty },
                // Futures are sized in contracts, as when the order was placed.
                { "newSz", (order.Symbol.Type == SymbolType.Future ? order.Quantity / (order.Symbol.ContractValue ?? 1) : order.Quantity).ToString(CultureInfo.InvariantCulture) }
            };

            if (order.Price.HasValue)
                item.Add("newPx", order.Symbol.GetRealPrice(order.Price.Value).ToString(CultureInfo.InvariantCulture));

            body.Add(item);
        }

        var sw = Stopwatch.StartNew();

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            var response = await RestService.SendSignedAsync<OKXRestResponse<OKXOrderAmend[]>>(OKXConsts.AmendOrdersUri, HttpMethod.Post, SyncDateTime, 45000, cts.Token, content: JsonConvert.SerializeObject(body)).ConfigureAwait(false);

            sw.Stop();

            if (response.Data is null || response.Data.Length == 0)
                throw CreateRestException(response.ErrorMessage, null, response.ErrorCode);

            for (int i = 0; i < response.Data.Length && i < modifiedOrders.Count; i++)
            {
                var amended = response.Data[i];
                var order = modifiedOrders[i];

                order.Ping = (uint)sw.ElapsedMilliseconds;
                order.ModifyingStatus = OrderModifyingStatus.None;
                originalOrders[i].ModifyingStatus = OrderModifyingStatus.None;

                if (IsSuccessCode(amended.Code))
                {
                    OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(amended.OrderId?.ToString(CultureInfo.InvariantCulture) ?? order.ExchangeOrderID ?? string.Empty, order.ClientID));
                    continue;
                }

                OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                OnRestException(CreateRestException(amended.Message, amended.Code, 0), senderID, order.Symbol, order, body[i]);
            }
        }
        catch (DefaultRestException ex)
        {
            sw.Stop();

            for (int i = 0; i < modifiedOrders.Count; i++)
            {
                modifiedOrders[i].Ping = (uint)sw.ElapsedMilliseconds;
                modifiedOrders[i].ModifyingStatus = OrderModifyingStatus.None;
                originalOrders[i].ModifyingStatus = OrderModifyingStatus.None;
                OnOrderPlacedError?.Invoke(this, new OrderIdInfo(modifiedOrders[i].ExchangeOrderID, modifiedOrders[i].ClientID));
            }

            OnRestException(ex, senderID, modifiedOrders[0].Symbol, modifiedOrders[0], body);
        }
        catch (Exception ex)
        {
            sw.Stop();

            for (int i = 0; i < modifiedOrders.Count; i++)
            {
                var order = modifiedOrders[i];
                order.Ping = (uint)sw.ElapsedMilliseconds;
                order.ModifyingStatus = OrderModifyingStatus.None;
                originalOrders[i].ModifyingStatus = OrderModifyingStatus.None;
                OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                ProgramCore.LogManager.Logging(AppNotification.ExchangeModifyOrderFailed, new object[] { order.ClientID, Owner.Type, SymbolType, Owner.Settings.Title }, ex);
            }
        }
    }

    /// <summary>
    /// Fills the account from the REST load of AccountDataInitialize (AccountInitialization). A data push that came
    /// during the load asks for one more pass (ThrowIfRestartRequested).
    /// </summary>
    private Task ApplyAccountResponse(OKXAccountBalance balance, OKXPosition[] positions, List<OKXOrder> orders, CancellationTokenSource? cancellationTokenSource)
    {
        ThrowIfRestartRequested();

        Owner.Account.Append(balance.Details.Select(static detail => detail.ToAsset()));

        var appPositions = new List<Position>();

        foreach (var okxPosition in positions)
        {
            var symbolType = okxPosition.InstrumentType.ConvertSymbolType();

            if (symbolType is null || Exchange.SymbolStorage[okxPosition.Symbol, symbolType.Value] is not { } symbol)
                continue;

            if (okxPosition.ToPosition(symbol) is { } position)
                appPositions.Add(position);

            if (okxPosition.Leverage.HasValue)
                Owner.Account.AddOrUpdateLeverage(symbol, null, null, okxPosition.Leverage.Value, false, LeverageSetupType.User);
        }

        Owner.Account.Append(appPositions);

        foreach (var okxOrder in orders)
        {
            if (okxOrder.ToOrder(Exchange) is { } order)
                Owner.Account.Append(order);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Called from the Status setter when a connection that was up comes back: the account is
    /// loaded again (pushes may have been missed), then Connected is stored as for a first
    /// connection.
    /// </summary>
    private async Task ReconnectAsync()
    {
        CancellationToken token;

        using (cancellationLock.EnterScope())
        {
            connectionCancellation?.Dispose();
            connectionCancellation = new CancellationTokenSource();
            token = connectionCancellation.Token;
        }

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);

            if (!await AccountDataInitialize(cts).ConfigureAwait(false))
            {
                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, null);
                return;
            }

            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());

            wasConnected = false;
            Status = ConnectionStatus.Connected;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, ex);
        }
    }

    /// <summary>
    /// A reconnected socket logs in and subscribes again, so its confirmations start over.
    /// </summary>
    private void OnWebSocketReconnected(ExchangeWebSocket socket)
    {
        LastConnectionIssue = socket.LastConnectionIssue;

        if (socketStates.TryGetValue(socket, out var state))
            state.ResetSocketState();
    }

    /// <summary>
    /// Armed for 20 s when a socket connects (OnWebSocketStatusChanged). When login and channels
    /// are still unconfirmed the socket is reconnected; after MaxReconnectionAmount tries the
    /// whole owner connection reconnects.
    /// </summary>
    private async void OnConfirmationTimerElapsed(object? state)
    {
        try
        {
            if (state is not ExchangeWebSocket socket || !socketStates.TryGetValue(socket, out var socketState) || socketState.IsDisposed)
                return;

            if (socketState.IsSocketStateValid())
                return;

            if (socketState.ReconnectionCount >= WebSocketState.MaxReconnectionAmount)
            {
                ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionFailed, ExchangeType, SymbolType);
                socketState.ReconnectionCount = 0;
                _ = Owner.ReconnectAsync();
                return;
            }

            var reconnectionCount = ++socketState.ReconnectionCount;
            ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionResend, ExchangeType, reconnectionCount);

            socketState.ResetSocketState();
            await socket.ReconnectAsync(ConnectionIssueReason.ConnectionLost, socket.Url!).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, ex.Message);
        }
    }

    // The socket check loop (SocketMessages) starts with the connection and stops on disconnect
    // (DisconnectAndLeverage).
    private void RegisterCallbacks() => TriggerInitializationIfNeeded();

    /// <summary>
    /// Starts the leverage polling of the symbols asked for through LoadCurrentLeverageAsync.
    /// </summary>
    private void StartCachedDataUpdater()
    {
        cachedDataUpdaterCancellationTokenSource?.Cancel();
        cachedDataUpdaterCancellationTokenSource?.Dispose();
        cachedDataUpdaterCancellationTokenSource = new CancellationTokenSource();

        _ = LoadLeverageAsync(cachedDataUpdaterCancellationTokenSource.Token);
    }

    private async Task CleanupAsync()
    {
        cachedDataUpdaterCancellationTokenSource?.Cancel();
        isInitialized = false;

        await StopSocketCheckAsync().ConfigureAwait(false);
    }

    // A REST answer means no ban is in effect any more.
    private void ResetAttemptTime() => BannedUntil = null;
}
