/*
 * Checks whether the account's API credentials are accepted by the exchange, and hosts three
 * background helpers: a leverage polling loop, setup of the private user websocket, and a one-shot
 * account balance load. IsValidApiKey calls IsValidAPIKeyByExchange, which tries every location
 * zone, and turns the exceptions it throws into CredentialValidationResult values, publishing
 * toasts and logging masked keys on the way. LoadLeverageAsync repeatedly reads the symbols
 * currently in symbolOrderCounters and passes each leverage response to OnLeverageResponse.
 * LoadAccount signs a balance request and sends exchange error codes through OnRestException.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EnumsNET;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.OKX.Trading;

using TradeApp.Core;
internal partial class OKXUserConnectionByType : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
    /// <summary>
    /// Returns Valid as soon as any zone accepts the key; every failure comes back as a status
    /// rather than an exception. Transport failures (HttpRequestException, TaskCanceledException)
    /// go to ISecureConnection.ProcessConnectionException with the exchange proxy. Any other
    /// unexpected exception is logged under ExchangeServerTimeFailed and returned as Invalid with
    /// its message attached.
    /// </summary>
    public async Task<CredentialValidationResult> IsValidApiKey()
    {
        try
        {
            await IsValidAPIKeyByExchange().ConfigureAwait(false);

            return new CredentialValidationResult(ExchangeCredentialValidationStatus.Valid); // NOSONAR
        }
        catch (DefaultRestException ex)
        {
            // Without an ApiException there is no code to switch on, so the error is logged with
            // id -1 and reported as unspecified.
            if (ex.ApiException == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeUnspecifiedError, -1, ex);

                return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid, AppNotification.ExchangeUnspecifiedError);
            }

            switch (ex.ApiException.Code)
            {
                // Codes 50111, 50113 and 50119 all produce the invalid-format result. Each handled
                // code publishes a toast tagged with the exchange type, logs the masked key and
                // returns its own status.
                case 50111:
                case 50113:
                    {
                        var notificationSettings = new NotificationSettings(Core.Enums.NotificationType.Toast).WithExchange(Owner.Type);

                        ProgramCore.Notifier.Publish(AppNotification.ExchangeAPIKeyInvalidFormat, notificationSettings);

                        ProgramCore.LogManager.Logging(AppNotification.ExchangeAPIKeyInvalidFormat, StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey));

                        return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid, AppNotification.ExchangeAPIKeyInvalidFormat);
                    }
                case 50105:
                    {
                        var notificationSettings = new NotificationSettings(Core.Enums.NotificationType.Toast).WithExchange(Owner.Type);

                        ProgramCore.Notifier.Publish(AppNotification.ExchangeInvalidPassPhrase, notificationSettings);

                        ProgramCore.LogManager.Logging(AppNotification.ExchangeInvalidPassPhrase, StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey));

                        return new CredentialValidationResult(ExchangeCredentialValidationStatus.PassPhraseInvalid, AppNotification.ExchangeInvalidPassPhrase);
                    }
                case 50110:
                    {
                        var notificationSettings = new NotificationSettings(Core.Enums.NotificationType.Toast).WithExchange(Owner.Type);

                        ProgramCore.Notifier.Publish(AppNotification.ExchangeInvalidAPIKey, notificationSettings);

                        ProgramCore.LogManager.Logging(AppNotification.ExchangeInvalidAPIKey, StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey));

                        return new CredentialValidationResult(ExchangeCredentialValidationStatus.APIKeyInvalid, AppNotification.ExchangeInvalidAPIKey);
                    }
                // 50112 only breaks out of the switch, so it reaches the generic unspecified-error
                // path below and is logged with 50112 as its id.
                case 50112:
                    {
                        break;
                    }
                case 50119:
                    {
                        var notificationSettings = new NotificationSettings(Core.Enums.NotificationType.Toast).WithExchange(Owner.Type);

                        ProgramCore.Notifier.Publish(AppNotification.ExchangeAPIKeyInvalidFormat, notificationSettings);

                        ProgramCore.LogManager.Logging(AppNotification.ExchangeAPIKeyInvalidFormat, StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey));

                        return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid, AppNotification.ExchangeAPIKeyInvalidFormat);
                    }
            }

            if (ex.ApiException.Message == null)
                _ = ex.Message;

            // The exchange code becomes the log id, so codes without their own case can still be
            // told apart in the log.
            var id = ex.ApiException.Code;

            ProgramCore.LogManager.Logging(AppNotification.ExchangeUnspecifiedError, id, ex);

            return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid, AppNotification.ExchangeUnspecifiedError);
        }
        catch (HttpRequestException ex)
        {
            return ISecureConnection.ProcessConnectionException(ex, Exchange.Proxy, true);
        }
        catch (TaskCanceledException ex)
        {
            return ISecureConnection.ProcessConnectionException(ex, Exchange.Proxy, true);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, ex);

            return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid, AppNotification.UnknownConnectionException, ex.Message);
        }
    }

    /// <summary>
    /// Tries each OKXLocationZone value in enum order and stops at the first Valid result, so one
    /// accepting zone is enough. If none succeeds, it throws a synthetic DefaultRestException with
    /// code 50119 when at least one zone reported KeyDoesNotExist. Otherwise it throws a bare
    /// HttpRequestException, which IsValidApiKey treats as a connection failure. Example: zone one
    /// reports KeyDoesNotExist and zone two reports another failure, so 50119 is thrown and mapped
    /// to the invalid-format result.
    /// </summary>
    private async Task IsValidAPIKeyByExchange() //NOSONAR
    {
        var invalidKeyError = false;

        //Проверяю доступ по ключу для всех доступных локаций биржи
        var zones = EnumsNET.Enums.GetValues<OKXLocationZone>();

        foreach (var zone in zones)
        {
            var result = await ValidateApiKeyAccessAsync(zone).ConfigureAwait(false);
            if (result == ApiKeyValidationStatus.Valid)
                return;

            // The |= keeps the flag set once any zone reported the key missing, even if later
            // zones fail in a different way.
            invalidKeyError |= result == ApiKeyValidationStatus.KeyDoesNotExist;
        }

        if (invalidKeyError)
        {
            throw new DefaultRestException("{\"msg\":\"API key doesn't exist\",\"code\":\"50119\"}") { ApiException = new DefaultApiException("API key doesn't exist", 50119) };
        }

        throw new HttpRequestException();
    }

    /// <summary>
    /// Loops until the token is cancelled. Cancellation during a request or delay raises
    /// OperationCanceledException, which ends the loop. Other errors are logged and retried after a
    /// five-second pause.
    /// </summary>
    private async Task LoadLeverageAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // ToList takes a snapshot of the keys, so symbols added or removed meanwhile do
                // not disturb the batches of this pass.
                var symbols = symbolOrderCounters.Keys.ToList();
                // With no symbols to track, it waits five seconds and checks again without sending
                // a request.
                if (symbols.Count == 0)
                {
                    await Task.Delay(5000, token).ConfigureAwait(false);
                    continue;
                }

                // Example: 45 symbols make batches of 20, 20 and 5, each followed by a 500 ms
                // pause, then a five-second wait before the next pass.
                foreach (var batch in symbols.Chunk(20))
                {
                    var leverageResponses = await GetLeverageResponse(batch, token).ConfigureAwait(false);
                    // A null response for a batch is skipped; the loop still pauses and moves on
                    // to the next batch.
                    if (leverageResponses != null)
                    {
                        foreach (var leverageResponse in leverageResponses)
                        {
                            OnLeverageResponse(leverageResponse);
                        }
                    }

                    await Task.Delay(500, token).ConfigureAwait(false);
                }

                await Task.Delay(5000, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLeverageException, ex);
                await Task.Delay(5000, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Handlers, the authentication callback, periodic ping args and subscriptions are all attached
    /// before ConnectAsync. This way they are in place when the socket opens and again after a
    /// reconnect. The result is whatever ConnectAsync reports.
    /// </summary>
    private async Task<bool> ConnectUserSocketAsync(CancellationTokenSource cancellationTokenSource)
    {
        SocketUserStream = new ExchangeWebSocket(SocketUserStreamResponseTimeout, Exchange.Proxy, OKXConsts.GetUserSocketUrl(locationZone), isUserStream: true);
        if (SocketUserStream == null)
            return false;

        SocketUserStream.OnMessageReceived += OnWebSocketMessageReceived;

        SocketUserStream.OnReconnected += OnWebSocketReconnected;
        SocketUserStream.OnStatusChanged += OnWebSocketStatusChanged;

        var periodicArgs = OKXLifecycle.GetPeriodicPingArgs();

        var subscriptionRequests = GeneratePrivateWebSocketRequests();

        SocketUserStream.AttachSubscriptionArgs(GetAuthenticationMessage, periodicArgs);

        foreach (var request in subscriptionRequests)
        {
            SocketUserStream.Subscribe(request);
        }

        // The confirmation timer starts disabled (infinite due time and period) and gets the
        // socket as its state, so OnConfirmationTimerElapsed can tell which socket it belongs to.
        socketStates.Add(SocketUserStream, new WebSocketState(userStreamChannels) { ConfirmationTimer = new Timer(OnConfirmationTimerElapsed, SocketUserStream, Timeout.Infinite, Timeout.Infinite) });

        return await SocketUserStream.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the first balance entry, or null when the REST service is missing or disposed, the
    /// response carries no data, or any error occurs.
    /// </summary>
    private async Task<OKXAccountBalance> LoadAccount(CancellationTokenSource cancellationTokenSource)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"OKX.{SymbolType}.LoadAccount");
            return null;
        }

        try
        {
            // Linking to the caller's token keeps outside cancellation working; with no caller
            // source, a private source supplies only the timeout below.
            using var cts = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            // Caps the whole call at 120 seconds, however long the caller's token stays live.
            cts.CancelAfter(TimeSpan.FromSeconds(120));

            const string url = "/api/v5/account/balance";

            var response = await RestService.SendSignedAsync<OKXRestResponse<OKXAccountBalance[]>>(url, HttpMethod.Get, SyncDateTime, 45000, cts.Token).ConfigureAwait(false);

            // A positive exchange error code becomes a DefaultRestException, so it goes through
            // OnRestException like transport-level REST errors.
            if (response.ErrorCode > 0)
            {
                var msg = response.ErrorMessage ?? string.Empty;

                throw new DefaultRestException(msg) { ApiException = new DefaultApiException(msg, response.ErrorCode) };
            }

            // A null or empty Data array yields null rather than throwing.
            return response.Data?.FirstOrDefault();
        }
        catch (DefaultRestException ex)
        {
            // After OnRestException handles the error, execution falls through to return null.
            OnRestException(ex);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, ex);
        }

        return null;
    }
}
