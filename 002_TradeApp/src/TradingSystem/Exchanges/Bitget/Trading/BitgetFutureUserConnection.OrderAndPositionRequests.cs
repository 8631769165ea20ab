/*
 * Fetches a futures account's pending orders, open positions and auto-deleveraging ranks through
 * signed REST GET calls. Public loaders run one request per order kind or product type
 * concurrently with Task.WhenAll and merge the returned arrays. Private loaders first check that
 * RestService exists and is not disposed. They then link the caller's cancellation source to a
 * per-request timeout, and on failure they log and return null. Order and position merges return
 * null when any part failed, while ADL ranks keep whichever parts succeeded.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Newtonsoft.Json;
using SpanJson;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Bitget.Trading;

internal sealed partial class BitgetFutureUserConnection : BitgetBaseUserConnection
{
    #region LoadOpenOrders_Market_Limit

    /// <summary>
    /// Three requests run at once: the plain pending-orders endpoint, and the plan endpoint with
    /// planType "normal_plan" and with planType "profit_loss". Each request gets its own dictionary
    /// because the pager writes idLessThan into it.
    /// </summary>
    internal async Task<List<BitgetFuturesOrder>?> LoadOpenOrders(BitgetSymbolType productType, CancellationTokenSource? cancellationTokenSource = null)
    {
        var orders = await Task.WhenAll([
            LoadFuturesOrdersRequest("/api/v2/mix/order/orders-pending", new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["productType"] = productType.GetEnumMemberValue(),
            }, cancellationTokenSource),
            LoadFuturesOrdersRequest("/api/v2/mix/order/orders-plan-pending", new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["productType"] = productType.GetEnumMemberValue(),
                ["planType"] = "normal_plan",
            }, cancellationTokenSource),
            LoadFuturesOrdersRequest("/api/v2/mix/order/orders-plan-pending", new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["productType"] = productType.GetEnumMemberValue(),
                ["planType"] = "profit_loss",
            }, cancellationTokenSource),
        ]).ConfigureAwait(false);

        var result = new List<BitgetFuturesOrder>();
        foreach (var list in orders)
        {
            // One failed request makes the whole result null, so a partial set of open orders is
            // never returned as if it were complete.
            if (list is null)
            {
                return null;
            }

            result.AddRange(list);
        }

        return result;
    }

    /// <summary>
    /// Pages through one endpoint using an idLessThan cursor and returns every order collected. It
    /// returns null if the service is unusable or any page throws. Orders already gathered are
    /// discarded in that case.
    /// </summary>
    private async Task<List<BitgetFuturesOrder>?> LoadFuturesOrdersRequest(string url, Dictionary<string, object> query, CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Bitget.Futures.LoadOpenOrders");
            return null;
        }

        try
        {
            // An empty cursor means the first request carries no idLessThan.
            var lastOrderId = string.Empty;
            var orders = new List<BitgetFuturesOrder>();
            while (true)
            {
                if (!string.IsNullOrWhiteSpace(lastOrderId))
                {
                    // The caller's dictionary is modified in place, so the same instance must not
                    // be shared between concurrent calls.
                    query["idLessThan"] = lastOrderId;
                }

                // Each page gets its own linked source, disposed at the end of the iteration, so
                // caller cancellation still reaches every request.
                using var source = cancellationTokenSource != null ?
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token) :
                    new CancellationTokenSource();

                source.CancelAfter(TimeSpan.FromSeconds(120));

                var responses = await RestService.SendSignedAsync<BitgetRestResponse<BitgetFuturesOrdersResult>>(url, HttpMethod.Get,
                    SyncDateTime, 45000, source.Token, query: query).ConfigureAwait(false);

                // An empty or missing page ends paging with whatever was already collected.
                if (responses.Data?.Orders is null || responses.Data.Orders.Length == 0)
                {
                    break;
                }

                orders.AddRange(responses.Data.Orders);
                // A blank EndOrderId is taken to mean there are no further pages.
                if (string.IsNullOrWhiteSpace(responses.Data.EndOrderId))
                {
                    break;
                }

                // The next page is requested below the last order's id. For example, if a page
                // returns A, B, C with EndOrderId "X", the next request sends idLessThan=C. If
                // EndOrderId were "C", paging would stop here instead.
                var lastOrder = responses.Data.Orders[^1];
                lastOrderId = lastOrder.Id;
                if (responses.Data.EndOrderId.Equals(lastOrderId, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }
            return orders;
        }
        catch (DefaultRestException exception)
        {
            // This path has no separate cancellation handling, so caller cancellation or timeout
            // ends in one of these catches and yields null.
            exception.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed, [Owner.Type, SymbolType, Owner.Settings.Title], exception);
        }
        return null;
    }

    #endregion LoadOpenOrders_Market_Limit

    #region LoadPositions

    /// <summary>
    /// Loads all open positions for one product type, with a 15-second limit per request.
    /// </summary>
    private async Task<BitgetPosition[]?> LoadPositions(BitgetSymbolType productType, CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Bitget.Futures.LoadPositions");
            return null;
        }

        Dictionary<string, object>? query = null;
        try
        {
            query = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["productType"] = productType.GetEnumMemberValue()
            };

            using var source = cancellationTokenSource != null ?
                CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token) :
                new CancellationTokenSource();

            source.CancelAfter(TimeSpan.FromSeconds(15));

            var response = await RestService.SendSignedAsync<BitgetRestResponse<BitgetPosition[]>>
                ("/api/v2/mix/position/all-position", HttpMethod.Get, SyncDateTime, 45000, source.Token, query: query).ConfigureAwait(false);

            return response.Data;
        }
        catch (OperationCanceledException) when (cancellationTokenSource?.IsCancellationRequested != true) { }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadPositionsFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
        }
        // Reached after a logged error, or when the request's own 15-second timeout fired without
        // the caller cancelling. A cancellation requested by the caller is rethrown instead.
        return null;
    }

    /// <summary>
    /// Queries USDT and USDC futures concurrently. If either call returns null, the merged result
    /// is null, so a missing product type is never mistaken for having no positions.
    /// </summary>
    internal async Task<List<BitgetPosition>?> LoadPositions(CancellationTokenSource? cancellationTokenSource = null)
    {
        var list = await Task.WhenAll([
            LoadPositions(BitgetSymbolType.USDT_FUTURES, cancellationTokenSource),
        LoadPositions(BitgetSymbolType.USDC_FUTURES, cancellationTokenSource)]).ConfigureAwait(false);

        var result = new List<BitgetPosition>();
        foreach (var item in list)
        {
            if (item is null)
            {
                return null;
            }

            result.AddRange(item);
        }
        return result;
    }

    #endregion LoadPositions

    /// <summary>
    /// Unlike positions, failed parts are skipped. For example, if USDT fails and USDC returns two
    /// ranks, the result is a list of two. If both fail, the result is null. If both succeed with
    /// empty arrays, the result is an empty list.
    /// </summary>
    internal async Task<List<BitgetPositionAdlRank>?> LoadPositionAdlRanks(CancellationTokenSource? cancellationTokenSource = null)
    {
        var list = await Task.WhenAll([
        LoadPositionAdlRanks(BitgetSymbolType.USDT_FUTURES, cancellationTokenSource),
        LoadPositionAdlRanks(BitgetSymbolType.USDC_FUTURES, cancellationTokenSource)]).ConfigureAwait(false);

        bool hasResult = false;
        List<BitgetPositionAdlRank> result = [];
        foreach (var item in list)
        {
            if (item is null)
            {
                continue;
            }

            hasResult = true;
            result.AddRange(item);
        }
        return hasResult ? result : null;
    }

    /// <summary>
    /// Follows the same pattern as the per-product position loader, including the 15-second limit.
    /// Failures are logged under the positions-failed notification.
    /// </summary>
    private async Task<BitgetPositionAdlRank[]?> LoadPositionAdlRanks(BitgetSymbolType productType, CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Bitget.Futures.LoadPositionAdlRanks");
            return null;
        }

        try
        {
            var query = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["productType"] = productType.GetEnumMemberValue()
            };

            using var source = cancellationTokenSource != null ?
                CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token) :
                new CancellationTokenSource();

            source.CancelAfter(TimeSpan.FromSeconds(15));

            var response = await RestService.SendSignedAsync<BitgetRestResponse<BitgetPositionAdlRank[]>>
                ("/api/v2/mix/position/adlRank", HttpMethod.Get, SyncDateTime, 45000, source.Token, query: query).ConfigureAwait(false);

            return response.Data;
        }
        catch (OperationCanceledException) when (cancellationTokenSource?.IsCancellationRequested != true) { }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadPositionsFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
        }
        // Null here means an error was logged or the internal timeout fired; caller cancellation
        // propagates as an exception.
        return null;
    }
}
