/*
 * Connects the Aster futures user data stream and loads the account state over REST when
 * initializing. ConnectUserStreamAsync authorizes to get a listen key and opens a websocket on it.
 * It wires message, status and reconnect handlers and attaches periodic keep-alive arguments
 * before connecting. InitializeAccountAsync runs LoadAccountStateAsync, which clears the account
 * for this symbol type and reloads the account and open orders, repeating the pass while
 * _restartInitialization is true. It then publishes the account on the bus and records whether
 * trading is allowed. The REST helpers share baseService, the SyncDateTime property and a pattern
 * of linked cancellation with a 120000 ms timeout.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
#nullable enable
namespace TradeApp.TradingSystem.Exchanges.Aster.Trading;

internal partial class AsterFuturesUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IAuthorizable, IBusSender
{
    private async Task<bool> ConnectUserStreamAsync(CancellationTokenSource? cancellationTokenSource)
    {
        // An existing socket counts as connected, so a repeat call neither reauthorizes nor builds
        // a new socket.
        if (this.socket != null)
        {
            return true;
        }

        bool authorized = await AuthorizeAsync().ConfigureAwait(continueOnCapturedContext: false);
        if (!authorized)
        {
            return false;
        }

        // The socket URL is built from listenKey.Key, so a null key after a successful
        // authorization is logged and ends the attempt.
        if (listenKey == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeListenKeyNotObtained, new object[3]
            {
                Owner.Type,
                SymbolType,
                Owner.Settings.Title
            });
            return false;
        }

        // For a key K the address becomes DefaultFuturesSocketUrl followed by "/ws/K".
        string socketUrlAddress = AsterConsts.DefaultFuturesSocketUrl + "/ws/" + listenKey.Key;
        this.socket = new ExchangeWebSocket(_socketTimeout, Exchange.Proxy, socketUrlAddress);
        if (this.socket == null)
        {
            return false;
        }

        ExchangeWebSocket socket = this.socket;
        socket.OnMessageReceived += HandleUserData;
        socket.OnStatusChanged += CB_ExchangeWebSocket_StatusChanged;
        socket.OnReconnected += CB_ExchangeWebSocket_ConnectionIssueChanged;
        // The keep-alive arguments are attached before ConnectAsync, so they are already in place
        // when the connection opens.
        PeriodicSocketSubscriptionArgs subscriptionArgs = GetKeepUserSocketAliveParams();
        socket.AttachSubscriptionArgs(null, subscriptionArgs);
        bool num = await socket.ConnectAsync(cancellationTokenSource).ConfigureAwait(continueOnCapturedContext: false);
        if (!num)
        {
            // The socket field is already assigned, and the guard at the top returns true for any
            // non-null socket, so a failed socket is closed before returning false.
            await CloseUserWebSocket().ConfigureAwait(continueOnCapturedContext: false);
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeUserStreamConnectionFailed, new object[3]
            {
                SymbolType,
                Owner.Type,
                listenKey
            });
            return false;
        }

        return num;
    }

    private async Task<AsterInitializationResult> LoadAccountStateAsync(CancellationTokenSource? cancellationTokenSource)
    {
        bool flag = false;
        // The flag covers every pass, restarts included, and the finally block resets it even when
        // an InitializeException ends the loop.
        _isInitializing = true;
        try
        {
            do
            {
                // The restart flag is reset at the start of each pass; if it becomes true during
                // the pass, the do-while runs again.
                _restartInitialization = false;
                // Each pass starts from a cleared account for this symbol type, so a restarted
                // pass does not mix with data from an interrupted one.
                Owner.Account.ClearAccount(SymbolType);
                try
                {
                    // A RestartInitializeException from these loads is swallowed by the inner
                    // catch and leaves the decision to the loop condition. An InitializeException
                    // escapes to the outer catch and yields Result false.
                    AsterFuturesAccount asterFuturesAccount = await LoadWithRestartCheckAsync<AsterFuturesAccount>(LoadAccountAsync, cancellationTokenSource).ConfigureAwait(continueOnCapturedContext: false);
                    AsterFuturesOrder[] asterFuturesOrders = await LoadWithRestartCheckAsync<AsterFuturesOrder[]?>(LoadOpenOrders, cancellationTokenSource).ConfigureAwait(continueOnCapturedContext: false);
                    await InitializeAccountSettingsSafeAsync(asterFuturesAccount, asterFuturesOrders!, cancellationTokenSource).ConfigureAwait(continueOnCapturedContext: false);
                    // flag keeps CanTrade from the last pass that reached this line. If a pass is
                    // cut short by RestartInitializeException and no restart is requested, the
                    // loop ends with the earlier value, or false if no pass completed, and the
                    // result is still true.
                    flag = asterFuturesAccount.CanTrade;
                }
                catch (RestartInitializeException)
                {
                }
            }
            while (_restartInitialization);
        }
        catch (InitializeException)
        {
            return new AsterInitializationResult(Result: false, CanTrade: false);
        }
        finally
        {
            _isInitializing = false;
        }

        return new AsterInitializationResult(Result: true, flag);
    }

    public async Task<bool> InitializeAccountAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        AsterInitializationResult initializationResult = await LoadAccountStateAsync(cancellationTokenSource).ConfigureAwait(continueOnCapturedContext: false);
        if (!initializationResult.Result)
        {
            return false;
        }

        // The account is published on the bus before its data is restored and before
        // AccountCanTrade is set.
        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
        Owner.Account.RestoreAccountData(Owner, SymbolType.Future);
        AccountCanTrade = initializationResult.CanTrade;
        // A non-trading account raises a toast notification and a log entry, but initialization
        // still counts as successful.
        if (!initializationResult.CanTrade)
        {
            NotificationSettings notificationSettings = new NotificationSettings(NotificationType.Toast).WithExchange(Owner.Type);
            ProgramCore.Notifier.Publish(AppNotification.UserConnectionByTypeAccountDisabledByBalanceFutures, notificationSettings, new object[1] { Owner.Settings.Title });
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeAccountDisabledByBalanceFutures, new object[3]
            {
                SymbolType,
                Owner.Type,
                Owner.Settings.Title
            });
        }

        // When trading is allowed, the critical error for an account that cannot trade is marked
        // resolved.
        if (AccountCanTrade)
        {
            ProgramCore.LogManager.CriticalErrorResolved(AppNotification.UserConnectionByTypeAccountCantTrade);
        }

        // The flag is cleared only on success; an early false return leaves
        // _initializationRequired as it was.
        _initializationRequired = false;
        return true;
    }

    /// <summary>
    /// Only AccountCanTrade is refreshed; a failed load returns false and keeps the previous value.
    /// </summary>
    private async Task<bool> RefreshAccountCanTradeAsync(CancellationTokenSource? cancellationTokenSource)
    {
        AsterFuturesAccount? asterFuturesAccount = await LoadAccountAsync(cancellationTokenSource).ConfigureAwait(continueOnCapturedContext: false);
        if (asterFuturesAccount == null)
        {
            return false;
        }

        AccountCanTrade = asterFuturesAccount.CanTrade;
        return true;
    }

    private async Task<SyncDateTime> SyncServerTimeAsync(CancellationTokenSource? cancellationTokenSource)
    {
        // A missing or disposed REST service returns a default SyncDateTime without sending a
        // request.
        if (baseService?.IsDisposed ?? true)
        {
            return default(SyncDateTime);
        }

        // The linked source lets either the caller's token or the 120000 ms (two-minute) timeout
        // set below cancel the request. A fresh source is used when no caller source is given.
        CancellationTokenSource cancellationTokenSource2 = ((cancellationTokenSource == null) ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token));
        try
        {
            cancellationTokenSource2.CancelAfter(120000);
            AsterServerTime asterServerTime = await baseService!.SendPublicAsync<AsterServerTime>("/fapi/v3/time", HttpMethod.Get, cancellationTokenSource2.Token).ConfigureAwait(continueOnCapturedContext: false);
            // Server time is paired with local UtcNow and stored in SyncDateTime, which the signed
            // account and ADL requests pass on.
            SyncDateTime = new SyncDateTime(asterServerTime.ServerTime, DateTime.UtcNow, 0);
            return SyncDateTime;
        }
        catch (DefaultRestException ex)
        {
            // REST errors go through ProcessException and then fall through to the default return,
            // leaving the SyncDateTime property unchanged.
            ex.ProcessException(ExchangeType, SymbolType, this, null, null, null, null, out _);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, new object[3]
            {
                Owner.Type,
                SymbolType,
                Owner.Settings.Title
            }, exception);
        }
        finally
        {
            cancellationTokenSource2?.Dispose();
        }

        return default(SyncDateTime);
    }

    private async Task<AsterFuturesAccount?> LoadAccountAsync(CancellationTokenSource? cancellationTokenSource)
    {
        if (baseService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Aster.Futures.LoadAccount");
            return null;
        }

        try
        {
            // Same cancellation pattern as the time sync: caller cancellation or the 120000 ms
            // timeout, whichever comes first.
            CancellationTokenSource cancellationTokenSource2 = ((cancellationTokenSource == null) ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token));
            try
            {
                cancellationTokenSource2.CancelAfter(120000);
                // The signed request relies on the SyncDateTime from the last successful
                // SyncServerTimeAsync.
                return await baseService!.SendSignedAsync<AsterFuturesAccount>("/fapi/v3/account", HttpMethod.Get, SyncDateTime, 45000, cancellationTokenSource2.Token).ConfigureAwait(continueOnCapturedContext: false);
            }
            finally
            {
                cancellationTokenSource2?.Dispose();
            }
        }
        catch (DefaultRestException ex)
        {
            // After handling, both failure paths fall through to return null, which callers treat
            // as a failed load.
            ex.ProcessException(ExchangeType, SymbolType, this, null, null, null, null);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, new object[3]
            {
                Owner.Type,
                SymbolType,
                Owner.Settings.Title
            }, exception);
        }

        return null;
    }

    private async Task<AsterAdlRank[]?> LoadAdlRanksAsync(CancellationTokenSource? cancellationTokenSource)
    {
        if (baseService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Aster.Futures.LoadAccount");
            return null;
        }

        try
        {
            // Linked to the caller's token when one is given, otherwise standalone, with the same
            // 120000 ms limit.
            CancellationTokenSource linkedTokenSource = ((cancellationTokenSource != null) ? CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token) : new CancellationTokenSource());
            try
            {
                linkedTokenSource.CancelAfter(120000);
                return await baseService!.SendSignedAsync<AsterAdlRank[]>("/fapi/v1/adlQuantile", HttpMethod.Get, SyncDateTime, 45000, linkedTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);
            }
            finally
            {
                linkedTokenSource?.Dispose();
            }
        }
        catch (DefaultRestException exchangeException)
        {
            exchangeException.ProcessException(ExchangeType, SymbolType, this, null, null, null, null);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, new object[3]
            {
                Exchange.Type,
                SymbolType,
                Owner.Settings.Title
            }, e);
        }
        // Null is returned for a disposed service and for any failed request alike.
        return null;
    }
}
