/*
 * Brings up the spot user connection by loading balances and open orders, opening an authenticated
 * user stream, checking credentials and aligning request times with the exchange clock.
 * InitializeAsync repeats its load while _needUpdate is raised and keeps
 * _isUpdatingAssetsDuringStartup set for the whole load; GetRestAccountInformationAsync is one of
 * its loaders and needs _binanceRestService. Signed requests here pass SyncDateTime, which
 * SyncServerTimeAsync builds. WebSocketAsync keeps at most one _userWebSocket and stores the
 * address that worked in BinanceLifecycle.StreamUrlIndex, so later calls start from it.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;
using TradeApp.TradingSystem.Exchanges.Binance;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;
namespace TradeApp.TradingSystem.Exchanges.Binance.Trading;

internal partial class BinanceSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
    /// <summary>
    /// Returns (success, allowTrading). An InitializeException from any pass gives (false, false);
    /// otherwise success is true and allowTrading holds CanTrade from the last pass that loaded the
    /// account, or false if no pass did.
    /// </summary>
    private async Task<BinanceInitializationResult> InitializeAsync(
        CancellationTokenSource? cancellationTokenSource)
    {
        var allowTrading = false;

        try
        {
            // The flag stays raised across every pass and is lowered in the finally block on every
            // exit, including when an InitializeException ends the method.
            _isUpdatingAssetsDuringStartup = true;

            // The whole load repeats while _needUpdate is set during a pass. The flag is
            // cleared and the account is emptied first, so each pass rebuilds the state from
            // scratch instead of adding to stale data.
            do
            {
                _needUpdate = false;
                Owner.Account.ClearAccount(SymbolType);
                // A RestartInitializeException only ends the current pass. Whether another pass
                // runs depends on _needUpdate, so an exception that leaves the flag false ends
                // initialization as a success with trading disallowed.
                try
                {
                    // Account data is fetched before open orders, and both go to LoadAccount
                    // together, so the account is rebuilt only after both loads return.
                    var accountInformation = await LoadFromCacheAndApiAsync<BinanceSpotAccount?>(GetRestAccountInformationAsync,
                            cancellationTokenSource).ConfigureAwait(false);

                    var openOrders = await LoadFromCacheAndApiAsync<BinanceSpotOrder[]?>(LoadOpenOrdersAsync,
                        cancellationTokenSource).ConfigureAwait(false);

                    LoadAccount(accountInformation!, openOrders!);
                    // Reassigned on each completed pass, so when the loop repeats the latest
                    // account response decides whether trading is allowed.
                    allowTrading = accountInformation!.CanTrade;
                }
                catch (RestartInitializeException)
                {
                    // ignored
                }
            }
            while (_needUpdate);
        }
        catch (InitializeException)
        {
            // The finally block still runs after this return and clears the startup flag.
            return new BinanceInitializationResult(false, false);
        }
        finally
        {
            _isUpdatingAssetsDuringStartup = false;
        }

        return new BinanceInitializationResult(true, allowTrading);
    }

    private async Task<bool> WebSocketAsync(CancellationTokenSource? cancellationTokenSource)
    {
        // An existing socket counts as success, so a repeat call opens no second connection and
        // attaches no second set of handlers.
        if (_userWebSocket != null)
        {
            return true;
        }

        // Each address in _urlPool is tried at most once, starting from the last address that
        // worked and wrapping at the end. For example, with 3 addresses and a saved index of 2,
        // the order is 2, 0, 1.
        var requestCountByExchange = _urlPool.Length;
        var urlIndex = BinanceLifecycle.StreamUrlIndex;
        do
        {
            var exchangeUrl = _urlPool[urlIndex] ?? "";
            // Each attempt builds a fresh socket bound to one address; a null pool entry is passed
            // as an empty string.
            _userWebSocket = new ExchangeWebSocket(
                _DEFAULT_EVENT_RESPONSE_TIMEOUT,
                Exchange.Proxy,
                exchangeUrl);
            if (_userWebSocket is null)
            {
                return false;
            }

            _userWebSocket.OnMessageReceived += SocketUserStreamOnMessageReceived;
            _userWebSocket.OnStatusChanged += SocketStatusChanged;
            _userWebSocket.OnReconnected += OnSocketUserStreamSubscriptionError;
            // Handlers and the authenticated subscription builder with its arguments are attached
            // before ConnectAsync, so they are in place when the connection comes up.
            _userWebSocket.AttachSubscriptionArgs(GetAuthSocketSubscriptionMessage,
                GetAuthSocketSubscriptionArgs());

            // Stream state is recreated for each attempt; its confirmation timer starts disabled
            // (infinite due time and period) and hands the current socket to ResendSocketRequests.
            _webSocketState = new WebSocketState(PrivateStreamChannels) { ConfirmationTimer = new Timer(ResendSocketRequests, _userWebSocket, Timeout.Infinite, Timeout.Infinite) };

            var connectResult = await _userWebSocket.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);
            if (connectResult)
            {
                // Saving the index makes the next call try this address first.
                BinanceLifecycle.StreamUrlIndex = urlIndex;
                return true;
            }

            _ = ++urlIndex;
            if (urlIndex >= _urlPool.Length)
            {
                urlIndex = 0;
            }

            _ = --requestCountByExchange;

            // Before the next address is tried, the failed connection is closed and disposed and
            // the failure is logged.
            await CloseAndDisposeAsync().ConfigureAwait(false);
            LogManager.Logging(AppNotification.UserConnectionByTypeUserStreamConnectionFailed, [SymbolType, Owner.Type, null]);
        }
        while (requestCountByExchange > 0);

        // Reached only after every address in the pool has failed once.
        return false;
    }

    private async Task<CredentialValidationResult> ConnectionValidationAsync(CancellationTokenSource? cancellationToken)
    {
        try
        {
            // The ownership check runs only while settings are unvalidated or ownership is
            // Unknown; once it passes, IsValidated is set and later calls go straight to the
            // exchange key check.
            if (!Owner.Settings.IsValidated || Owner.Settings.IsKeyBelongsToAuthUser == KeyBelongsToAuthUserEnum.Unknown)
            {
                var validationResult = await BaseRootUserConnection.ValidateBraroroKeyAsync(Owner, cancellationToken).ConfigureAwait(false);
                // A non-null result means the ownership check did not pass. Non-Braroro owners get
                // that result as is; Braroro owners have the exchange key checked and then get an
                // invalid-connection-type result.
                if (validationResult is not null)
                {
                    if (!Owner.IsBraroro)
                    {
                        return validationResult.Value;
                    }

                    // If this key check throws, the catch blocks below produce the result and the
                    // invalid-connection-type result is not returned.
                    await IsValidAPIKeyByExchange().ConfigureAwait(false);

                    Notifier.PublishToast(AppNotification.ExchangeInvalidExchangeConnectionType);
                    LogManager.Logging(AppNotification.ExchangeInvalidExchangeConnectionType, (Exception?)null);
                    return new CredentialValidationResult(ExchangeCredentialValidationStatus.APIKeyInvalid,
                        AppNotification.ExchangeInvalidExchangeConnectionType);
                }

                Owner.Settings.IsValidated = true;
            }

            // Any failure here is mapped by the catch blocks: REST errors by
            // ProcessRestConnectionException, HTTP and timeout errors with the proxy in view, and
            // anything else is logged and reported as Invalid with its message.
            await IsValidAPIKeyByExchange().ConfigureAwait(false);
            return new CredentialValidationResult(ExchangeCredentialValidationStatus.Valid);
        }
        catch (DefaultRestException httpReqEx)
        {
            return ProcessRestConnectionException(httpReqEx);
        }
        catch (HttpRequestException httpReqEx)
        {
            return ISecureConnection.ProcessConnectionException(httpReqEx, Exchange.Proxy);
        }
        catch (TaskCanceledException tce)
        {
            return ISecureConnection.ProcessConnectionException(tce, Exchange.Proxy);
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.ExchangeServerTimeFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
            return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid,
                AppNotification.UnknownConnectionException, ex.Message);
        }
    }

    private async Task SyncServerTimeAsync()
    {
        // The API key passes through an ASCII encode and decode, so any non-ASCII character
        // becomes '?'. The service is disposed when the method ends.
        using var restService = new BinanceRestService(
            HttpUtility.Create(Handler, Exchange.Proxy),
            Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(Owner.Settings.Credential.APIKey)),
            SymbolType.Spot,
            new BinanceSignatureService(Owner.Settings.Credential.APISecret),
            Exchange.Proxy is not null);

        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120)))
        {
            // Server time comes from an unsigned public call; SyncDateTime is then built from it
            // together with the local UTC time at arrival.
            var serverTime = await restService.SendPublicAsync<BinanceServerTime>("/api/v3/time",
                HttpMethod.Get, cts.Token).ConfigureAwait(false);
            SyncDateTime = new SyncDateTime(serverTime.ServerTime, DateTime.UtcNow, 15000);
        }

        // Up to five signed status calls check the new sync. Success sets i to 5 to leave the
        // loop. A REST error with code -1021 is retried; any other REST error, or the fifth
        // failure, is rethrown. For example, three -1021 failures then a success make four
        // requests.
        var i = 0;
        while (i < 5)
        {
            // Checking connection and synchronization.
            try
            {
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120)))
                {
                    _ = await restService.SendSignedAsync<BinanceSpotAccountStatus>("/sapi/v1/account/status",
                        HttpMethod.Get, SyncDateTime, 45000, cts.Token).ConfigureAwait(false);
                }

                i = 5;
            }
            catch (DefaultRestException ex)
            {
                i++;
                if (ex.ApiException is null || ex.ApiException.Code != -1021 || i == 5)
                {
                    throw;
                }
            }
        }
    }

    private async Task<BinanceSpotAccount?> GetRestAccountInformationAsync(CancellationTokenSource? cancellationTokenSource)
    {
        // No request is made without a live service; the caller gets null.
        if (_binanceRestService is null || _binanceRestService.IsDisposed)
        {
            return null;
        }

        try
        {
            // The token source is linked to the caller's token when one is given and also cancels
            // itself after 120 seconds, whichever comes first; it is disposed when the try block
            // ends.
            using var cts = cancellationTokenSource is null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            cts.CancelAfter(TimeSpan.FromSeconds(120));

            return await _binanceRestService.SendSignedAsync<BinanceSpotAccount>("/api/v3/account",
                HttpMethod.Get, SyncDateTime, 45000, cts.Token).ConfigureAwait(false);
        }
        catch (DefaultRestException restException)
        {
            // REST errors are handed to ProcessException with this connection, other errors are
            // only logged, and both cases fall through to return null.
            restException.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.ExchangeLoadAccountFailed,
                [Owner.Type, SymbolType, Owner.Settings.Title], ex);
        }

        return null;
    }
}
