/*
 * Connects, disconnects and disposes a futures user connection to Aster. ConnectAsync,
 * DisconnectAsync and DisposeAsync each hold _semaphore while their core method runs, so these
 * calls never overlap. Connecting stops adlRiskPolling and builds a REST client whose signer
 * depends on the connection type. It then runs server time, account, risk tiers, socket and
 * account setup in order and attaches to the exchange lifecycle only if every step succeeds.
 * Disconnecting detaches, closes the user web socket, releases the listen key and disposes the
 * REST service. GetUserListenKey requests a listen key with a signed POST.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Aster.Trading;

internal partial class AsterFuturesUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IAuthorizable, IBusSender
{
    public async Task DisconnectAsync()
    {
        // This is the same semaphore that ConnectAsync and DisposeAsync take; DisconnectCoreAsync
        // expects the caller to hold it.
        await _semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            await DisconnectCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private async Task DisconnectCoreAsync()
    {
        // Once disposed, disconnect does nothing. DisposeAsync sets isDisposed only after its own
        // call to DisconnectCoreAsync, so that call still runs in full.
        if (isDisposed)
        {
            return;
        }

        // _isStopped is set before awaiting the polling stop. ConnectCoreAsync clears it again
        // only after deciding to actually connect.
        _isStopped = true;
        await adlRiskPolling.StopAsync().ConfigureAwait(false);

        switch (Status)
        {
            // Only an active or reconnecting connection gets the full teardown: lifecycle detach,
            // listen key release and logging. Marking the issue as User records that the
            // disconnect was requested.
            case ConnectionStatus.Connected:
            case ConnectionStatus.Reconnecting:
                {
                    LastConnectionIssue = ConnectionIssueReason.User;
                    Status = ConnectionStatus.Disconnecting;
                    ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnecting, new object[] { SymbolType, Owner.Settings.Title, Owner.Type });

                    // Undoes the Attach that ConnectCoreAsync performs only after a fully
                    // successful connect.
                    Exchange.Lifecycle.Detach(this);

                    await CloseUserWebSocket().ConfigureAwait(false);

                    if (listenKey is not null)
                    {
                        // Unsubscribing stops the expiry handler from firing for a connection that
                        // is no longer live.
                        listenKey.OnExpired -= this.OnListenKeyChangeHandler;
                        Exchange.Authorizer.RemoveListenKey(this);
                    }

                    baseService?.Dispose();
                    Status = ConnectionStatus.Disconnected;
                    ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnected, new object[] { SymbolType, Owner.Settings.Title, Owner.Type });
                    break;
                }
            // Other statuses still close the socket and dispose the REST service, because a failed
            // connect can leave both behind. Only Disabled is changed, to Disconnected; any other
            // status keeps its value.
            default:
                {
                    if (Status == ConnectionStatus.Disabled)
                    {
                        Status = ConnectionStatus.Disconnected;
                    }
                    await CloseUserWebSocket().ConfigureAwait(false);
                    baseService?.Dispose();
                    break;
                }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            // A second dispose returns without doing any work.
            if (isDisposed)
            {
                return;
            }

            // Disconnect must run before isDisposed is set, because DisconnectCoreAsync returns
            // early once it is true.
            await DisconnectCoreAsync().ConfigureAwait(false);

            lock (operationLock)
            {
                // _lifetimeCts is cancelled, disposed and nulled inside operationLock so that other code
                // reading it under the same lock never gets a disposed source.
                _lifetimeCts?.Cancel();
                _lifetimeCts?.Dispose();
                _lifetimeCts = null;
            }

            GC.SuppressFinalize(this);
            isDisposed = true;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Takes _semaphore, like DisconnectAsync and DisposeAsync, so a connect cannot
    /// overlap a disconnect or dispose. Returns true when futures are switched off for this
    /// exchange, with Status set to None; false means a failed or cancelled attempt.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource)
    {
        await _semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            return await ConnectCoreAsync(cancellationTokenSource).ConfigureAwait(false);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// The caller holds _semaphore.
    /// </summary>
    private async Task<bool> ConnectCoreAsync(CancellationTokenSource? cancellationTokenSource)
    {
        // A disposed connection is never reconnected.
        if (isDisposed)
        {
            return false;
        }

        // Polling is stopped on every attempt, including one that ends immediately because futures
        // are off.
        _isStopped = true;
        await adlRiskPolling.StopAsync().ConfigureAwait(false);
        // When futures are disabled for this exchange type, the method returns true with Status
        // None, meaning there was nothing to connect rather than a live connection.
        if (TradingCore.ExchangeStorage[Owner.Type].IsConnectFutures == false)
        {
            Status = ConnectionStatus.None;
            return true;
        }

        try
        {
            Status = ConnectionStatus.Connecting;
            _isStopped = false;
            CancellationToken? ct = cancellationTokenSource?.Token;
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnecting, new object[] { SymbolType, Owner.Settings.Title, Owner.Type });

            // The previous REST service is disposed before it is replaced, so a reconnect does not
            // keep the old one alive.
            baseService?.Dispose();

            HttpClient client = HttpUtility.Create(_handler, Exchange.Proxy);
            ISignatureService? service = null;

            // A wallet connection signs as its agent (EIP-712); an API-key connection with its secret (HMAC).
            if (Owner.Settings.ConnectionType == UserConnectionType.Wallet)
            {
                service = new AsterPublicWalletSignatureService(Owner.Settings.Credential.APISecret);

                // The last constructor argument is true whenever a proxy or a test handler is in
                // use. The wallet branch also passes PublicWallet.
                baseService = new AsterWalletRestService(
                    client,
                    Owner.Settings.Credential.PublicWallet,
                    Owner.Settings.Credential.APIKey,
                    SymbolType.Future,
                    service,
                    Exchange.Proxy is not null || _handler != null);
            }
            else
            {
                service = new AsterSignatureService(Owner.Settings.Credential.APISecret);
                baseService = new AsterApiRestService(client, Owner.Settings.Credential.APIKey, SymbolType.Future, service,
                    Exchange.Proxy is not null || _handler != null);
            }

			// With a test handler the connection returns true right after the REST client is built.
			// Server time, account, risk tiers, sockets and account data are skipped, and Status
			// stays Connecting.
			if (_handler != null)
			{
				return true;
			}

            // success is ANDed across every step. Example: server time loads but LoadAccountAsync
            // returns null, so success becomes false. Unless ThrowIfCancellationRequested ends the
            // attempt earlier, the code reaches ConnectionLostException and returns false with
            // LastConnectionIssue set to ConnectionLost.
            bool success = !(await GetServerTimeAsync(cancellationTokenSource).ConfigureAwait(false)).IsEmpty();
            BaseRootUserConnection.ThrowIfCancellationRequested(ct, success);
            success &= await LoadAccountAsync(cancellationTokenSource).ConfigureAwait(false) is not null;

            BaseRootUserConnection.ThrowIfCancellationRequested(ct, success);

            // An account that cannot trade only triggers a toast and a log entry; the connect
            // continues.
            if (AccountCanTrade == false)
            {
                ProgramCore.Notifier.PublishToast(AppNotification.InvalidAccountStatus, Owner.Settings.Title);
                ProgramCore.LogManager.Logging(AppNotification.InvalidAccountStatus, new object[] { SymbolType, Owner.Type, Owner.Settings.Title });
            }

            success &= await LoadRiskTiersAsync(cancellationTokenSource).ConfigureAwait(false);
            BaseRootUserConnection.ThrowIfCancellationRequested(ct, success);

            success &= await InitializeSocketAsync(cancellationTokenSource).ConfigureAwait(false);
            BaseRootUserConnection.ThrowIfCancellationRequested(ct, success);

            success &= await InitializeAccountAsync(cancellationTokenSource).ConfigureAwait(false);
            BaseRootUserConnection.ThrowIfCancellationRequested(ct, success);

            if (success)
            {
                // Attach happens only here, so the lifecycle never holds a half-connected
                // instance.
                Status = ConnectionStatus.Connected;
                Exchange.Lifecycle.Attach(this);
                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnected, new object[] { SymbolType, Owner.Settings.Title, Owner.Type });
            }
            else
            {
                // Thrown into the catch below so that a failed step shares the ConnectionLost
                // status handling.
                throw new ConnectionLostException();
            }
            return success;
        }
        catch (OperationCanceledException)
        {
            // Status steps through Disconnecting to Disconnected, the same order
            // DisconnectCoreAsync uses. A cancellation is recorded as a User issue and is not
            // logged.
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
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, new object[] { Owner.Type, SymbolType, Owner.Settings.Title });
            return false;
        }
        catch (Exception ex)
        {
            // Any other exception counts as an app issue and is logged together with the
            // exception.
            LastConnectionIssue = ConnectionIssueReason.AppIssue;
            Status = ConnectionStatus.Disconnecting;
            Status = ConnectionStatus.Disconnected;
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, ex);
            return false;
        }
    }

    private async Task<string?> GetUserListenKey()
    {
        // With no REST service, or a disposed one, no request is sent and null is returned.
        if (baseService is null || baseService.IsDisposed == true)
        {
            return null;
        }
        // The 120-second source bounds the request, and the using declaration disposes it when the
        // method returns.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
        
        try
        {
            var resp = await baseService
                .SendSignedAsync<AsterListenKey>(
                    "/fapi/v3/listenKey",
                    HttpMethod.Post,
                    SyncDateTime,
                    45000,
                    cts.Token)
                .ConfigureAwait(false);
            return resp.ListenKey;
        }
        catch (DefaultRestException restException)
        {
            // REST errors go to ProcessException, other errors are logged, and both paths fall
            // through to return null, so callers must handle a missing key.
            restException.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeCreateListenKeyFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, ex);
        }
        return null;
    }
}
