/*
 * Loads the Binance futures account, its open orders and open algo orders over signed REST calls,
 * hands them to the futures setup step, and opens the user-data WebSocket from a listen key.
 * InitializeAsync is the entry point for the REST snapshot, and InitializeStreamAsync needs a
 * successful authorization that leaves a listen key. The shared fields _isInitializing and
 * _needReinitialize let other code see and request a rerun while setup is in progress.
 */
using System.Text.Json;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.TradingSystem.Extensions;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading;

/// <summary>
/// Представляет пользовательское подключение биржи Binance.Futures.
/// </summary>
partial class BinanceFutureUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IAuthorizable, IBusSender
{
    /// <summary>
    /// Rebuilds the account state from a fresh snapshot. It returns (false, false) when an
    /// InitializeException escapes; otherwise it returns success plus the account's CanTrade flag.
    /// </summary>
    public async Task<BinanceInitializationResult> InitializeAsync(CancellationTokenSource? cancellationTokenSource)
    {
        bool isCanUseOrderProcessing = false;
        // Reset in the finally block, so the flag is cleared on success, failure and cancellation
        // alike.
        _isInitializing = true;

        try
        {
            try
            {
                do
                {
                    // Cleared before each pass, so the loop runs again only if something sets it
                    // back to true while this pass is running.
                    _needReinitialize = false;
                    // Wipes the previous state for this symbol type so a repeated pass does not
                    // mix old and new data.
                    Owner.Account.ClearAccount(SymbolType);

                    try
                    {
                        var account = await LoadRequired<BinanceFuturesAccount?>(cancellationTokenSource => LoadAccountInformationAsync(cancellationTokenSource), cancellationTokenSource).ConfigureAwait(false);

                        var openOrders = await LoadRequired(cancellationTokenSource => LoadOpenOrders(cancellationTokenSource), cancellationTokenSource).ConfigureAwait(false);
                        var openAlgoOrders = await LoadRequired(cancellationTokenSource => LoadOpenAlgoOrders(cancellationTokenSource), cancellationTokenSource).ConfigureAwait(false);

                        await InitializeFuturesInternal(account, cancellationTokenSource, openOrders, openAlgoOrders).ConfigureAwait(false);
                        // If the loop ends through the RestartInitializeException path, this line
                        // is skipped for that pass and the value from an earlier pass, or false,
                        // is returned.
                        isCanUseOrderProcessing = account!.CanTrade;

                        account = null;
                        openOrders = null;
                    }
                    catch (RestartInitializeException)
                    {
                        //ignore
                        continue;
                    }
                } while (_needReinitialize);
            }
            catch (InitializeException)
            {
                return new BinanceInitializationResult(false, false);
            }

            return new BinanceInitializationResult(true, isCanUseOrderProcessing);
        }
        finally
        {
            _isInitializing = false;
        }
    }

    public async Task<bool> InitializeStreamAsync(CancellationTokenSource? cancellationTokenSource)
    {
        // An existing handler counts as success, so repeated calls do not open a second socket.
        if (_futureUserHandler != null)
            return true;


        if (!await AuthorizeAsync().ConfigureAwait(false))
            return false;

        if (_listenKey == null)
        {
            LogManager.Logging(AppNotification.UserConnectionByTypeListenKeyNotObtained, new object[] { Owner.Type, SymbolType, Owner.Settings.Title });
            return false;
        }

        string url = BinanceConsts.FuturesDefaultUserStreamUrl + _listenKey.Key;

        _futureUserHandler = new ExchangeWebSocket(Timeout, Exchange.Proxy, url, true, 0);
        if (_futureUserHandler == null)
            return false;

        // Handlers are attached before ConnectAsync so that no early message or status change is
        // missed.
        _futureUserHandler.OnMessageReceived += SocketOnMessageReceived;
        _futureUserHandler.OnStatusChanged += ProcessStreamConnection_ConnectionStateChanged;
        _futureUserHandler.OnReconnected += ProcessStreamConnection_OnReconnectionHappened;

        var periodArgs = CreatePeriodicPingArgs();
        _futureUserHandler.AttachSubscriptionArgs(null, periodArgs);

        if (!await _futureUserHandler.ConnectAsync(cancellationTokenSource).ConfigureAwait(false))
        {
            // A failed connect releases the socket instead of keeping a handler that is not
            // connected.
            await DisposeUserSocketAsync().ConfigureAwait(false);
            LogManager.Logging(AppNotification.UserConnectionByTypeUserStreamConnectionFailed, new object[] { SymbolType, Owner.Type, _listenKey });
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns null when the REST service is missing or disposed, or when the request fails. A
    /// cancellation from the caller is also logged and turned into null here, unlike in
    /// LoadAdlQuantiles.
    /// </summary>
    private async Task<BinanceFuturesAccount?> LoadAccountInformationAsync(CancellationTokenSource? cancellationTokenSource)
    {
        if (_restService?.IsDisposed ?? true)
        {
            LogManager.Logging(AppNotification.RestServiceDisposed, "Binance.Futures.LoadAccount");
            return null;
        }

        try
        {
            using CancellationTokenSource cts = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            // The request ends at the caller's cancellation or after 120 seconds, whichever comes
            // first.
            cts.CancelAfter(TimeSpan.FromSeconds(120));

            return await _restService.SendSignedAsync<BinanceFuturesAccount>("/fapi/v2/account", HttpMethod.Get, SyncDateTime, BinanceRestService.DefaultRecvWindow, cts.Token).ConfigureAwait(false);
        }
        catch (DefaultRestException restException)
        {
            restException.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, ex);
        }

        return null;
    }

    /// <summary>
    /// A false result means the account could not be loaded. Trading is allowed only when the
    /// exchange flag and the stored permission for this symbol type are both true.
    /// </summary>
    private async Task<bool> UpdateAccountCanTradeAsync(CancellationTokenSource? cancellationTokenSource)
    {
        var account = await LoadAccountInformationAsync(cancellationTokenSource).ConfigureAwait(false);
        if (account == null)
            return false;

        AccountCanTrade = account.CanTrade && Owner.Account.Permissions.HasPermission(SymbolType);

        return true;
    }

    private async Task<BinanceAdlRank[]?> LoadAdlQuantiles(CancellationTokenSource? cancellationTokenSource)
    {
        if (_restService?.IsDisposed ?? true)
        {
            LogManager.Logging(AppNotification.RestServiceDisposed, "Binance.Futures.LoadAdlQuantiles");
            return null;
        }

        try
        {
            // Sets the type on the shared REST service before the signed call, which changes it
            // for any later request on that service.
            _restService.Type = global::Braroro.Enums.SymbolType.Future;
            using CancellationTokenSource cts = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            cts.CancelAfter(TimeSpan.FromSeconds(15));

            return await _restService.SendSignedAsync<BinanceAdlRank[]>("/fapi/v1/adlQuantile", HttpMethod.Get, SyncDateTime, BinanceRestService.DefaultRecvWindow, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellationTokenSource?.IsCancellationRequested != true)
        {
            return null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.ExchangeLoadPositionsFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, ex);
        }

        return null;
    }
}
