/*
 * Loads a spot account's data over the exchange REST API: open orders, whether the account can
 * trade, API key permissions and one symbol's trades. Each loader returns null or Unknown rather
 * than throwing when the REST service is null or disposed, or when a request fails. REST errors go
 * to ProcessException and any other error is logged. LoadTradesFromRestApiAsync builds on
 * LoadMyTradesAsync and hands mapped trades to the owner's account, while LoadFromCacheAndApiAsync
 * turns a null result from a loader into an InitializeException.
 */
using CommunityToolkit.HighPerformance.Buffers;
using Microsoft.EntityFrameworkCore;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading;

internal partial class BinanceSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
    public async Task<BinanceSpotOrder[]?> LoadOpenOrdersAsync(CancellationTokenSource? cancellationTokenSource) {
        // The check is true both when the service is null (null != false) and when it is disposed,
        // so one condition covers both.
        if (_binanceRestService?.IsDisposed != false) return null;
        try {
            // Linking keeps the caller's cancellation in effect, while the 120-second timeout
            // below cancels only this local source and leaves the caller's source untouched.
            using var localCts = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            localCts.CancelAfter(TimeSpan.FromSeconds(120));
            return await _binanceRestService.SendSignedAsync<BinanceSpotOrder[]>("/api/v3/openOrders", HttpMethod.Get, SyncDateTime, BinanceRestService.DefaultRecvWindow, localCts.Token).ConfigureAwait(false);
        }
        catch (DefaultRestException e) { e.ProcessException(ExchangeType, SymbolType, this); }
        catch (Exception e) { ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed, [Owner.Type, SymbolType, Owner.Settings.Title], e); }
        // This is reached only after a caught failure, so null here means the orders could not be
        // loaded.
        return null;
    }
    protected async Task<bool> LoadAccountAsync(CancellationTokenSource? cancellationTokenSource) {
        var source = await GetRestAccountInformationAsync(cancellationTokenSource).ConfigureAwait(false);
        if (source == null) return false;
        // Trading is allowed only if the exchange reports CanTrade and the owner's stored
        // permissions include this symbol type; CanTrade true with that permission missing gives
        // false. Returning true means data arrived, not that trading is allowed.
        AccountCanTrade = source.CanTrade && Owner.Account.Permissions.HasPermission(SymbolType);
        return true;
    }
    public async Task<TradingPermissionType> LoadAccountPermissionsAsync(CancellationTokenSource? cancellationTokenSource) {
        if (_binanceRestService?.IsDisposed != false) return TradingPermissionType.Unknown;
        try {
            using var localCts = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            localCts.CancelAfter(TimeSpan.FromSeconds(120));
            var restSource = await _binanceRestService.SendSignedAsync<BinanceAPIKeyPermissions>("/sapi/v1/account/apiRestrictions", HttpMethod.Get, SyncDateTime, BinanceRestService.DefaultRecvWindow, localCts.Token).ConfigureAwait(false);
            // The spot/margin and futures flags are folded into a single TradingPermissionType.
            return TradingPermissionExtension.GetPermissions(restSource.EnableSpotAndMarginTrading, restSource.EnableFutures);
        }
        catch (DefaultRestException e) { e.ProcessException(ExchangeType, SymbolType, this, null, null, null, null, out _); }
        catch (Exception e) { ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadPermissionsFailed, [Owner.Type, SymbolType, Owner.Settings.Title], e); }
        // Unknown marks a failed or skipped load, as distinct from a permission set that was
        // actually read.
        return TradingPermissionType.Unknown;
    }
    private async Task<T> LoadFromCacheAndApiAsync<T>(Func<CancellationTokenSource?, Task<T>> loadFunc, CancellationTokenSource? cancellationTokenSource) {
        // A null result becomes an InitializeException, and the reload check below runs only after
        // the load completes.
        var item = await loadFunc(cancellationTokenSource).ConfigureAwait(false) ?? throw new InitializeException();
        ThrowRestartInitializeExceptionIfReloaded();
        return item;
    }
    public async Task<BinanceSpotUserTrade[]?> LoadMyTradesAsync(Symbol symbol) {
        if (_binanceRestService?.IsDisposed != false) return null;
        try {
            // Only the symbol name is sent, so trades are loaded for one symbol per call.
            var query = new Dictionary<string, object>(StringComparer.Ordinal) { { "symbol", symbol.Name } };
            // No caller token is accepted here, so the fixed 120-second timeout is the only way
            // this request is cancelled.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            return await _binanceRestService.SendSignedAsync<BinanceSpotUserTrade[]>("/api/v3/myTrades", HttpMethod.Get, SyncDateTime, BinanceRestService.DefaultRecvWindow, cts.Token, query).ConfigureAwait(false);
        }
        catch (DefaultRestException e) { e.ProcessException(ExchangeType, SymbolType, this); }
        catch (Exception e) { ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTradesFailed, [symbol.Name, Owner.Type, SymbolType, Owner.Settings.Title], e); }
        return null;
    }
    public async Task LoadTradesFromRestApiAsync(Symbol symbol) {
        var response = await LoadMyTradesAsync(symbol).ConfigureAwait(false);
        // A failed load leaves the account's daily trades unchanged.
        if (response == null) return;
        var trades = new List<Trade>(response.Length);
        foreach (var trade in response) {
            // The mapper can return null, and those entries are dropped, so the list may end up
            // shorter than the response.
            var t = BinanceTradeMapper.ToTrade(trade, Exchange, symbol.Type);
            if (t != null) trades.Add(t);
        }
        // An empty but successful response still calls the update, this time with an empty list.
        Owner.Account.UpdateDailyTrades(symbol, trades);
    }
}
