/*
 * Brings the futures user connection of one account up and down and requests listen keys from the
 * exchange. ConnectAsync builds a fresh REST client, then runs its steps in a fixed order: server
 * time, permissions, trade status, risk tiers, socket, account. Each step's result is ANDed into
 * one success flag. DisconnectAsync and DisposeAsync undo this: they detach from the exchange
 * lifecycle, close the socket, drop the listen key and dispose the REST client. Status is the
 * shared state that tells DisconnectAsync whether a full teardown is needed.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Args;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;
using TradeApp.TradingSystem.Exchanges.Binance;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;
using Braroro.Utils;

// ReSharper disable StringLiteralTypo

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading;

internal partial class BinanceFutureUserConnection : IExchangeUserConnectionByType, IRestProvider, System.IAsyncDisposable, IAuthorizable, IBusSender
{
    #region Interface IExchangeUserConnectionByType

    /// <summary>
    ///     Подключение.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource)
    {
        // A disposed connection reports failure. When futures are switched off for the exchange,
        // Status goes to None and the call still reports success.
        if (IsDisposed) return false;

        if (!TradingCore.ExchangeStorage[Owner.Type].IsConnectFutures)
        {
            Status = ConnectionStatus.None;
            return true;
        }

        try
        {
            Status = ConnectionStatus.Connecting;
            var cancellationToken = cancellationTokenSource?.Token;
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnecting, [SymbolType, Owner.Settings.Title, Owner.Type]);

            // [RestService] -------------------------------
            _restService?.Dispose();
            var httpClient = HttpUtility.Create(_handler, Exchange.Proxy, null);
            _restService = new BinanceRestService(httpClient, Owner.Settings.Credential.APIKey, SymbolType.Future, new BinanceSignatureService(Owner.Settings.Credential.APISecret), Exchange.Proxy != null || _handler != null);
            // When a handler is set, the call returns success right here. Status stays Connecting,
            // and the server-time, permission, socket and account steps are skipped.
            if (_handler != null) return true;

            // A server-time request is the first reachability check. An empty result counts as
            // failure.
            var isSuccess = !(await GetServerTimeAsync(cancellationTokenSource).ConfigureAwait(false)).IsEmpty();
            BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, isSuccess);

            // Permissions are loaded only while they are still Unknown, then kept on the shared
            // account object. Later connects reuse them.
            if (Owner.Account.Permissions == TradingPermissionType.Unknown)
            {
                Owner.Account.Permissions = await LoadPermissions(cancellationTokenSource).ConfigureAwait(false);
            }

            // Permissions still Unknown after loading count as failure. Known permissions that
            // lack this symbol type only mark the account as unable to trade, and the connect goes
            // on.
            isSuccess &= Owner.Account.Permissions != TradingPermissionType.Unknown;
            if (isSuccess && !Owner.Account.Permissions.HasPermission(SymbolType))
            {
                AccountCanTrade = false;
                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeAccountCantTrade, [SymbolType, Owner.Type, Owner.Settings.Title]);
            }

            // Because `&=` on bool always evaluates its right side, each await runs even when
            // isSuccess is already false. Only the cancellation helper between steps can stop the
            // sequence early.
            isSuccess &= await UpdateAccountCanTradeAsync(cancellationTokenSource).ConfigureAwait(false);
            BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, isSuccess);

            // Here permissions allow this symbol type, yet the trade-status check left
            // AccountCanTrade false. The user is notified, Status becomes Disabled, and the call
            // returns true without opening the socket.
            if (!AccountCanTrade && Owner.Account.Permissions.HasPermission(SymbolType))
            {
                var notificationSettings = new NotificationSettings(NotificationType.Toast).WithExchange(Owner.Type);
                ProgramCore.Notifier.Publish(AppNotification.InvalidAccountStatus, notificationSettings, [Owner.Settings.Title]);
                ProgramCore.LogManager.Logging(AppNotification.InvalidAccountStatus, [SymbolType, Owner.Type, Owner.Settings.Title]);
                Status = ConnectionStatus.Disabled;
                return true;
            }

            isSuccess &= await LoadRiskTiersAsync(cancellationTokenSource).ConfigureAwait(false);
            BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, isSuccess);

            isSuccess &= await InitializeSocketAsync(cancellationTokenSource).ConfigureAwait(false);
            BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, isSuccess);

            isSuccess &= await InitializeAccountAsync(cancellationTokenSource).ConfigureAwait(false);
            BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, isSuccess);

            // Any failed step ends up here as ConnectionLostException, so it shares the teardown
            // path below.
            if (!isSuccess) throw new ConnectionLostException();

            Status = ConnectionStatus.Connected;
            // The connection is attached to the exchange lifecycle only after every step
            // succeeded. DisconnectAsync detaches it only on its full-teardown path.
            Exchange.Lifecycle.Attach(this);

            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnected, [SymbolType, Owner.Settings.Title, Owner.Type]);
            return true;
        }
        catch (OperationCanceledException)
        {
            // A cancelled connect is recorded as a user-caused issue. Status is set to
            // Disconnecting and then Disconnected, the same order DisconnectAsync uses.
            await DisposeUserSocketAsync().ConfigureAwait(false);
            LastConnectionIssue = ConnectionIssueReason.User;
            Status = ConnectionStatus.Disconnecting;
            Status = ConnectionStatus.Disconnected;
            return false;
        }
        catch (ConnectionLostException)
        {
            await DisposeUserSocketAsync().ConfigureAwait(false);
            LastConnectionIssue = ConnectionIssueReason.ConnectionLost;
            Status = ConnectionStatus.Disconnecting;
            Status = ConnectionStatus.Disconnected;
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, [Owner.Type, SymbolType, Owner.Settings.Title]);
            return false;
        }
        catch (Exception e)
        {
            // Any other exception is recorded as an application issue and logged with the
            // exception itself.
            await DisposeUserSocketAsync().ConfigureAwait(false);
            LastConnectionIssue = ConnectionIssueReason.AppIssue;
            Status = ConnectionStatus.Disconnecting;
            Status = ConnectionStatus.Disconnected;
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, [Owner.Type, SymbolType, Owner.Settings.Title,], e);
            return false;
        }
    }

    /// <summary>
    ///     Отключение.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (IsDisposed) return;

        // Background work is stopped before Status is checked, so it stops on both paths.
        StopBackgroundWork();
        // A connection that never reached Connected or Reconnecting gets only its socket disposed.
        // A Disabled one is moved to Disconnected first, since ConnectAsync leaves it Disabled
        // without a socket.
        if (Status is not (ConnectionStatus.Connected or ConnectionStatus.Reconnecting))
        {
            if (Status is ConnectionStatus.Disabled) Status = ConnectionStatus.Disconnected;
            await DisposeUserSocketAsync().ConfigureAwait(false);
            return;
        }

        LastConnectionIssue = ConnectionIssueReason.User;
        Status = ConnectionStatus.Disconnecting;
        ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnecting, [SymbolType, Owner.Settings.Title, Owner.Type]);
        Exchange.Lifecycle.Detach(this);
        await DisposeUserSocketAsync().ConfigureAwait(false);

        // [Listenкey] ---------------------------------
        if (_listenKey != null)
        {
            // The expiry handler is removed before the key is dropped from the authorizer, so a
            // late expiry does not reach this connection.
            _listenKey.OnExpired -= ListenKey_OnExpired;
            Exchange.Authorizer.RemoveListenKey(this);
        }

        // [RestService] -------------------------------
        _restService?.Dispose();

        Status = ConnectionStatus.Disconnected;
        ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnected, [SymbolType, Owner.Settings.Title, Owner.Type]);
    }

    /// <summary>
    ///     Отключиться и зачистить данное подключение.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // IsDisposed is set only at the end, so the DisconnectAsync call below still runs its
        // teardown.
        if (IsDisposed) return;

        TradingCore.SymbolsManager.OnListing -= OnSymbolListed;
        await DisconnectAsync().ConfigureAwait(false);
        StopBackgroundWork();
        // The public-data token source is cancelled, disposed and cleared under its lock. Any
        // other code that takes the same lock sees either the live source or null, never a
        // disposed one.
        using (_publicDataLocker.EnterScope())
        {
            _cancellationForPublicData?.Cancel();
            _cancellationForPublicData?.Dispose();
            _cancellationForPublicData = null;
        }

        GC.SuppressFinalize(this);
        IsDisposed = true;
    }

    /// <summary>
    ///     Создать новый listenKey.
    /// </summary>
    public async Task<string?> CreateListenKeyAsync()
    {
        // The request is limited to 120 seconds and sent through SendPublicAsync as a POST. Any
        // failure yields null.
        try
        {
            // No request is attempted before a connect has built the client or after
            // DisconnectAsync has disposed it.
            if (_restService is null || _restService.IsDisposed) return null;
            using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            var response = await _restService.SendPublicAsync<BinanceListenKey>("/fapi/v1/listenKey", HttpMethod.Post, cancellationTokenSource.Token, null, null).ConfigureAwait(false);
            return response.ListenKey;
        }
        catch (DefaultRestException e)
        {
            // REST errors go to the shared exception processing together with this connection.
            // Other errors are only logged, and both cases fall through to return null.
            e.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeCreateListenKeyFailed, [Owner.Type, SymbolType, Owner.Settings.Title], e);
        }

        return null;
    }

    #endregion
}
