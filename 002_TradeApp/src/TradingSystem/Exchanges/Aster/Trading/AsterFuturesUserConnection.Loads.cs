/*
 * Loads account data for an Aster futures user connection over signed REST GET calls: ADL
 * quantiles, open orders, leverage brackets and user trades. Each loader first checks that the
 * shared baseService exists and is not disposed. It then sends its request with SyncDateTime and
 * the default receive window, under a token source that combines the caller's token with the
 * loader's own timeout. Errors are logged or passed to the REST exception handler, and the loader
 * returns null or false. LoadAccount rebuilds riskTiersBySymbol and pushes each symbol's top
 * leverage into the owner's account, and WorkWithLoad turns a null loader result into an
 * InitializeException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Mappers;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Aster.Trading;

internal partial class AsterFuturesUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IAuthorizable, IBusSender
{
    /// <summary>
    /// Uses a 15-second timeout, shorter than the 120 seconds of the other loaders, and treats
    /// cancellation in a different way from them.
    /// </summary>
    public async Task<AsterAdlRank[]?> LoadAdlQuantiles(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (baseService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Aster.Futures.LoadAdlQuantiles");
            return null;
        }

        // If only the 15-second timeout fires, the filtered catch returns null. If the caller's
        // own source was cancelled, the exception is rethrown. Any other exception is logged and
        // the method returns null.
        try
        {
            // The linked source cancels on either the caller's token or the local timeout. The
            // using disposes it once the awaited request finishes.
            using var cts = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            return await baseService.SendSignedAsync<AsterAdlRank[]?>("/fapi/v3/adlQuantile", HttpMethod.Get, SyncDateTime, AsterBaseRestService.DefaultRecvWindow, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellationTokenSource?.IsCancellationRequested != true) { return null; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadPositionsFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex); }

        return null;
    }

    /// <summary>
    /// A DefaultRestException goes to ProcessException together with this connection, while any
    /// other error, a timeout included, is only logged. In both cases the method returns null.
    /// </summary>
    public async Task<AsterFuturesOrder[]?> LoadOpenOrders(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (baseService?.IsDisposed ?? true) { ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Aster.Futures.LoadOpenOrders"); return null; }

        try
        {
            using var cts = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            cts.CancelAfter(TimeSpan.FromSeconds(120));
#pragma warning disable CA2000 // Удалить вызовы объектов, если значение больше не требуется
            return await baseService.SendSignedAsync<AsterFuturesOrder[]?>("/fapi/v3/openOrders", HttpMethod.Get, SyncDateTime, AsterBaseRestService.DefaultRecvWindow, cts.Token).ConfigureAwait(false);
#pragma warning restore CA2000 // Удалить вызовы объектов, если значение больше не требуется
        }
        catch (DefaultRestException exceptionRest) { exceptionRest.ProcessException(this.ExchangeType, SymbolType, this); }
        catch (Exception ex) { ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex); }

        return default;
    }

    #region Futures specifications

    #region Leverage 

    /// <summary>
    /// Fetches leverage brackets, not balances. It returns true only after a non-empty bracket list
    /// has been stored per symbol and applied to the account.
    /// </summary>
    public async Task<bool> LoadAccount(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (baseService?.IsDisposed ?? true) { ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Aster.Futures.LoadAccount"); return false; }

        try
        {
            using var cts = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            cts.CancelAfter(TimeSpan.FromSeconds(120));
            // An empty or missing bracket list returns false before riskTiersBySymbol is cleared,
            // so the previously loaded tiers stay in place.
            if (await baseService.SendSignedAsync<AsterFuturesRiskTiers[]?>("/fapi/v3/leverageBracket", HttpMethod.Get, SyncDateTime, AsterBaseRestService.DefaultRecvWindow, cts.Token).ConfigureAwait(false) is not { } riskArray || riskArray.Length == 0) return false;

            // The map is cleared before it is rebuilt, so symbols absent from the new response
            // lose their tiers. An exception later in the loop leaves the map partly filled, and
            // the method then returns false.
            riskTiersBySymbol.Clear();

            foreach (var item in riskArray)
            {
                // Entries whose symbol is not found in storage as a future are skipped.
                var sym = Exchange.SymbolStorage[item.Symbol, global::Braroro.Enums.SymbolType.Future];
                if (sym != null)
                {
                    if (!riskTiersBySymbol.TryGetValue(sym, out var sortedBrackets))
                    {
                        //Для каждого символа лежат свои тиры - сортированный набор конкретных плечей, который нужно сохранить
                        sortedBrackets = new SortedDictionary<decimal, AsterFuturesRiskTier>();
                        riskTiersBySymbol.Add(sym, sortedBrackets);
                    }

                    // Tiers are keyed by MaxLeverage. A repeated value for one symbol makes
                    // SortedDictionary.Add throw, which the general catch logs before returning
                    // false.
                    foreach (var tier in item.Brackets) sortedBrackets.Add(tier.MaxLeverage, tier);

                    // The keys sort in ascending order, so Last is the highest MaxLeverage. For
                    // example, brackets of 20, 50 and 125 set 125 as the limit. The current
                    // leverage is kept, or 1 is used if none is set.
                    Owner.Account.AddOrUpdateLeverage(sym, null, sortedBrackets.Keys.Last(), Owner.Account.GetCurrentLeverage(sym) ?? 1, false, LeverageSetupType.User);
                }
            }

            return true;
        }
        catch (DefaultRestException exceptionRest) { exceptionRest.ProcessException(this.ExchangeType, SymbolType, this); }
        catch (Exception ex) { ProgramCore.LogManager.Logging(AppNotification.ExchangeLeverageException, [Owner.Type, SymbolType, Owner.Settings.Title], ex); }

        return false;
    }

    #endregion

    public async Task<AsterUserTrade[]?> LoadTrades(Symbol symbol, long? endTime = null, CancellationTokenSource? cancellationTokenSource = null)
    {
        if (baseService?.IsDisposed ?? true) { ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Aster.Futures.LoadTrades"); return null; }

        try
        {
            // The parameter names are matched case-insensitively, and endTime is added only when
            // the caller supplies it.
            var dict = new Dictionary<string, object>(2, StringComparer.OrdinalIgnoreCase) { { "symbol", symbol.Name } };
            if (endTime.HasValue) dict.Add("endTime", endTime);
            using var cts = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            cts.CancelAfter(TimeSpan.FromSeconds(120));
#pragma warning disable CA2000 // Удалить вызовы объектов, если значение больше не требуется
            return await baseService.SendSignedAsync<AsterUserTrade[]?>("/fapi/v3/userTrades", HttpMethod.Get, SyncDateTime, AsterBaseRestService.DefaultRecvWindow, cts.Token, dict).ConfigureAwait(false);
#pragma warning restore CA2000 // Удалить вызовы объектов, если значение больше не требуется
        }
        catch (DefaultRestException exceptionRest) { exceptionRest.ProcessException(this.ExchangeType, SymbolType, this); }
        catch (Exception ex) { ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTradesFailed, [symbol.Name, Owner.Type, SymbolType, Owner.Settings.Title], ex); }

        return null;
    }

    /// <summary>
    /// Loads the symbol's trades with no endTime and no caller cancellation. A null result, from an
    /// error or a disposed service, leaves the account untouched. Trades that the mapper cannot
    /// convert are dropped, and an empty list is still passed to UpdateDailyTrades.
    /// </summary>
    public async Task LoadAndUpdateTrades(Symbol symbol)
    {
        var trades = await LoadTrades(symbol).ConfigureAwait(false);
        if (trades == null) return;
        var tradesArr = new List<Trade>(trades.Length);
        foreach (var orderItem in trades)
            if (AsterTradeMapper.ToTrade(orderItem, Exchange, symbol.Type) is { } trade)
                tradesArr.Add(trade);
        Owner.Account.UpdateDailyTrades(symbol, tradesArr);
    }
    #endregion

    #region Template methods

    /// <summary>
    /// Passes the caller's source, which may be null, straight to loadFunc. For a value type such
    /// as bool the null check never fires, so false from LoadAccount passes through.
    /// ThrowIfRestartInitialize runs only after the load completes.
    /// </summary>
    async Task<T> WorkWithLoad<T>(Func<CancellationTokenSource, Task<T>> loadFunc, CancellationTokenSource? cancellationTokenSource = null)
    {
        var result = await loadFunc(cancellationTokenSource!).ConfigureAwait(false);
        if (result == null) throw new InitializeException();

        ThrowIfRestartInitialize();
        return result;
    }
    #endregion
}
