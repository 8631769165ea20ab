/*
 * Loads a Kucoin futures account's open orders, open stop orders, open positions and per-symbol
 * risk tiers over signed REST GET requests. The order and position loaders return null when the
 * REST service is missing or disposed. Each of their requests links the caller's cancellation to a
 * 120-second timeout. A DefaultRestException is passed to ProcessException, and any other
 * exception is logged; both cases end in a null result. Positions for USDT and USDC are requested
 * concurrently and merged. Risk tiers fill a shared per-symbol cache, update the account's maximum
 * leverage and notify DomViewModel listeners.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;
using TradeApp.TradingSystem.Messages;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Core.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.Trading;

internal sealed partial class KucoinFuturesUserConnection : KucoinBaseUserConnection
{
    /// <summary>
    /// Pages through active orders and accumulates them; an exception on any page discards the
    /// pages already collected and yields null.
    /// </summary>
    private async Task<List<KucoinFuturesOrder>?> LoadOpenOrders(CancellationTokenSource? cancellationTokenSource)
    {
        if (RestService is null or { IsDisposed: true })
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Kucoin.Futures.LoadOpenOrders");
            return null;
        }

        try
        {
            // Kept in milliseconds; dividing by 1000 turns it into 120 seconds for CancelAfter.
            const long timeout = 120_000L;
            var currentPage = 1;
            var orderList = new List<KucoinFuturesOrder>();

            var requestParameters = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "status", "active" },
                { "pageSize", 1000 },
                { "currentPage", currentPage }
            };

            while (true)
            {
                // A fresh source per page gives every page its own 120-second window, and the
                // using disposes it at the end of the iteration; with no caller source only the
                // timeout can cancel.
                using var linkedOrderCT = cancellationTokenSource is null
                    ? new CancellationTokenSource()
                    : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                linkedOrderCT.CancelAfter(TimeSpan.FromSeconds(timeout / 1000));

                var response = await RestService.SendSignedAsync<KucoinRestResponse<KucoinRestDataList<KucoinFuturesOrder>>>("/api/v1/orders",
                    HttpMethod.Get,
                    SyncDateTime,
                    45_000,
                    linkedOrderCT.Token,
                    requestParameters).ConfigureAwait(false);

                // A missing or empty page ends paging and returns whatever earlier pages gathered,
                // which may be an empty list.
                if (response.Data?.Items is null or { Length: 0 })
                {
                    break;
                }

                orderList.AddRange(response.Data.Items);
                // With TotalPage 3, pages 1, 2 and 3 are requested, and after page 3 the check 3
                // >= 3 stops the loop.
                if (currentPage >= response.Data.TotalPage)
                {
                    break;
                }

                // Only the page number is overwritten, so the other parameters carry over to every
                // request.
                requestParameters["currentPage"] = ++currentPage;
            }

            return orderList;
        }
        catch (DefaultRestException ex)
        {
            // After the exception is processed, control falls through to the null return.
            ex.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed, [Owner.Type, SymbolType, Owner.Settings.Title], e);
        }

        return null;
    }

    /// <summary>
    /// Follows the same paging steps as LoadOpenOrders against the stop-order endpoint.
    /// </summary>
    private async Task<List<KucoinFuturesOrder>?> LoadOpenStopOrders(CancellationTokenSource? cancellationTokenSource)
    {
        if (RestService is null or { IsDisposed: true })
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Kucoin.Futures.LoadOpenStopOrders");
            return null;
        }

        try
        {
            const long timeout = 120_000L;
            var currentPage = 1;
            var orderList = new List<KucoinFuturesOrder>();

            // Unlike the open-order request, no status filter is sent.
            var requestParameters = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "pageSize", 1000 },
                { "currentPage", currentPage }
            };

            while (true)
            {
                using var linkedOrderCT = cancellationTokenSource is null
                    ? new CancellationTokenSource()
                    : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                linkedOrderCT.CancelAfter(TimeSpan.FromSeconds(timeout / 1000));

                var response = await RestService.SendSignedAsync<KucoinRestResponse<KucoinRestDataList<KucoinFuturesOrder>>>("/api/v1/stopOrders",
                    HttpMethod.Get,
                    SyncDateTime,
                    45_000,
                    linkedOrderCT.Token,
                    requestParameters).ConfigureAwait(false);

                if (response.Data?.Items is null or { Length: 0 })
                {
                    break;
                }

                orderList.AddRange(response.Data.Items);
                if (currentPage >= response.Data.TotalPage)
                {
                    break;
                }

                requestParameters["currentPage"] = ++currentPage;
            }

            return orderList;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception e)
        {
            // Failures are logged under the same notification as open-order failures.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed, [Owner.Type, SymbolType, Owner.Settings.Title], e);
        }
        return null;
    }

    /// <summary>
    /// Fetches positions for one settlement currency in a single unpaged request.
    /// </summary>
    private async Task<KucoinFuturesPosition[]?> LoadOpenPositions(string kucoinCurrency, CancellationTokenSource? cancellationTokenSource)
    {
        if (RestService is null or { IsDisposed: true })
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Kucoin.Futures.LoadOpenPositions.{kucoinCurrency}");
            return null;
        }

        try
        {
            const long timeout = 120_000L;
            var requestParameters = new Dictionary<string, object>(StringComparer.Ordinal) { { "currency", kucoinCurrency } };

            using var linkedOrderCT = cancellationTokenSource is null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            linkedOrderCT.CancelAfter(TimeSpan.FromSeconds(timeout / 1000));

            var response = await RestService.SendSignedAsync<KucoinRestResponse<KucoinFuturesPosition[]>>("/api/v1/positions",
                HttpMethod.Get,
                SyncDateTime,
                45_000,
                linkedOrderCT.Token,
                requestParameters).ConfigureAwait(false);

            // A response without data also yields null, which the combining overload treats as a
            // failure.
            return response.Data;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, [Owner.Type, SymbolType, Owner.Settings.Title], e);
        }
        return null;
    }

    /// <summary>
    /// Both currency requests start before the await, so they run concurrently.
    /// </summary>
    private async Task<List<KucoinFuturesPosition>?> LoadOpenPositions(CancellationTokenSource? cancellationTokenSource)
    {
        var tasks = new List<Task<KucoinFuturesPosition[]?>>(2)
        {
            LoadOpenPositions("USDT", cancellationTokenSource),
            LoadOpenPositions("USDC", cancellationTokenSource),
        };

        var result = await Task.WhenAll(tasks).ConfigureAwait(false);
        var positionList = new List<KucoinFuturesPosition>();
        foreach (var par in result)
        {
            // If either currency returns null, the whole result is null even when the other
            // succeeded, so callers never receive a partial position list.
            if (par is null)
            {
                return null;
            }
            positionList.AddRange(par);
        }

        return positionList;
    }

    /// <summary>
    /// Risk tiers are loaded through the cached symbol-data path.
    /// </summary>
    public override Task<bool> LoadRiskTiersAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null)
        => RequestSymbolData(symbol, cancellationTokenSource);

    private async Task<bool> RequestSymbolData(Symbol symbol, CancellationTokenSource? cancellationTokenSource)
    {
        // A cached entry counts as fresh when IsExpired reports false for a 300,000 ms (5-minute)
        // window; a fresh entry skips the request entirely.
        if (s_riskLimitCache.TryGetValue(symbol, out var item) && !item.IsExpired((long)TimeSpan.FromMinutes(5).TotalMilliseconds))
        {
            return true;
        }

        // A stale entry is dropped before loading, so a failed load leaves no entry and the next
        // call tries again.
        s_riskLimitCache.TryRemove(symbol, out _);
        // The null-forgiving operator lets a null cancellation source pass through unchanged.
        var response = await LoadRiskTierAsync(symbol, cancellationTokenSource!).ConfigureAwait(false);

        if (response is null)
        {
            return false;
        }

        // An entry added by a concurrent call during the await is reused; otherwise a new one is
        // created.
        if (!s_riskLimitCache.TryGetValue(symbol, out var cacheItem))
        {
            cacheItem = new KucoinRiskLimitCacheItem();
            s_riskLimitCache.TryAdd(symbol, cacheItem);
        }

        // The timestamp is set before the tiers are filled in.
        cacheItem.LastUpdatedMs = TradingCore.GetFastUnixTimeMs();

        decimal? maxLeverage = null;
        foreach (var riskTier in response)
        {
            if (riskTier is not {}){
                continue;
            }
            
            // Tiers are keyed by their maximum leverage, so a later tier with the same value, or
            // one already present in a reused entry, is skipped. Such tiers do not count toward
            // the maximum.
            if (!cacheItem.Tiers.TryAdd(riskTier.MaxLeverage, riskTier))
            {
                continue;
            }
            
            // For newly added tiers with maximum leverage 75, 50 and 20, maxLeverage ends at 75;
            // if none are added, it stays null.
            maxLeverage = maxLeverage is null
                ? riskTier.MaxLeverage
                : Math.Max(maxLeverage.Value, riskTier.MaxLeverage);
        }

        // The current leverage is kept, with 1 used when none is recorded, while the maximum is
        // set from the loaded tiers.
        Owner.Account.AddOrUpdateLeverage(symbol, null, maxLeverage, Owner.Account.GetCurrentLeverage(symbol) ?? 1m, true, LeverageSetupType.User);
        // The message is keyed by the symbol's hash code.
        ProgramCore.BusService.SendMessage(this, typeof(DomViewModel), new RiskTiersLoadedMessage(symbol, Owner), symbol.GetHashCode());

        return true;
    }
}
