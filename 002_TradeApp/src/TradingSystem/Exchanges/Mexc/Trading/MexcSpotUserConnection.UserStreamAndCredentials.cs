/*
 * Checks MEXC spot credentials, loads the account and open orders, and opens the authenticated
 * private WebSocket for one user connection. Credential validation runs SyncServerTimeAsync, which
 * stores SyncDateTime from the public time endpoint and then proves the key with signed account
 * requests. Whatever SyncServerTimeAsync throws is turned into a CredentialValidationResult.
 * LoadAccountInfoAsync later signs its requests with that SyncDateTime through the connection's
 * own REST service. OnInitializeAsync clears and refills the account while _isInitializing is set,
 * and ConnectUserStreamAsync authorizes before it builds the socket, wires handlers and queues
 * subscriptions ahead of ConnectAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Mexc.Trading;

internal sealed partial class MexcSpotUserConnection
    : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender, IAuthorizable
{
    /// <summary>
    /// Returns Valid only if the time request and a signed account request in SyncServerTimeAsync
    /// both pass. API code 10072 is reported as an invalid key format, and any other REST error is
    /// logged with its code, or with -1 when no API error came back.
    /// </summary>
    public async Task<CredentialValidationResult> ValidateCredentialAsync()
    {
        try
        {
            await SyncServerTimeAsync().ConfigureAwait(false);
            return new CredentialValidationResult(ExchangeCredentialValidationStatus.Valid);
        }
        catch (DefaultRestException exception)
        {
            if (exception.ApiException?.Code == 10072)
            {
                var notificationSettings = new NotificationSettings(NotificationType.Toast)
                    .WithExchange(_owner.Type);
                ProgramCore.Notifier.Publish(AppNotification.ExchangeAPIKeyInvalidFormat, notificationSettings);
                // The API key is masked before it reaches the log.
                ProgramCore.LogManager.Logging(AppNotification.ExchangeAPIKeyInvalidFormat,
                    StringUtility.MaskApiKey(_owner.Settings.Credential.APIKey), null);

                return new
                    CredentialValidationResult(ExchangeCredentialValidationStatus.APIKeyInvalid,
                        AppNotification.ExchangeAPIKeyInvalidFormat);
            }

            var code = exception.ApiException?.Code ?? -1;
            ProgramCore.LogManager.Logging(AppNotification.ExchangeUnspecifiedError, code, exception);
            return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid,
                AppNotification.ExchangeUnspecifiedError);
        }
        catch (HttpRequestException httpRequestException)
        {
            // Network failures and timeouts go to the shared connection handler together with the
            // configured proxy, which may be null.
            return ISecureConnection.ProcessConnectionException(httpRequestException, Exchange.Proxy,
                false);
        }
        catch (TaskCanceledException taskCanceledException)
        {
            return ISecureConnection.ProcessConnectionException(taskCanceledException, Exchange.Proxy,
                false);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed,
                new object?[] { _owner.Type, SymbolType, _owner.Settings.Title }, exception);
            return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid,
                AppNotification.UnknownConnectionException, exception.Message);
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the REST service is missing or disposed, or when a
    /// caught exception ends the request.
    /// </summary>
    private async Task<MexcAccountInfo?> LoadAccountInfoAsync(CancellationTokenSource? cancellationTokenSource)
    {
        try
        {
            if (_restService?.IsDisposed ?? true)
                return null;

            // Without a caller token a standalone source is used, so the 120-second limit below
            // applies in both cases.
            using var linkedCts = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            linkedCts.CancelAfter(TimeSpan.FromSeconds(120));
            return await _restService.SendSignedAsync<MexcAccountInfo>("/api/v3/account",
                HttpMethod.Get, SyncDateTime, 45000, linkedCts.Token).ConfigureAwait(false);
        }
        catch (DefaultRestException restException)
        {
            // Code 700006 is recorded in _isAccountRequestRejected before the shared exception
            // handling runs.
            if (restException.ApiException?.Code == 700006)
                _isAccountRequestRejected = true;

            restException.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed,
                new object?[] { _owner.Type, SymbolType, _owner.Settings.Title }, exception);
        }

        return null;
    }

    /// <summary>
    /// Returns false only on InitializeException; any other exception propagates, and the finally
    /// block clears _isInitializing in every case.
    /// </summary>
    private async Task<bool> OnInitializeAsync(CancellationTokenSource? cancellationTokenSource)
    {
        _isInitializing = true;
        try
        {
            do
            {
                _restartInitialization = false;
                // Each pass starts from an empty account for this symbol type, so entities from an
                // earlier pass don't mix in.
                _owner.Account.ClearAccount(SymbolType);

                try
                {
                    var account = await LoadEntities<MexcAccountInfo>(LoadAccountInfoAsync, cancellationTokenSource).ConfigureAwait(false);
                    var orders = await LoadEntities<MexcSpotOrder[]>(LoadOpenOrders, cancellationTokenSource).ConfigureAwait(false);
                    SetAccountInfo(account, orders);
                }
                catch (RestartInitializeException)
                {
                    // In a do-while, continue jumps to the condition, so the pass repeats only if
                    // _restartInitialization was set true during it; otherwise the method returns
                    // true.
                    continue;
                }
            } while (_restartInitialization);

            return true;
        }
        catch (InitializeException)
        {
            return false;
        }
        finally
        {
            _isInitializing = false;
        }
    }

    private async Task<bool> ConnectUserStreamAsync(CancellationTokenSource cancellationTokenSource)
    {
        // Any status other than Disconnected, InProgress included, counts as success, so a
        // repeated call doesn't open a second socket.
        if (_privateSocketStatus != PrivateSocketStatus.Disconnected)
            return true;

        // Authorization runs before the status changes, so a failed authorization leaves the
        // status Disconnected.
        if (!await AuthorizeAsync().ConfigureAwait(false))
            return false;

        _privateSocketStatus = PrivateSocketStatus.InProgress;
        _exchangeWebSocket = new ExchangeWebSocket(_authTimeout, Exchange.Proxy, GetSocketUrl(), true);

        if (_exchangeWebSocket == null)
        {
            _privateSocketStatus = PrivateSocketStatus.Disconnected;
            return false;
        }

        // Handlers are attached before ConnectAsync, so they are in place when the first messages
        // and status changes arrive.
        _exchangeWebSocket.OnMessageReceived += OnMessageReceived;
        _exchangeWebSocket.OnReconnected += OnWebSocketDisconnected;
        _exchangeWebSocket.OnStatusChanged += OnWebSocketConnectionStatusChanged;

        var periodicThread = PingArgs();
        var socketSubscriptions = GetSubscriptionMessages();

        // Ping arguments go in as the periodic argument, and every subscription message is queued
        // before the connection opens.
        _exchangeWebSocket.AttachSubscriptionArgs(null, periodicThread);
        foreach (var socketRequest in socketSubscriptions)
            _exchangeWebSocket.Subscribe(socketRequest);

        // The confirmation timer is created stopped, with due time and period both infinite and
        // the socket as its state, so ResubscribeIfIncomplete runs only after the timer is started
        // elsewhere.
        _websocketState = new TradeApp.Core.Net.WebSocketState(_privateChannels)
        {
            IsAuthenticated = true,
            ConfirmationTimer = new Timer(ResubscribeIfIncomplete, _exchangeWebSocket,
                Timeout.Infinite, Timeout.Infinite)
        };

        if (!await _exchangeWebSocket.ConnectAsync(cancellationTokenSource).ConfigureAwait(false))
        {
            // A failed connect releases the subscription state and is logged without an exception.
            await CloseSubscription().ConfigureAwait(false);
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeUserStreamConnectionFailed,
                new object?[] { SymbolType, _owner.Type, null }, null);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds a throwaway REST service, records SyncDateTime from the server clock, then proves the
    /// credentials with a signed account request, retrying on API errors.
    /// </summary>
    private async Task SyncServerTimeAsync()
    {
        // 1. sync time
        var httpClient = _handler == null
            ? HttpUtility.SetupSecurityProtocol(Exchange.Proxy?.ConvertToHTTPProxy())
            : new HttpClient(_handler, false);

        // The client is disposed with this service, so a fresh HTTP client is built on each call;
        // a custom handler stays open, for the connection's own REST service built on it.
        using var restService = new MexcRestService(httpClient,
            MexcConsts.ApiUrl, Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(_owner.Settings.Credential.APIKey)),
            new MexcSignatureService(_owner.Settings.Credential.APISecret), Exchange.Proxy != null);

        // This is a plain 120-second timeout that isn't linked to any caller token.
        using var timeEndLinkedCts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
        // SyncDateTime is set before any signed request, so the loop below and later signed calls
        // use it even if the key then fails.
        var mexcTime = await restService.SendPublicAsync<MexcServerTime>("/api/v3/time",
            HttpMethod.Get, timeEndLinkedCts.Token).ConfigureAwait(false);

        // Save server date time for future (calculate network DELAY) 
        SyncDateTime = new SyncDateTime(mexcTime.ServerTime.ConvertNixDateTime(), DateTime.UtcNow);

        // Allows up to five signed attempts, retried at once with no delay. A DefaultRestException
        // without an API error is rethrown on the first failure. With API errors, the fifth
        // failure makes counter 5, so counter != 5 is false and the exception is rethrown. Other
        // exception types propagate at once.
        var counter = 0;
        do
        {
            try
            {
                using var linkedCts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
                _ = await restService.SendSignedAsync<MexcAccountInfo>("/api/v3/account",
                    HttpMethod.Get, SyncDateTime, 45000, linkedCts.Token).ConfigureAwait(false);
                break;
            }
            catch (DefaultRestException exception)
            {
                counter++;
                if ((exception.ApiException != null) && counter != 5)
                    continue;
                throw;
            }
        } while (counter < 5);
    }
}
