/*
 * Connects, disconnects and disposes one Bybit user connection for a single symbol type.
 * ConnectAsync rebuilds the signature and REST services and probes server time. Under `_semaphore`
 * it fills in account permissions and the Unified or Classic account type once. It then runs risk
 * tiers, tickers, socket and account setup in order, folding each result into `isConnected`. A
 * successful run attaches to the exchange lifecycle and starts keep-alive. DisconnectAsync tears
 * this down according to the current Status, and DisposeAsync disconnects before cancelling
 * reconnects and releasing the semaphore.
 */
using System.Text.Json;

using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.TradingSystem.Exchanges.Bybit.MarketData;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;

using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Bybit.Trading
{
    internal abstract partial class BybitBaseUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
    {
        /// <summary>
        /// Returns true on success and also when this symbol type is switched off. Any failure or
        /// cancellation is caught, recorded in LastConnectionIssue and returned as false rather
        /// than thrown.
        /// </summary>
        public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
        {
            if (_isDisposed)
            {
                return false;
            }

            // When the exchange storage disables futures or spot for this connection's type,
            // Status becomes None and nothing is built, yet the call still reports true.
            if ((!TradingCore.ExchangeStorage[Owner.Type].IsConnectFutures && SymbolType == SymbolType.Future) ||
                (!TradingCore.ExchangeStorage[Owner.Type].IsConnectSpot && SymbolType == SymbolType.Spot))
            {
                Status = ConnectionStatus.None;

                return true;
            }

            try
            {
                Status = ConnectionStatus.Connecting;
                IsUmatchedIp = false;

                var cancellationToken = cancellationTokenSource?.Token;

                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnecting, [SymbolType, Owner.Settings.Title, Owner.Type]);

                // The previous REST service is disposed before being replaced. The signature
                // service is rebuilt from the current secret, so a reconnect uses whatever
                // credentials Owner.Settings holds now.
                RestService?.Dispose();
                SignatureService = new BybitSignatureService(Owner.Settings.Credential.APISecret);

                var httpClient = HttpUtility.Create(Handler, Exchange.Proxy);
                RestService = new BybitRestService(httpClient, DefaultBaseUrl, Owner.Settings.Credential.APIKey,
                    SignatureService, Exchange.Proxy is not null)
                {
                    IsArgentina = _locationZone == BybitLocationZone.Argentina
                };

                // With a Handler present the method returns right after creating the REST service.
                // It skips server time, permissions, loaders and socket, and leaves Status at
                // Connecting.
                if (Handler is not null)
                {
                    return true;
                }

                var serverTime = await GetServerTimeAsync(cancellationTokenSource).ConfigureAwait(false);

                // An empty server time counts as unreachable. The permission block below still
                // runs, but the attempt ends as not connected.
                var isConnected = !serverTime.IsEmpty();

                BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, isConnected);

                // `locked` is set only after WaitAsync completes, so a wait cancelled by the token
                // never releases a slot it did not take.
                var locked = false;
                try
                {
                    await _semaphore.WaitAsync(cancellationToken ?? CancellationToken.None).ConfigureAwait(false);
                    locked = true;

                    // Permissions already set skip both the permission and member-type requests,
                    // so the account type is only refreshed while permissions are Unknown.
                    if (Owner.Account.Permissions == TradingPermissionType.Unknown)
                    {
                        var account = Owner.Account;

                        account.Permissions = await CheckPermissions(cancellationTokenSource).ConfigureAwait(false);

                        if (Owner.Account.Permissions != TradingPermissionType.Unknown)
                        {
                            var accountTypeInfo = await GetBalanceAccountTypeAsync(cancellationTokenSource).ConfigureAwait(false);

                            BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, isConnected);

                            // A null result, from a disposed REST service or a request error,
                            // fails this attempt but leaves the permissions already stored. Later
                            // attempts then skip this whole block because permissions are no
                            // longer Unknown.
                            if (accountTypeInfo is null)
                            {
                                isConnected = false;
                            }
                            else
                            {
                                // Any UNIFIED entry in the member-type list marks the whole
                                // account Unified; otherwise it is Classic.
                                var unifiedAccountEnabled = accountTypeInfo.Accounts.Any(a => a.AccountTypes.Contains(BybitAccountType.UNIFIED.ToString()));

                                ((BybitExchangeAccount)Owner.Account).AccountType = unifiedAccountEnabled
                                    ? BybitExchangeAccountType.Unified
                                    : BybitExchangeAccountType.Classic;
                            }
                        }
                    }
                }
                finally
                {
                    if (locked)
                    {
                        _semaphore.Release();
                    }
                }

                // Reachable server time is not enough: if the permission check still yields
                // Unknown, the connection is treated as failed.
                isConnected &= Owner.Account.Permissions != TradingPermissionType.Unknown;

                if (!isConnected)
                {
                    Status = ConnectionStatus.Disconnected;

                    ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, [Owner.Type, SymbolType, Owner.Settings.Title]);

                    return false;
                }

                // Missing trading permission for this symbol type does not abort the connect. The
                // connection proceeds with AccountCanTrade cleared so it can still be used
                // read-only.
                if (!Owner.Account.Permissions.HasPermission(SymbolType))
                {
                    AccountCanTrade = false;
                    ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeAccountCantTrade, [SymbolType, Owner.Type, Owner.Settings.Title]);
                }

                // The `&=` operator on bool evaluates its right side, so each loader runs even
                // after an earlier one returned false. For example, failed risk tiers still let
                // tickers, socket and account setup run, unless the cancellation check between
                // steps ends the attempt.
                isConnected &= await LoadRiskTiersAsync(cancellationTokenSource).ConfigureAwait(false);

                BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, isConnected);

                isConnected &= await LoadTickersAsync(cancellationTokenSource).ConfigureAwait(false);

                BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, isConnected);

                isConnected &= await InitializeSocketAsync(cancellationTokenSource).ConfigureAwait(false);

                BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, isConnected);

                isConnected &= await InitializeAccountAsync(cancellationTokenSource).ConfigureAwait(false);

                BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, isConnected);

                // Attach happens before StartKeepAlive, so the lifecycle already tracks this
                // connection when keep-alive begins.
                if (isConnected)
                {
                    Exchange.Lifecycle.Attach(this);

                    StartKeepAlive();
                    IsAvailableStatus();
                }
                else
                {
                    // Throwing here sends a failed setup through the ConnectionLostException
                    // handler, so it gets the same issue reason, status sequence and log as a lost
                    // connection.
                    throw new ConnectionLostException();
                }

                return isConnected;
            }
            catch (OperationCanceledException)
            {
                // Status goes through Disconnecting before Disconnected, the same order
                // DisconnectAsync uses, so status observers see a consistent sequence.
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

                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, [Owner.Type, SymbolType, Owner.Settings.Title]);

                return false;
            }
            catch (Exception exception)
            {
                // Unexpected exceptions are logged with their details and marked AppIssue, unlike
                // the two expected exception types above.
                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, [Owner.Type, SymbolType, Owner.Settings.Title], exception);

                LastConnectionIssue = ConnectionIssueReason.AppIssue;
                Status = ConnectionStatus.Disconnecting;
                Status = ConnectionStatus.Disconnected;

                return false;
            }
        }

        public async Task DisconnectAsync()
        {
            if (_isDisposed)
            {
                return;
            }

            // Disabled only flips to Disconnected. Active or in-progress states get the full
            // teardown. Any other status, such as None or Disconnected, falls through and only
            // unsubscribes the socket.
            switch (Status)
            {
                case ConnectionStatus.Disabled:
                    Status = ConnectionStatus.Disconnected;
                    break;
                case ConnectionStatus.Connected:
                case ConnectionStatus.Reconnecting:
                case ConnectionStatus.Connecting:
                    LastConnectionIssue = ConnectionIssueReason.User;
                    Status = ConnectionStatus.Disconnecting;

                    ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnecting, [SymbolType, Owner.Settings.Title, Owner.Type]);

                    // Detaching from the lifecycle comes before unsubscribing and disposing the
                    // REST service.
                    Exchange.Lifecycle.Detach(this);
                    await UnsubscribeSocketAsync().ConfigureAwait(false);
                    RestService?.Dispose();

                    Status = ConnectionStatus.Disconnected;

                    ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnected, [SymbolType, Owner.Settings.Title, Owner.Type]);

                    return;
            }

            await UnsubscribeSocketAsync().ConfigureAwait(false);
        }

        public async ValueTask DisposeAsync()
        {
            if (_isDisposed)
            {
                return;
            }

            // DisconnectAsync returns immediately once `_isDisposed` is set, so it must run before
            // the flag is raised at the end.
            await DisconnectAsync().ConfigureAwait(false);

            // The reconnect token source is cancelled, disposed and cleared inside `_syncLock`, so
            // other code holding the lock never sees a disposed but non-null source.
            using (_syncLock.EnterScope())
            {
                _reconnectCancellation?.Cancel();
                _reconnectCancellation?.Dispose();
                _reconnectCancellation = null;
            }

            _semaphore?.Dispose();

            GC.SuppressFinalize(this);

            _isDisposed = true;
        }

        private async Task<BybitAccountsTypeInfo?> GetBalanceAccountTypeAsync(CancellationTokenSource? cancellationTokenSource)
        {
            // A missing or disposed REST service yields null without a request, and ConnectAsync
            // treats that as a failed account-type lookup.
            if (RestService?.IsDisposed ?? true)
            {
                return null;
            }

            try
            {
                // A linked source lets either the caller's token or the 120-second CancelAfter
                // stop the request. Without a caller source, only the timeout applies.
                using var linkedCts = cancellationTokenSource is not null
                            ? CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token)
                            : new CancellationTokenSource();
                linkedCts.CancelAfter(TimeSpan.FromSeconds(120));

                var response = await RestService.SendSignedAsync<BybitRestResponse<BybitAccountsTypeInfo>>(
                        "/v5/user/get-member-type",
                        HttpMethod.Get, SyncDateTime, 45000, linkedCts.Token)
                    .ConfigureAwait(false);

                return response.Result;
            }
            catch (DefaultRestException exception)
            {
                // A restricted-location error is handled by the Bybit converter first, and only
                // other REST errors go through the generic ProcessException. Every error path
                // falls through to return null.
                if (!BybitExceptionConverter.ProcessRestrictedLocationException(Exchange, exception))
                {
                    exception.ProcessException(ExchangeType, SymbolType, this);
                }
            }
            catch (Exception exception)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountTypeFailed, [Owner.Type, Owner.Settings.ID], exception);
            }

            return null;
        }

        /// <summary>
        /// Requests the account fee rates for one category and returns the list, or null when the
        /// exchange reports nothing usable.
        /// </summary>
        private async Task<BybitFeeRate[]?> GetFeeRatesAsync(BybitCategory category, CancellationTokenSource? cancellationTokenSource)
        {
            using var linkedCts = cancellationTokenSource is not null
                        ? CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token)
                        : new CancellationTokenSource();
            linkedCts.CancelAfter(TimeSpan.FromSeconds(120));
            // This helper does no disposal check, unlike GetBalanceAccountTypeAsync. A live
            // RestService is a precondition for calling it.
            var result = await RestService!.SendSignedAsync<BybitRestResponse<BybitRestMaxtrixResponse<BybitFeeRate>>>(
                "/v5/account/fee-rate",
                HttpMethod.Get,
                SyncDateTime,
                45000, linkedCts.Token, new Dictionary<string, object?>
                {
                    ["category"] = category.ToString().ToLowerInvariant(),
                },
                string.Empty
            ).ConfigureAwait(false);

            // The list is returned only when ReturnCode is 0 and at least one entry exists. A
            // non-zero code and an empty list both produce null, so callers cannot tell them
            // apart.
            return result is { ReturnCode: 0, Result.List.Length: > 0 }
                ? result.Result.List
                : null;
        }
    }
}
