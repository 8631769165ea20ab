using System.Collections.Frozen;
using System.Diagnostics;
using System.Net.Http;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoFuturesUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IBusSender
{
    private async Task SendNewOrderAsync(Order order, string senderID)
    {
        // Stop-type orders go to the trigger endpoint instead. The returned task is not awaited,
        // so failures there are handled only by that method's own catch blocks.
        if (order.Type == OrderType.StopLimit || order.Type == OrderType.StopMarket || order.Type == OrderType.StopLoss)
        {
            PlaceNewTriggerOrderAsync(order, senderID);
            return;
        }

        if (_restService is null or { IsDisposed: true })
        {
            ProgramCore.LogManager.Logging(AppNotification.AppError,
                $"GateIO.{SymbolType}.PlaceNewOrder");
            return;
        }
        
        Stopwatch? _orderPingMeasure = null;
        Dictionary<string, object>? _body = null;
        try
        {
            _body = GeneratePlaceOrderQuery(order);
            // Timing starts after the body is built, so Ping measures only the request round trip;
            // on a failure before this point Ping is recorded as 0.
            _orderPingMeasure = Stopwatch.StartNew();
            // Cancels the request after 15 seconds, well before the 45000 ms timeout passed to the
            // call, so the token normally ends a slow request first.
            using var _pingCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var _futureOrder = await _restService.SendSignedAsync<GateIoFuturesOrder>(
                string.Format(CultureInfoUtility.DefaultCultureInfo, 
                    GateIoConsts.ProcessFuturesOrderUrl,
                    order.Symbol.QuoteAsset.ConvertToSettleAssetType()),
                HttpMethod.Post, SyncDateTime, 45000,
                _pingCts.Token, null, _body).ConfigureAwait(false);
                
            _orderPingMeasure.Stop();
            order.Ping = (uint)_orderPingMeasure.ElapsedMilliseconds;
            // The order id and text both come from the exchange response, while the trigger path
            // reports the client id instead.
            _onOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(_futureOrder.Id, _futureOrder.Text));
        }
        catch (DefaultRestException ex)
        {
            _orderPingMeasure?.Stop();
            order.Ping = (uint)(_orderPingMeasure?.ElapsedMilliseconds ?? 0);
            // On any failure the position is no longer marked as closing, so a later close request
            // is not blocked by this failed one.
            order.Position?.IsClosing = false;
            // The failure event carries the order's own ids because the exchange returned no id on
            // this path.
            _onOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            HandleRestException(ex, senderID, order.Symbol, order, _body);
        }
        catch (Exception ex2)
        {
            _orderPingMeasure?.Stop();
            order.Ping = (uint)(_orderPingMeasure?.ElapsedMilliseconds ?? 0);
            order.Position?.IsClosing = false;
            _onOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            ProgramCore.LogManager.Logging(AppNotification.TradeConnectionOrderRequestError, [Exchange.Type, Owner.Settings.Title, order], ex2);
        }
    }
    
    private async Task PlaceNewTriggerOrderAsync(Order order, string senderID)
    {
        if (_restService is null or { IsDisposed: true })
        {
            ProgramCore.LogManager.Logging(AppNotification.AppError,
                $"GateIO.{SymbolType}.PlaceNewTriggerOrder");
            return;
        }
        
        Stopwatch? _orderPingMeasure = null;
        Dictionary<string, object>? _body = null;
        try
        {
            _body = GeneratePlaceTriggerOrderQuery(order);
            _orderPingMeasure = Stopwatch.StartNew();
            using var _pingCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var _triggerOrder = await _restService.SendSignedAsync<GateIoBaseTriggerOrder>(
                    string.Format(CultureInfoUtility.DefaultCultureInfo, 
                        GateIoConsts.ProcessFuturesTriggerOrdersUrl,
                        order.Symbol.QuoteAsset.ConvertToSettleAssetType()),
                    HttpMethod.Post, SyncDateTime, 45000,
                    _pingCts.Token, null, _body)
                .ConfigureAwait(false);
                
            _orderPingMeasure.Stop();
            order.Ping = (uint)_orderPingMeasure.ElapsedMilliseconds;
            _onOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(_triggerOrder.Id, order.ClientID));
        }
        catch (DefaultRestException ex)
        {
            _orderPingMeasure?.Stop();
            order.Ping = (uint)(_orderPingMeasure?.ElapsedMilliseconds ?? 0);
            order.Position?.IsClosing = false;
            _onOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            HandleRestException(ex, senderID, order.Symbol, order, _body);
        }
        catch (Exception ex2)
        {
            _orderPingMeasure?.Stop();
            order.Ping = (uint)(_orderPingMeasure?.ElapsedMilliseconds ?? 0);
            order.Position?.IsClosing = false;
            _onOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            ProgramCore.LogManager.Logging(AppNotification.TradeConnectionOrderRequestError, [Exchange.Type, Owner.Settings.Title, order], ex2);
        }
    }
    
    private async Task AccountUpdateLoopAsync(CancellationToken token)
    {
        try
        {
            try
            {
                // Runs only while a request flag was set: swapping it to 0 consumes the request,
                // so requests arriving during the delay or update are coalesced into one more pass
                // rather than queued.
                while (!token.IsCancellationRequested && Interlocked.Exchange(ref _accountUpdateRequested, 0) == 1)
                {
                    await Task.Delay(AccountUpdateDelay, token).ConfigureAwait(false);
                    await UpdateAccountAsync(token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
            }
        }
        finally
        {
            // Clear the active flag before re-checking the request flag; a request set after the
            // last swap but before this point would otherwise be lost with no loop running to
            // serve it.
            Interlocked.Exchange(ref _accountUpdateLoopActive, 0);
            if (!token.IsCancellationRequested && Volatile.Read(in _accountUpdateRequested) == 1)
                RestartAccountUpdateLoop();
        }
    }
    
    private async Task RefreshAccountPipelineAsync()
    {
        // Cancel any previous refresh and create a new linked CTS
        CancellationToken _disposeToken;
        lock (_socketsLock)
        {
            // Cancelling the previous token stops an earlier refresh still in its retry policy, so
            // only the newest refresh can set the status to Connected.
            _accountRefreshCts?.Cancel();
            _accountRefreshCts?.Dispose();
            _accountRefreshCts = new CancellationTokenSource();
            _disposeToken = _accountRefreshCts.Token;
        }
        var _success = false;
        using var _refreshCts = CancellationTokenSource.CreateLinkedTokenSource(_disposeToken);
        var _refreshToken = _refreshCts.Token;

        try
        {
            _success = await PollyPolicies.ReInitializeAccountPipeline.ExecuteAsync(async (ct) =>
            {
                ProgramCore.LogManager.Logging(AppNotification.GateIoConnectionAttempt,
                    [ExchangeType, SymbolType]);
                ProgramCore.LogManager.Logging(AppNotification.GateIoConnectionProcess,
                    [ExchangeType, SymbolType]);

                // USDT positions are always requested. BTC is skipped only for inverse symbols
                // with a sockets pack, and ETH is requested only without a sockets pack.
                await RequestPositionsAsync(QuoteAssetType.USDT, ct).ConfigureAwait(false);
                
                if (SymbolType != SymbolType.Inverse || !_socketSettings.IsSocketsPack)
                {
                    await RequestPositionsAsync(QuoteAssetType.BTC, ct).ConfigureAwait(false);
                    if (!_socketSettings.IsSocketsPack)
                        await RequestPositionsAsync(QuoteAssetType.ETH, ct).ConfigureAwait(false);
                }
                
                // The policy result, and so whether the status becomes Connected, depends only on
                // the balance request; position requests signal failure only by throwing.
                return await RequestAccountBalanceAsync(ct).ConfigureAwait(false);
            }, _refreshToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _success = false;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
            _success = false;
        }

        if (_success)
            Status = ConnectionStatus.Connected;
    }
    
    private async Task OnNeedReconnectSocketByTimeout(WebSocketState socketState)
    {
        ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionFailed, [ExchangeType, SymbolType]);
        
        // Resets the counter before the full reconnect so the account-level reconnect starts
        // counting from zero.
        socketState.ReconnectionCount = 0;

        // Sockets are stopped before the account reconnect begins so that old and new connections
        // do not run side by side.
        await StopSocketsAsync().ConfigureAwait(false);
        Owner.ReconnectAsync();
    }

    private async Task<bool> ReconnectSocketAsync(ExchangeWebSocket socket, int reconnectionCount)
    {
        // The settle asset is found by socket reference; a socket no longer in the map is not
        // reconnected and reports false.
        var _socketBySettleAsset = _webSockets.FirstOrDefault(s => s.Value == socket);
        if (_socketBySettleAsset.Value is null)
            return false;

        var _settleAssetType = _socketBySettleAsset.Key;
        await ConnectSocketAsync(_settleAssetType, socket).ConfigureAwait(false);

        var _subscribed = await EnsureSocketsAsync(_settleAssetType, null).ConfigureAwait(false);
        // The map is read again after subscribing because the entry may have been replaced or
        // removed meanwhile; in that case the subscribe result is returned without restoring the
        // counter.
        if (!_subscribed || !_webSockets.TryGetValue(_settleAssetType, out var _socketRef) || _socketRef == null)
            return _subscribed;

        if (_webSocketStates.TryGetValue(_socketRef, out var _socketState))
            _socketState.ReconnectionCount = reconnectionCount;

        return true;
    }
}
