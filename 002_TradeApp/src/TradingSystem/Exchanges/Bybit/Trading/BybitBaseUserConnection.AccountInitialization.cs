/*
 * Fetches Bybit account data over REST and sets up the private WebSocket user stream for a user
 * connection. Fee-rate and server-time requests each use a cancellation source linked to the
 * caller's and capped at 120 seconds. Server time refreshes the shared SyncDateTime that signed
 * requests carry. GetAccountInfoAndCheckAsync runs LoadStatesAndCheckAsync, which clears the
 * account and reloads wallets, positions and open orders until no reset is requested, then
 * publishes the account and marks the connection authorized. InitializeUserStreamConnectionAsync
 * wraps socket setup in Begin/EndSocketInitialization and wires events and subscriptions before
 * connecting.
 */
using EnumsNET;
using TradeApp.Core;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.TradingSystem.Interfaces;
using static TradeApp.TradingSystem.TradingCore;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Bybit.Trading;

internal abstract partial class BybitBaseUserConnection : IExchangeUserConnectionByType
{
    /// <summary>
    /// Returns the fee-rate list for the category. It returns an empty array for API error 10005,
    /// after logging a permissions notification. It returns null when the REST service is missing
    /// or disposed, or on any other error.
    /// </summary>
    private async Task<BybitFeeRate[]?> GetFeeRateAsync(BybitCategory category, CancellationTokenSource? cancellationTokenSource)
    {
        if (RestService?.IsDisposed ?? true)
            return null;

        try
        {
            Dictionary<string, object> parameters = new(StringComparer.Ordinal)
            {
                { "category", category.AsString() }
            };

            // Linking keeps the caller's cancellation in effect while adding the 120-second cap.
            // The using disposes only this local source, not the caller's.
            using var cancelTokenSource = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            cancelTokenSource.CancelAfter(TimeSpan.FromSeconds(120));

            // The signed request is built with the current SyncDateTime, which GetServerTimeAsync
            // refreshes.
            var feeRateRes = await RestService.SendSignedAsync<BybitRestResponse<BybitRestMaxtrixResponse<BybitFeeRate>>>("/v5/account/fee-rate", HttpMethod.Get, SyncDateTime, 45000, cancelTokenSource.Token, query: parameters).ConfigureAwait(false);
            // A response without Result becomes a DefaultRestException, so it goes through the
            // same handling as API errors below.
            return (feeRateRes.Result ?? throw new DefaultRestException("Bybit response is missing its result.")).List;
        }
        catch (DefaultRestException e)
        {
            // Error 10005 returns an empty array, which callers can tell apart from the null
            // returned for other failures.
            if (e.ApiException?.Code == 10005)
            {
                ProgramCore.LogManager.Logging(AppNotification.LeveragesPermissionDisabledNotification);
                return [];
            }

            // Restricted-location errors are handled by the converter. Every other REST error goes
            // to generic processing, and the method then falls through to return null.
            if (!BybitExceptionConverter.ProcessRestrictedLocationException(Exchange, e))
                e.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadFeeRatesFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, e);
        }

        return null;
    }
    
    /// <summary>
    /// Returns time relation (different of client-server in milliseconds).
    /// </summary>
    public async Task<SyncDateTime> GetServerTimeAsync(CancellationTokenSource? cancellationTokenSource)
    {
        // RestService is read once into a local, so the null/disposed check and the request use
        // the same instance.
        var restClient = RestService;
        if (restClient?.IsDisposed ?? true)
            return SyncDateTime;

        try
        {
            using var cancelTokenSource = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            cancelTokenSource.CancelAfter(TimeSpan.FromSeconds(120));

            var response = await restClient.SendPublicAsync<BybitRestResponse<BybitServerTime>>("/v5/market/time", HttpMethod.Get, cancelTokenSource.Token).ConfigureAwait(false);
            // A missing result leaves the previous SyncDateTime unchanged.
            if (response.Result == null)
                return SyncDateTime;

            // Pairs the converted server timestamp with local UtcNow, taken after the response
            // arrives, so the client-server offset can be derived from the pair.
            SyncDateTime = new SyncDateTime(DateTimeUtility.ConvertNixDateTime(response.Result.TimeNano), DateTime.UtcNow);
        }
        catch (DefaultRestException e)
        {
            if (!BybitExceptionConverter.ProcessRestrictedLocationException(Exchange, e))
                e.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, e);
            // REST errors fall through and return the cached SyncDateTime, but unexpected failures
            // return default.
            return default;
        }

        return SyncDateTime;
    }

    private async Task<bool> GetAccountInfoAndCheckAsync(CancellationTokenSource? cancellationTokenSource)
    {
        // Stops before publishing anything if the load was aborted by an InitializeException.
        if (!await LoadStatesAndCheckAsync(cancellationTokenSource).ConfigureAwait(false)) 
            return false;
        
        // Publishes the freshly loaded account on the bus under a new message id, then restores
        // stored account data for this symbol type.
        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
        
        Owner.Account.RestoreAccountData(Owner, SymbolType);

        // Both flags are set only after a full successful load, and then the "account can't trade"
        // critical error is marked resolved.
        AccountCanTrade = true;
        Authorized = true;
        
        ProgramCore.LogManager.CriticalErrorResolved(AppNotification.UserConnectionByTypeAccountCantTrade);

        return true;
    }
    
    /// <summary>
    /// Load positions, open orders and send to account and check it. 
    /// </summary>
    private async Task<bool> LoadStatesAndCheckAsync(CancellationTokenSource? cancellationTokenSource)
    {
        try
        {
            // Stays true across every retry of the loop, and the finally resets it even when an
            // exception escapes.
            _isSynchronizing = true;

            do
            {
                // Cleared before each pass, so only a reset requested during this pass causes
                // another iteration. The account is emptied each time, so a retry starts from
                // nothing.
                ResetLoadStates = false;
                Owner.Account.ClearAccount(SymbolType);
                try
                {
                    // Wallets, positions and orders are requested one after another through
                    // ExecuteRequestAsync and applied together.
                    var wallets = await ExecuteRequestAsync(a => RequestAccountAsync(a), cancellationTokenSource).ConfigureAwait(false);
                    var positions = await ExecuteRequestAsync(a => LoadPositionsAsync(a), cancellationTokenSource).ConfigureAwait(false);
                    var orders = await ExecuteRequestAsync(a => LoadOpenOrdersAsync(a), cancellationTokenSource).ConfigureAwait(false);

                    // A RestartInitializeException quietly ends this pass, and the loop repeats
                    // only if ResetLoadStates was set.
                    await ApplyAccountDataAsync(positions, cancellationTokenSource, wallets, orders).ConfigureAwait(false);
                }
                catch (RestartInitializeException)
                {
                }
            } while (ResetLoadStates);
        }
        catch (InitializeException)
        {
            // An InitializeException abandons all retries and reports failure.
            return false;
        }
        finally
        {
            _isSynchronizing = false;
        }

        return true;
    }
    
    /// <summary>
    /// Initialize user stream connection if possible.
    /// </summary>
    /// <returns>Returns true if all was successful and false on any error. Throw exception if we should restart authentication process completely.</returns>
    private async Task<bool> InitializeUserStreamConnectionAsync(CancellationTokenSource? cancellationTokenSource)
    {
        var connection = (BybitUserConnection)Owner;
        // When BeginSocketInitialization returns false, nothing is set up and the method still
        // reports success.
        if (!connection.BeginSocketInitialization())
            return true;

        try
        {
            // A socket that is not disconnected is left alone and counted as success; the finally
            // still ends initialization.
            if (connection.PrivateSocketStatus != PrivateSocketStatus.Disconnected)
                return true;

            Dictionary<string, string>? headers = null;
            // Only the Argentina location zone sends an extra site header; other zones pass null
            // headers.
            if (_locationZone == BybitLocationZone.Argentina)
            {
                headers = new Dictionary<string, string>(StringComparer.Ordinal);
                headers.Add("x-site-id", "ARG_BTL");
            }

            SocketUserStream = new(SocketUserStreamResponseTimeout,
                Exchange.Proxy, BybitConsts.GetUserSocketUrl(_locationZone), true, headers: headers);
            
            connection.PrivateSocketStatus = PrivateSocketStatus.InProgress;

            if (SocketUserStream == null)
            {
                connection.PrivateSocketStatus = PrivateSocketStatus.Disconnected;
                return false;
            }

            SocketUserStream.OnMessageReceived += SocketUserStreamOnMessageReceived;
            SocketUserStream.OnReconnected += SocketUserStreamOnReconnected;
            SocketUserStream.OnStatusChanged += SocketUserStreamOnStatusChanged;

            var subscriptionArgs = ExchangeSocketGetSubscriptionInfoForPing();
            var initialRequests = ExchangeSocketGetSubscriptionInfoForData();
            // Ping subscription args are attached with ConfirmationSignInAsync as the callback.
            // The data requests are queued through Subscribe before ConnectAsync runs.
            SocketUserStream.AttachSubscriptionArgs(ConfirmationSignInAsync, subscriptionArgs);

            foreach (var request in initialRequests)
                SocketUserStream.Subscribe(request);

            // The timer is created stopped, with infinite due time and period, so it fires
            // FeeRateUpdater with the socket as state only once something starts it.
            _socketState = new WebSocketState(_userStreamTopics)
            {
                ConfirmationTimer = new Timer(FeeRateUpdater, SocketUserStream, Timeout.Infinite, Timeout.Infinite)
            };

            if (!await SocketUserStream.ConnectAsync(cancellationTokenSource).ConfigureAwait(false))
            {
                // On a failed connection the socket subscriptions are undone and the failure is
                // logged before returning false.
                await UnsubscribeSocketAsync().ConfigureAwait(false);
                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeUserStreamConnectionFailed, new object?[] { SymbolType, Owner.Type, null }, null);
                return false;
            }

            return true;
        }
        finally
        {
            // Runs on every exit from the try block, including its early returns, so the
            // initialization guard is released.
            connection.EndSocketInitialization();
        }
    }
}
