/*
 * Starts and stops the exchange's spot user connection and handles disposal. The start path builds
 * a signing REST service, syncs server time, loads balances, checks spot permission, then sets up
 * the socket and the account. It attaches to the exchange lifecycle only when every step succeeds.
 * Any failure or cancellation maps to a ConnectionIssueReason and walks Status through
 * Disconnecting to Disconnected. Stop detaches, closes and disposes the REST service. DisposeAsync
 * disconnects, then cancels the subscription token under _socketLock.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket;
using TradeApp.TradingSystem.Exchanges.GateIo.MarketData;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
    #region Start / Stop user connection

    async Task<bool> StartInternalAsync(CancellationTokenSource cancellationTokenSource)
    {
        var success = false;
        // Returns true when spot connecting is switched off for this exchange, so callers don't
        // treat a disabled spot side as a failed start.
        if (_isDisposing) return false;
        if (TradingCore.ExchangeStorage[Owner.Type].IsConnectSpot == false)
        {
            Status = ConnectionStatus.None;
            return true;
        }

        try
        {
            Status = ConnectionStatus.Connecting;
            // The account data of an earlier session no longer counts.
            _isInitialized = false;

            // Null when no source is passed; the cancellation checks below then receive a null
            // token.
            var cancellationToken = cancellationTokenSource?.Token;

            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnecting, [SymbolType, Owner.Settings.Title, Owner.Type]);

            // The old REST service is disposed before the replacement is built, so only one
            // signing client exists per session.
            _currentTraderService?.Dispose();
            _signatureService = new GateIoSignatureService(Owner.Settings.Credential.APISecret);

            var client = HttpUtility.Create(Handler, Exchange.Proxy);
            _currentTraderService = new(client, GateIoMarketDataProviderHelper.GetRestUrl(Exchange.ServerType),
                Owner.Settings.Credential.APIKey,
                _signatureService,
                Exchange.Proxy != null || Handler != null);

            // With a Handler set, start ends here and returns true, skipping time sync, balances,
            // socket and account setup; Status stays Connecting.
            if (Handler is not null)
                return true;

            // get SyncDateTime
            var syncDateTime = await GetServerTimeAsync(cancellationTokenSource).ConfigureAwait(false);
            success = !syncDateTime.IsEmpty();

            // Compound &= doesn't short-circuit, so balances still load when the time sync failed;
            // each later step also runs, and the combined result is checked at the end.
            success &= await TryLoadBalancesAsync(cancellationTokenSource).ConfigureAwait(false);
            BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, success);

            // Runs only after balances loaded, because Permissions comes from the account data
            // filled in by that step.
            if (success && !Owner.Account.Permissions.HasPermission(SymbolType))
            {
                AccountCanTrade = false;
                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeAccountCantTrade, [SymbolType, Owner.Type, Owner.Settings.Title]);
            }

            success &= await InitializeSocketAsync(cancellationTokenSource).ConfigureAwait(false);
            BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, success);

            success &= await InitializeAccountAsync(cancellationTokenSource).ConfigureAwait(false);
            BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, success);

            if (success)
            {
                Exchange.Lifecycle.Attach(this);
                _isInitialized = true;

                // The account data is in; the status turns Connected once the private channels
                // have confirmed too.
                CheckAccountPermissionsAndSetConnectionStatus();
            }
            else throw new ConnectionLostException();
        }
        catch (OperationCanceledException)
        {
            LastConnectionIssue = ConnectionIssueReason.User;
            // Status passes through Disconnecting before Disconnected in every failure path,
            // matching the order used by StopInternalAsync.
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
        catch (Exception ex)
        {
            LastConnectionIssue = ConnectionIssueReason.AppIssue;
            Status = ConnectionStatus.Disconnecting;
            Status = ConnectionStatus.Disconnected;
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
            return false;
        }
        // Reached only when success is true, since a false result throws above.
        return success;
    }

    async Task StopInternalAsync()
    {
        if (_isDisposing) return;
        // Covers the idle states: Disabled is turned into Disconnected and sockets are still
        // closed, but nothing is logged and the REST service is left alone.
        if (Status is not (ConnectionStatus.Connected or ConnectionStatus.Reconnecting or ConnectionStatus.Connecting))
        {
            if (Status == ConnectionStatus.Disabled)
                Status = ConnectionStatus.Disconnected;
            await CloseAsync().ConfigureAwait(false);
            return;
        }

        LastConnectionIssue = ConnectionIssueReason.User;
        Status = ConnectionStatus.Disconnecting;
        ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnecting, [SymbolType, Owner.Settings.Title, Owner.Type]);

        // Detaching before closing drops this connection from the lifecycle before its sockets go
        // down.
        Exchange.Lifecycle.Detach(this);
        await CloseAsync().ConfigureAwait(false);

        _currentTraderService?.Dispose();
        Status = ConnectionStatus.Disconnected;
        ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnected, [SymbolType, Owner.Settings.Title, Owner.Type]);
    }

    public async ValueTask DisposeAsync()
    {
        if (_isDisposing) return;
        await DisconnectAsync().ConfigureAwait(false);

        // Cancel, dispose and null happen under the same lock, so code holding _socketLock never
        // sees a disposed source that is still assigned.
        lock (_socketLock)
        {
            _subscribeCancellationTokenSource?.Cancel();
            _subscribeCancellationTokenSource?.Dispose();
            _subscribeCancellationTokenSource = null;
        }

        GC.SuppressFinalize(this);
        _listIdSemaphoreSlim.Dispose();
        // The flag is set only after cleanup, so the early-return guards in this file don't block
        // the disconnect that runs first.
        _isDisposing = true;
    }

    #endregion

    #region Get SyncDateTime

    public async Task<SyncDateTime> GetServerTimeAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // With no usable REST service the cached SyncDateTime is returned unchanged.
        if (_currentTraderService?.IsDisposed ?? true) return SyncDateTime;
        try
        {
            // Without a caller source a standalone one is made, so the 120-second limit still
            // applies.
            using var linkedCts = cancellationTokenSource is null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            linkedCts.CancelAfter(TimeSpan.FromSeconds(120));

            var response = await _currentTraderService.SendPublicAsync<GateIoServerTime>(GateIoConsts.GetServerTimeUri, HttpMethod.Get, linkedCts.Token).ConfigureAwait(false);
            // Pairs the server's millisecond time with the local UTC clock taken right after the
            // response, giving the offset used for signed requests.
            SyncDateTime = new(DateTimeUtility.ConvertNixDateTime(response.ServerTimeMs), DateTime.UtcNow);
        }
        catch (DefaultRestException restException)
        {
            // send error
            restException.ProcessException(ExchangeType, SymbolType, this);
            // Failures return default and leave the cached SyncDateTime untouched.
            return default;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
            return default;
        }

        return SyncDateTime;
    }

    #endregion

    #region Initialize methods

    public async Task<bool> InitializeAccountAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        var trading = await InitializeAsync(cancellationTokenSource).ConfigureAwait(false);

        if (trading)
        {
            // Publishes the account on the bus with a fresh id before restoring its saved data for
            // this symbol type.
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());

            Owner.Account.RestoreAccountData(Owner, SymbolType);

            // A successful init clears the can't-trade state and resolves the matching critical
            // notification raised in StartInternalAsync.
            AccountCanTrade = true;
            _resetAccount = false;
            ProgramCore.LogManager.CriticalErrorResolved(AppNotification.UserConnectionByTypeAccountCantTrade);
            return true;
        }
        return false;
    }

    #endregion
}
