/*
 * Connects, disconnects and disposes the MEXC spot user connection, and creates its user-data
 * listen keys. ConnectAsync rebuilds the API-key REST client and, when a browser token is set, a
 * cookie-based browser client. It then checks server time, starts the socket and loads the account
 * before attaching to the exchange lifecycle. DisconnectAsync and DisposeAsync undo this in
 * reverse, and isDisposed makes every entry point a no-op afterwards. GetServerTimeAsync stores
 * SyncDateTime, which CreateListenKeyAsync later passes to its signed request, so the time check
 * has to run before signed calls.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;
using System;
using TradeApp.Core.Interfaces;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;

namespace TradeApp.TradingSystem.Exchanges.Mexc.Trading
{
    internal sealed partial class MexcSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender, IAuthorizable
    {
        async Task<bool> IExchangeUserConnectionByType.ConnectAsync(CancellationTokenSource? cancellationTokenSource)
        {
            if (isDisposed)
                return false;

            // When spot connecting is turned off for this exchange, the method reports success
            // with Status None and builds no clients at all.
            if (!TradingCore.ExchangeStorage[_owner.Type].IsConnectSpot)
            {
                this.Status = ConnectionStatus.None;
                return true;
            }

            try
            {
                var cancellationToken = cancellationTokenSource?.Token;
                this.Status = ConnectionStatus.Connecting;
                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnecting, [SymbolType, _owner.Settings.Title, _owner.Type]);
                // Clients from an earlier connect are disposed before their fields are
                // overwritten, so calling ConnectAsync again releases the old instances.
                _restService?.Dispose();
                _restBrowserService?.Dispose();
                var httpClient = HttpUtility.Create(_handler, Exchange.Proxy, null);
                // The final flag is true whenever a proxy or a custom handler is in use.
                _restService = new MexcRestService(httpClient,
                                                    MexcConsts.ApiUrl,
                                                    _owner.Settings.Credential.APIKey,
                                                    new MexcSignatureService(_owner.Settings.Credential.APISecret),
                        Exchange.Proxy != null || _handler != null);

                // The browser-session client is built only when a token is set; otherwise
                // _restBrowserService keeps whatever it held, which was already disposed just
                // above.
                if (string.IsNullOrWhiteSpace(_owner.Settings.Credential.BrowserUserToken) == false)
                {
                    var cookieContainer = new CookieContainer();
                    var baseUrl = new Uri(MexcConsts.WebUrl);
                    // The same browser token is sent as both cookies, scoped to the web URL rather
                    // than the API URL.
                    cookieContainer.Add(baseUrl, new Cookie("u_id", _owner.Settings.Credential.BrowserUserToken));
                    cookieContainer.Add(baseUrl, new Cookie("uc_token", _owner.Settings.Credential.BrowserUserToken));

                    var httpClient1 = HttpUtility.Create(_handler, Exchange.Proxy, cookieContainer);
                    _restBrowserService = new MexcRestBrowserService(httpClient1,
                                                        MexcConsts.WebUrl,
                                                        new MexcBrowserSignatureService(_owner.Settings.Credential.BrowserUserToken),
                                                        Exchange.Proxy != null || _handler != null);
                }

                // With a custom handler the method stops right after building the clients. It
                // skips the server-time check, socket, account, lifecycle attach and
                // isInitialized, and leaves Status at Connecting.
                if (_handler != null)
                    return true;

                var response = await GetServerTimeAsync(cancellationTokenSource).ConfigureAwait(false);
                // isOnline starts from the time check, and each later step ANDs in its own result,
                // so a single failure leaves it false.
                bool isOnline = !response.IsEmpty();
                // The &= operator always evaluates its right side, so the socket and account
                // initialisation still run after an earlier step has failed.
                isOnline &= await InitializeSocketAsync(cancellationTokenSource).ConfigureAwait(false);
                BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, isOnline);
                isOnline &= await InitializeAccountAsync(cancellationTokenSource).ConfigureAwait(false);
                BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, isOnline);

                // InitializeAccountAsync has just set AccountCanTrade to true, so this overrides
                // it when the account lacks the spot permission. The connection still completes.
                if (isOnline && !_owner.Account.Permissions.HasPermission(SymbolType))
                {
                    AccountCanTrade = false;
                    ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeAccountCantTrade, [SymbolType, _owner.Type, _owner.Settings.Title]);
                }

                if (isOnline)
                {
                    Exchange.Lifecycle.Attach(this);
                    isInitialized = true;
                    OnConnected();
                }
                else
                    throw new ConnectionLostException();

                return isOnline;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is caught before the general handler, so it is recorded as a user
                // action rather than an app issue. Status steps through Disconnecting to
                // Disconnected, as it does in every failure path.
                LastConnectionIssue = ConnectionIssueReason.User;
                Status = ConnectionStatus.Disconnecting;
                Status = ConnectionStatus.Disconnected;
                return false;
            }
            catch (ConnectionLostException)
            {
                LastConnectionIssue = ConnectionIssueReason.ConnectionLost;
                Status = ConnectionStatus.Disconnecting;
                Status = ConnectionStatus.Disconnected;
                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, [_owner.Type, SymbolType, _owner.Settings.Title]);
                return false;
            }
            catch (Exception ex)
            {
                LastConnectionIssue = ConnectionIssueReason.AppIssue;
                Status = ConnectionStatus.Disconnecting;
                Status = ConnectionStatus.Disconnected;
                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, [_owner.Type, SymbolType, _owner.Settings.Title], ex);
                return false;
            }
        }

        public async Task DisconnectAsync()
        {
            if (isDisposed)
                return;

            // Only an active or in-progress connection gets the full teardown. Any other state
            // just closes the subscription, after Disabled has been mapped to Disconnected.
            switch (Status)
            {
                case ConnectionStatus.Connected:
                case ConnectionStatus.Reconnecting:
                case ConnectionStatus.Connecting:
                    break;
                default:
                    if (Status == ConnectionStatus.Disabled)
                        Status = ConnectionStatus.Disconnected;
                    await CloseSubscription().ConfigureAwait(false);
                    return;
            }
            LastConnectionIssue = ConnectionIssueReason.User;
            Status = ConnectionStatus.Disconnecting;
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnecting, [SymbolType, _owner.Settings.Title, _owner.Type]);

            // The connection detaches from the lifecycle before its subscription and clients are
            // torn down.
            Exchange.Lifecycle.Detach(this);
            await CloseSubscription().ConfigureAwait(false);
            // The fields keep the disposed clients. Later calls detect this through IsDisposed
            // rather than through a null check.
            _restService?.Dispose();
            _restBrowserService?.Dispose();
            Status = ConnectionStatus.Disconnected;
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnected, [SymbolType, _owner.Settings.Title, _owner.Type]);
        }

        async Task<string?> IAuthorizable.CreateListenKeyAsync()
        {
            // Returns null when no client exists or the client is disposed. Every failure below
            // also ends in null, so callers only need to test for null.
            if (_restService?.IsDisposed ?? true)
                return null;

            try
            {
                // The 120-second timeout is local, because this method takes no caller token.
                using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(120));
                MexcListenKey response = await _restService.SendSignedAsync<MexcListenKey>("/api/v3/userDataStream", HttpMethod.Post, SyncDateTime, 45000, cancellation.Token).ConfigureAwait(false);
                return response.ListenKey;
            }
            catch (DefaultRestException ex)
            {
                ex.ProcessException(ExchangeType, SymbolType, this, null, null, null, null);
            }
            catch (Exception e)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeCreateListenKeyFailed, [_owner.Type, SymbolType, _owner.Settings.Title], e);
            }

            return null;
        }

        /// <summary>
        /// OnInitializeAsync acts as the gate. Only after it succeeds is the account sent on the
        /// bus, restored, and the can-trade flags and critical error reset.
        /// </summary>
        public async Task<bool> InitializeAccountAsync(CancellationTokenSource? cancellationTokenSource = null)
        {
            if (!await OnInitializeAsync(cancellationTokenSource).ConfigureAwait(false))
                return false;

            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, _owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
            _owner.Account.RestoreAccountData(_owner, SymbolType);
            AccountCanTrade = true;
            accountCantTradeReported = false;
            ProgramCore.LogManager.CriticalErrorResolved(AppNotification.UserConnectionByTypeAccountCantTrade);

            return true;
        }

        public async Task<SyncDateTime> GetServerTimeAsync(CancellationTokenSource? cancellationTokenSource = null)
        {
            if (_restService?.IsDisposed ?? true)
                return SyncDateTime;

            try
            {
                using CancellationTokenSource cancellationSource = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                cancellationSource.CancelAfter(TimeSpan.FromSeconds(120));
                MexcServerTime response = await _restService.SendPublicAsync<MexcServerTime>("/api/v3/time", HttpMethod.Get, cancellationSource.Token).ConfigureAwait(false);
                // SyncDateTime pairs the server's Unix time with the local UtcNow taken after the
                // response arrives.
                SyncDateTime = new SyncDateTime(DateTimeUtility.ConvertNixDateTime(response.ServerTime), DateTime.UtcNow);
            }
            catch (DefaultRestException ex)
            {
                ex.ProcessException(ExchangeType, SymbolType, this);
                // On failure the caller receives default, but the stored SyncDateTime keeps its
                // previous value.
                return default;
            }
            catch (Exception e)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, [_owner.Type, SymbolType, _owner.Settings.Title], e);
                return default;
            }

            return SyncDateTime;
        }

        async ValueTask IAsyncDisposable.DisposeAsync()
        {
            if (isDisposed)
                return;

            // DisconnectAsync runs while isDisposed is still false, because it returns immediately
            // once the flag is set. That is why the flag is set last.
            await DisconnectAsync().ConfigureAwait(false);
            // The reconnect token is cancelled and cleared under the socket lock, so code holding
            // that lock never sees a disposed source.
            using (_socketSyncRoot.EnterScope())
            {
                _reconnectingCancellationTokenSource?.Cancel();
                _reconnectingCancellationTokenSource?.Dispose();
                _reconnectingCancellationTokenSource = null;
            }
            GC.SuppressFinalize(this);
            isDisposed = true;
        }

        /// <summary>
        /// All cancellations start at once and are awaited together. An empty list completes
        /// immediately, and any failed cancellation surfaces as an exception from the await.
        /// </summary>
        private async Task CancelManyOrderAsync(List<Order> orders, string? senderID)
        {
            var tasks = new List<Task>(8);
            foreach (var order in orders)
                tasks.Add(CancelOrderAsync(order, senderID));
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
    }
}
