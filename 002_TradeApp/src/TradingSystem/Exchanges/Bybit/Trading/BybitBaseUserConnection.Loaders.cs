/*
 * Loads account data for a Bybit user connection over signed REST calls: the wallet for one
 * account type, per-symbol fee rates, API key trading permission, per-symbol daily trades and a
 * server-time latency probe. Errors in each call are caught, logged or converted to notifications,
 * and the call then yields null, false or Unknown instead of throwing. RunAndInitializeSocketAsync
 * ties a loader to socket setup, so the socket starts only after that data has loaded. A callback
 * watches socket subscriptions while connecting and re-sends them or resets the socket.
 */
using EnumsNET;
using Google.Protobuf.WellKnownTypes;
using MessagePack;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bybit.Trading;
internal abstract partial class BybitBaseUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
    /// <summary>
    /// Returns the wallet whose AccountType matches the request; null when the REST service is
    /// missing or disposed, when the call fails, or when no listed wallet matches.
    /// </summary>
    async Task<BybitAccountWalletInfo?> GetAccountAsync(BybitAccountType accountType, CancellationTokenSource? cancellationTokenSource)
    {
        // A null RestService counts the same as a disposed one, so no request is made.
        if (RestService?.IsDisposed ?? true) return null;
        try
        {
            var queryParams = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                {"accountType", accountType.AsString()! }
            };
            // The linked source makes the caller's cancellation also cancel this request, and
            // CancelAfter adds a 120-second ceiling of its own.
            using var cts = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            cts.CancelAfter(TimeSpan.FromSeconds(120));
            var resp = await RestService.SendSignedAsync<BybitRestResponse<BybitRestMaxtrixResponse<BybitAccountWalletInfo>>>("/v5/account/wallet-balance", HttpMethod.Get, SyncDateTime, 45000, cts.Token, queryParams).ConfigureAwait(false);
            // A missing result is thrown as DefaultRestException, so it goes through the same
            // handler as API errors below.
            var account = resp.Result ?? throw new DefaultRestException("Bybit response is missing its result.");
            return account.List.FirstOrDefault(x => x.AccountType == accountType);
        }
        catch (DefaultRestException rex)
        {
            // When the converter returns false, code 10010 publishes the unmatched-IP notification
            // and sets IsUmatchedIp, and any other API error goes to ProcessException.
            if (!BybitExceptionConverter.ProcessRestrictedLocationException(Exchange, rex))
            {
                if (rex.ApiException?.Code == 10010)
                {
                    var s = new NotificationSettings(NotificationType.Both)
                        .WithKBAnchor("BybitExceptionUnmatchedIP", true)
                        .WithExchange(ExchangeType.Bybit);
                    ProgramCore.Notifier.Publish(AppNotification.ExchangeUnmatchedIP, s);
                    IsUmatchedIp = true;
                }
                else rex.ProcessException(ExchangeType, SymbolType, this);
            }     
        }
        catch (Exception ex)
        {
            // Any other failure is logged with owner type, symbol type and settings title and
            // swallowed, so the method returns null.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
        }
        return null;
    }

    /// <summary>
    /// On success FeeRates is replaced as a whole, keyed by symbol with ordinal comparison; on a
    /// null result the previous FeeRates stay and false is returned. ToDictionary throws if two
    /// entries share a symbol.
    /// </summary>
    async Task<bool> LoadFeesRateAsync(CancellationTokenSource? cancellationTokenSource)
    {
        var feeData = await GetFeeRateAsync(BybitCategory, cancellationTokenSource).ConfigureAwait(false);
        if (feeData == null) return false;
        FeeRates = feeData.ToDictionary(x => x.Symbol, StringComparer.Ordinal);
        return true;
    }

    async Task<TradingPermissionType> CheckPermissions(CancellationTokenSource? cancellationTokenSource)
    {
        if (RestService?.IsDisposed ?? true) return TradingPermissionType.Unknown;
        try
        {
            using var cts = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            cts.CancelAfter(TimeSpan.FromSeconds(120));
            var resp = await RestService.SendSignedAsync<BybitRestResponse<BybitAPIKeyInfo>>("/v5/user/query-api", HttpMethod.Get, SyncDateTime, 45000, cts.Token).ConfigureAwait(false);
            var info = resp.Result ?? throw new DefaultRestException("Bybit response is missing its result.");
            // ReadOnly equal to 1 yields Disabled; any other value yields All.
            if (info.ReadOnly == 1)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeNoTradingPermissions, BybitConsts.PermissionsMessageParameters);
                return TradingPermissionType.Disabled;
            }
            return TradingPermissionType.All;
        }
        catch (DefaultRestException rex)
        {
            if (!BybitExceptionConverter.ProcessRestrictedLocationException(Exchange, rex))
                rex.ProcessException(ExchangeType, SymbolType, this, null, null, null, null, out _);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadPermissionsFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
        }
        return TradingPermissionType.Unknown;
    }

    /// <summary>
    /// A null load result throws InitializeException before InitializeSocket runs, so the socket is
    /// only initialized after a successful load.
    /// </summary>
    async Task<T> RunAndInitializeSocketAsync<T>(Func<CancellationTokenSource?, Task<T>> loadFunc, CancellationTokenSource? cancellationTokenSource)
    {
        var t = await loadFunc.Invoke(cancellationTokenSource).ConfigureAwait(false);
        if (t == null)
            throw new InitializeException();
        InitializeSocket();
        return t;
    }

    async Task UpdateDailyTradesAsync(Symbol symbol)
    {
        var respond = await LoadSymbolTradesAsync(symbol).ConfigureAwait(false);
        // A null response or list leaves the account's daily trades untouched.
        if (respond?.List != null)
        {
            var trades = new List<Trade>(respond.List.Length);
            foreach (var item in respond.List)
            {
                // Funding entries are skipped, and entries that ToTrade maps to null are dropped.
                if (item.TradeType == BybitTradeType.Funding)
                    continue;
                var trade = item.ToTrade(Exchange, symbol.Type);
                if (trade != null)
                    trades.Add(trade);
            }
            Owner.Account.UpdateDailyTrades(symbol, trades);
        }
    }

    /// <summary>
    /// Acts only when the state is an ExchangeWebSocket, a socket state exists, the status is
    /// Connecting or Reconnecting, and fewer channels are confirmed than required. At a count of 3
    /// the count becomes 4 and subscriptions are re-sent; the next call then sees 4, unsubscribes
    /// and resets.
    /// </summary>
    async void FeeRateUpdater(object? state)
    {
        // Read once into a local, so the rest of this pass uses one socket state even if the field
        // changes.
        var ws = _socketState;
        if (state is ExchangeWebSocket && ws != null)
        {
            var st = Status;
            if (st is ConnectionStatus.Connecting or ConnectionStatus.Reconnecting)
            {
                if (ws.ConfirmedChannels.Count < ws.RequiredChannels.Count)
                {
                    if (ws.ReconnectionCount > 3)
                    {
                        await this.UnsubscribeSocketAsync().ConfigureAwait(false);
                        this.ResetWebSocket(ws);
                    }
                    else
                    {
                        var count = ++ws.ReconnectionCount;
                        var success = await this.ResendSubscribeSocketAsync(count).ConfigureAwait(false);
                        if (success)
                            ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionResend, new object[] { ExchangeType, count });
                        else
                        {
                            // A failed re-send resets the socket at once instead of waiting for
                            // the retry limit.
                            this.ResetWebSocket(ws);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the elapsed milliseconds of one server-time request, or null when the returned time
    /// is empty.
    /// </summary>
    async Task<long?> GetLatencyAsync()
    {
        var start = DateTime.UtcNow;
        var serverTime = await GetServerTimeAsync(null).ConfigureAwait(false);
        return !serverTime.IsEmpty() ? (long)(DateTime.UtcNow - start).TotalMilliseconds : null;
    }
}
