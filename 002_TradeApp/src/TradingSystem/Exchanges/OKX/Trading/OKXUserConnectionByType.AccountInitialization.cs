/*
 * Brings up the private side of one OKX account for one symbol type: it opens the business web
 * socket, loads balances, positions and open orders over REST, then restores account data and sets
 * AccountCanTrade. ConnectUserAccount drives the flow through InitializeUserStreamConnection,
 * which runs ConnectPrivateSocket and then AccountDataInitialize, and drops the socket if either
 * fails. privateSocketStatus keeps a second start from running while the status is not
 * Disconnected. GetExchangeServerTime separately reads the exchange clock into SyncDateTime.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using System.Threading;
using TradeApp.Models.Exceptions;

namespace TradeApp.TradingSystem.Exchanges.OKX.Trading;

internal partial class OKXUserConnectionByType : IExchangeUserConnectionByType
{
    private async Task<SyncDateTime> GetExchangeServerTime(CancellationTokenSource? cancellationTokenSource)
    {
        // A null RestService makes the conditional yield null, so ?? true handles it like a
        // disposed service and returns the default SyncDateTime.
        if (RestService?.IsDisposed ?? true)
            return default;
        try
        {
            // Linking keeps the caller's cancellation in force while the 120-second cap adds its
            // own timeout; the source is disposed when the try block ends.
            using var linkedSource = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            linkedSource.CancelAfter(TimeSpan.FromSeconds(120));
            var serverTimeResponse = await RestService.SendPublicAsync<OKXRestResponse<OKXServerTime[]>>("/api/v5/public/time", HttpMethod.Get, token: linkedSource.Token).ConfigureAwait(false);
            if (serverTimeResponse?.Data == null || serverTimeResponse.Data.Length == 0)
                throw new InvalidOperationException("Exchange returned an empty response.");

            // Only positive error codes are raised; the empty-data check above runs first.
            if (serverTimeResponse.ErrorCode > 0)
            {
                var message = serverTimeResponse.ErrorMessage ?? string.Empty;
                throw new DefaultRestException(message)
                {
                    ApiException = new DefaultApiException(message, serverTimeResponse.ErrorCode)
                };
            }

            // Pairs the exchange time from the first element with the local UTC time at receipt.
            SyncDateTime = new SyncDateTime(serverTimeResponse.Data[0].Time, DateTime.UtcNow);
        }
        catch (DefaultRestException restException)
        {
            // After a REST error the method still returns SyncDateTime, so it yields the last
            // stored value rather than default.
            OnRestException(restException);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, [Owner.Type, SymbolType, Owner.Settings.Title], exception);
            return default;
        }

        return SyncDateTime;
    }

    private async Task<bool> ConnectUserAccount(CancellationTokenSource cancellationTokenSource)
    {
        if (!await InitializeUserStreamConnection(cancellationTokenSource).ConfigureAwait(false))
            return false;

        // The account is published on the bus with a fresh id before spot and future data are
        // restored.
        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
        Owner.Account.RestoreAccountData(Owner, SymbolType.Spot);
        Owner.Account.RestoreAccountData(Owner, SymbolType.Future);
        AccountCanTrade = true;
        // Clearing the flag lets a later can't-trade failure be raised again.
        _isAccountCantTradeErrorRaised = false;
        ProgramCore.LogManager.CriticalErrorResolved(AppNotification.UserConnectionByTypeAccountCantTrade);
        return true;
    }

    private async Task<bool> ConnectPrivateSocket(CancellationTokenSource cancellationTokenSource)
    {
        SocketBusinessStream = new ExchangeWebSocket(SocketUserStreamResponseTimeout, Exchange.Proxy, OKXConsts.GetBusinessSocketUrl(locationZone));
        if (SocketBusinessStream == null)
            return false;

        SocketBusinessStream.OnMessageReceived += ProcessMessageReceived;
        SocketBusinessStream.OnReconnected += OnWebSocketReconnected;
        SocketBusinessStream.OnStatusChanged += OnWebSocketStatusChanged;

        var liveSubscribeArgs = OKXLifecycle.GetPeriodicPingArgs();
        var requests = GeneratePrivateAlgoWebSocketRequests();
        // Authentication and periodic ping arguments are attached before the subscriptions are
        // queued.
        SocketBusinessStream.AttachSubscriptionArgs(GetAuthenticationMessage, liveSubscribeArgs);

        foreach (var request in requests)
            SocketBusinessStream.Subscribe(request);
        // The timer is created stopped, with infinite due time and period, and carries the socket
        // as its state, so OnConfirmationTimerElapsed can tell which socket it belongs to.
        socketStates.Add(SocketBusinessStream, new WebSocketState(businessStreamChannels)
        {
            ConfirmationTimer = new Timer(OnConfirmationTimerElapsed, SocketBusinessStream, Timeout.Infinite, Timeout.Infinite)
        });
        return await SocketBusinessStream.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);
    }

    private async Task<bool> AccountDataInitialize(CancellationTokenSource cancellationTokenSource)
    {
        // Stays true across every pass and is reset in finally, even when initialization fails.
        _isAccountDataInitializing = true;

        try
        {
            // Each pass clears the request flag first, so only a request made during the pass
            // causes another pass. Both accounts are emptied so data from an earlier pass is not
            // mixed in.
            do
            {
                _isAccountDataReinitializeRequested = false;
                Owner.Account.ClearAccount(SymbolType.Future);
                Owner.Account.ClearAccount(SymbolType.Spot);

                try
                {
                    // The four loads run one after another. A RestartInitializeException abandons
                    // the pass, and the loop exits with true unless a reinitialize was requested.
                    var balancesElement = await CatchGetData(LoadAccount, cancellationTokenSource).ConfigureAwait(false);
                    var usdtPosition = await CatchGetData(GetPositions, cancellationTokenSource).ConfigureAwait(false);
                    var orders = await CatchGetData(GetOpenOrders, cancellationTokenSource).ConfigureAwait(false);
                    var ordersPending = await CatchGetData(GetOpenAlgoOrders, cancellationTokenSource).ConfigureAwait(false);
                    // Regular and algo open orders are merged into one list for
                    // ApplyAccountResponse.
                    var listOrders = new List<OKXOrder>();
                    listOrders.AddRange(orders);
                    listOrders.AddRange(ordersPending);
                    await ApplyAccountResponse(balancesElement, usdtPosition, listOrders, cancellationTokenSource).ConfigureAwait(false);
                }
                catch (RestartInitializeException)
                {
                }
            }
            while (_isAccountDataReinitializeRequested);
        }
        catch (InitializeException)
        {
            // InitializeException stops all passes and reports failure.
            return false;
        }
        finally
        {
            _isAccountDataInitializing = false;
        }

        return true;
    }
    
    private async Task<bool> InitializeUserStreamConnection(CancellationTokenSource cancellationTokenSource)
    {
        // An InProgress or already connected status returns true, so a second call opens no
        // further socket.
        if (privateSocketStatus != PrivateSocketStatus.Disconnected)
            return true;
        
        privateSocketStatus = PrivateSocketStatus.InProgress;

        var isPrivateSocketConnected = await ConnectPrivateSocket(cancellationTokenSource).ConfigureAwait(false);
        // REST initialization runs even when the socket failed to connect; both results are
        // checked afterwards.
        var isRestInitialize = await AccountDataInitialize(cancellationTokenSource).ConfigureAwait(false);

        if (!isPrivateSocketConnected || !isRestInitialize)
        {
            await DisconnectSocketUserStreamIfAny().ConfigureAwait(false);
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeUserStreamConnectionFailed, [SymbolType, Owner.Type, null], null);
            return false;
        }

        // Always true at this point.
        return isPrivateSocketConnected;
    }
}
