/*
 * Syncs the exchange clock, loads and refreshes the futures account, and shuts the Gate.io futures
 * user connection down. GetServerTimeAsync stores the server time, paired with the local UTC time
 * it was read at, in SyncDateTime. LoadAccountInfo clears this symbol type's account and reloads
 * balances, positions and orders, repeating while _reloadRequested gets set. RefreshAccount runs
 * that load and then publishes the account and marks it tradable. DisposeAsync calls
 * DisconnectAsync first, then cancels the connection token source.
 */
using System.Net.Http;
using System.Reactive.Linq;
using System.Threading.Channels;
using MessagePack;
using TradeApp.Core.Data;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoFuturesUserConnection :
    IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IBusSender
{
    public async Task<SyncDateTime> GetServerTimeAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // With no usable client, the last synced value is returned unchanged, which is empty if no
        // sync has succeeded yet.
        if (_restService?.IsDisposed ?? true)
            return SyncDateTime;
        try
        {
            // When the caller passes a source, the timeout source is linked to it, so either the
            // caller's cancel or the 120-second limit below ends the request.
            using var timeoutTokenSource = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            timeoutTokenSource.CancelAfter(TimeSpan.FromSeconds(120));
            var res = await _restService.SendPublicAsync<GateIoServerTime>(GateIoConsts.GetServerTimeUri,
                    HttpMethod.Get, timeoutTokenSource.Token).ConfigureAwait(false);
            SyncDateTime = new SyncDateTime(DateTimeUtility.ConvertNixDateTime(res.ServerTimeMs), DateTime.UtcNow, 0);
        }
        catch (DefaultRestException ex)
        {
            HandleRestException(ex);
            // On failure an empty time is returned, but the earlier SyncDateTime is kept.
            return default;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
            return default;
        }

        return SyncDateTime;
    }

    public async Task<bool> LoadAccountInfo(CancellationTokenSource? cancellationTokenSource)
    {
        try
        {
            // The flag stays true across every pass of the loop and is reset in finally, even when
            // an InitializeException ends the load with false.
            _isLoadingAccount = true;
            while (true)
            {
                try
                {
                    // The flag is cleared before the account is emptied, so a reload requested
                    // during this pass gives one more full pass from a cleared account.
                    _reloadRequested = false;
                    Owner.Account.ClearAccount(SymbolType);
                    List<GateIoFuturesAccount> accounts = await LoadRequiredAsync(GetAccountByAllSettlementAssetsAsync,
                            cancellationTokenSource)
                        .ConfigureAwait(false);
                    var positions = await LoadRequiredAsync(LoadPositionsAsync,
                        cancellationTokenSource).ConfigureAwait(false);
                    var netOrdersResult = await LoadRequiredAsync(GetCurrentOrdersByTypeAsync,
                        cancellationTokenSource).ConfigureAwait(false);
                    // With a null orders result the account stays cleared and is never
                    // initialized, yet the pass still counts as finished.
                    if (netOrdersResult != null)
                    {
                        var (orders, triggerOrders) = netOrdersResult.Value;
                        await InitAccountAsync(positions, cancellationTokenSource, accounts, orders!, triggerOrders!)
                            .ConfigureAwait(false);
                    }
                }
                catch (RestartInitializeException)
                {
                }

                // A pass ended by RestartInitializeException also arrives here; with no pending
                // reload request, the loop exits and the method returns true.
                if (_reloadRequested) continue;
                break;
            }
        }
        catch (InitializeException)
        {
            return false;
        }
        finally
        {
            _isLoadingAccount = false;
        }

        return true;
    }

    public async Task<bool> RefreshAccount(CancellationTokenSource? cancellationTokenSource)
    {
        // A failed load stops here, so nothing is published and AccountCanTrade keeps its earlier
        // value.
        if (!await LoadAccountInfo(cancellationTokenSource).ConfigureAwait(false))
            return false;

        ProgramCore.BusService.SendMessage(this,
            TradingCore.TradingSystem,
            Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
        Owner.Account.RestoreAccountData(Owner, SymbolType.Future);
        AccountCanTrade = true;
        _accountCantTradeReported = false;
        ProgramCore.LogManager.CriticalErrorResolved(AppNotification
            .UserConnectionByTypeAccountCantTrade);
        // Cleared once the account is in, so the next Connected is published instead of starting
        // another reload.
        _wasConnected = false;
        return true;
    }

    public async Task DisconnectAsync()
    {
        if (_isDisposed)
            return;

        // Only an active or pending connection gets the full shutdown: User as the issue reason,
        // the Disconnecting and Disconnected steps, and disposal of the REST client.
        if (Status is ConnectionStatus.Connected or ConnectionStatus.Reconnecting or
            ConnectionStatus.Connecting)
        {
            LastConnectionIssue = ConnectionIssueReason.User;
            Status = ConnectionStatus.Disconnecting;
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnecting, [SymbolType,
                Owner.Settings.Title, Owner.Type]);
            Exchange.Lifecycle.Detach(this);

            StopPendingWork();
            await CloseStreamsAsync().ConfigureAwait(false);
            _restService?.Dispose();
            Status = ConnectionStatus.Disconnected;
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnected, [SymbolType,
                Owner.Settings.Title, Owner.Type]);
            return;
        }

        // In any other status the REST client is not disposed; a Disabled connection only moves to
        // Disconnected, while pending work and streams are still stopped.
        if (ConnectionStatus.Disabled == Status)
            Status = ConnectionStatus.Disconnected;

        StopPendingWork();
        await CloseStreamsAsync().ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        if (_isDisposed)
            return;

        // _isDisposed is set only at the end, so the check in DisconnectAsync lets this call
        // through, while a repeat DisposeAsync returns at once.
        await DisconnectAsync().ConfigureAwait(false);
        lock (_connectionCtsLock)
        {
            _connectionCts?.Cancel();
            _connectionCts?.Dispose();
            _connectionCts = null;
        }

        StopPendingWork();
        GC.SuppressFinalize(this);
        _isDisposed = true;
    }
}
