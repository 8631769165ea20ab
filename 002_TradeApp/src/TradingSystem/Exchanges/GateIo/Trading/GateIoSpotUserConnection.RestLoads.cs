/*
 * Loads spot balances, paged open orders and paged open trigger (price) orders through signed REST
 * requests. Each single request returns null when the trader service is absent or disposed, or
 * when the request fails, so callers treat null as "load failed". REST errors are passed to
 * ProcessDefaultRestException and other errors are logged. GetSpotAllOpenOrdersWithoutCacheAsync
 * combines the two paged fetches and gives up if any page fails. LoadOrThrowAsync turns a null
 * load result into InitializeException and restarts the initialize sync check only after a
 * successful load.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Text.Json;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using static TradeApp.Core.ProgramCore;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
    private async Task<GateIoSpotBalance[]?> GetSpotBalancesWithoutCacheAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // The pattern is true both when the service is null and when it is disposed, so no request
        // is sent in either case.
        if (_currentTraderService?.IsDisposed is not false)
            return null;

        try
        {
            // A linked source lets the caller's cancellation stop the request, while the
            // 120-second limit set below cancels only this local source and not the caller's. It
            // is disposed when the try block exits.
            using var linkedCancellationTokenSource = cancellationTokenSource is null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            linkedCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(120));

            return await _currentTraderService.SendSignedAsync<GateIoSpotBalance[]>("/api/v4/spot/accounts", HttpMethod.Get, SyncDateTime, 45_000, linkedCancellationTokenSource.Token).ConfigureAwait(false);
        }
        catch (DefaultRestException ex)
        {
            // Both catch blocks fall through to the final null return.
            ProcessDefaultRestException(ex, null, null);
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
        }

        return null;
    }

    private async Task<GateIoSpotSymbolOrders[]?> GetSpotOrderGroupList(int page, CancellationTokenSource? cancellationTokenSource)
    {
        if (_currentTraderService?.IsDisposed is not false)
            return null;

        try
        {
            // Open orders are paged by page number, starting at 1, with 50 groups per page.
            var queryParams = new Dictionary<string, object>(StringComparer.Ordinal) { { "page", page }, { "limit", 50 } };

            using var linkedCancellationTokenSource = cancellationTokenSource is null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
           
            linkedCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(120));

            return await _currentTraderService.SendSignedAsync<GateIoSpotSymbolOrders[]>("/api/v4/spot/open_orders", HttpMethod.Get, SyncDateTime, 45_000, linkedCancellationTokenSource.Token, queryParams).ConfigureAwait(false);
        }
        catch (DefaultRestException ex)
        {
            ProcessDefaultRestException(ex, null, null);
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
        }

        return null;
    }
    /// <summary>
    /// Возвращает список активных плановых ордеров
    /// </summary>
    private async Task<GateIoSpotTriggerOrder[]?> GetTriggerOrdersList(int offset, CancellationTokenSource? cancellationTokenSource)
    {
        if (_currentTraderService?.IsDisposed is not false)
            return null;

        try
        {
            // Trigger orders are paged by offset rather than by page number, and only open ones
            // are requested.
            var queryParams = new Dictionary<string, object>(StringComparer.Ordinal) { { "status", GateIoOrderStatus.open }, { "offset", offset }, { "limit", 50 } };

            using var linkedCancellationTokenSource = cancellationTokenSource is null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            linkedCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(120));

            return await _currentTraderService.SendSignedAsync<GateIoSpotTriggerOrder[]>("/api/v4/spot/price_orders", HttpMethod.Get, SyncDateTime, 45_000, linkedCancellationTokenSource.Token, queryParams).ConfigureAwait(false);
        }
        catch (DefaultRestException ex)
        {
            ProcessDefaultRestException(ex, null, null);
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
        }

        return null;
    }

    private async Task<(List<GateIoSpotOrder>, List<GateIoSpotTriggerOrder>)?> GetSpotAllOpenOrdersWithoutCacheAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        var result = new List<GateIoSpotOrder>();
        var page = 1;

        while (true)
        {
            // A failed page aborts the whole load, so a partial order list is never returned.
            var resultOrders = await GetSpotOrderGroupList(page, cancellationTokenSource).ConfigureAwait(false);
            if (resultOrders is null)
                return null;

            foreach (var resultOrder in resultOrders)
            {
                // Groups with a zero Total are skipped. For groups with a non-zero Total, Orders
                // is assumed to be non-null.
                if (resultOrder.Total == 0)
                    continue;

                result.AddRange(resultOrder.Orders!);
            }

            // Paging stops at the first page with no group that has a non-zero Total, and that
            // includes an empty page. For example, page 2 returning [] ends the loop after page
            // 1's orders have been added.
            if (!resultOrders.Any(x => x.Total != 0))
                break;

            page++;
        }

        var tOffset = 0;
        var resultTriggerOrders = new List<GateIoSpotTriggerOrder>();

        while (true)
        {
            var resultTOrders = await GetTriggerOrdersList(tOffset, cancellationTokenSource).ConfigureAwait(false);
            if (resultTOrders is null)
                return null;

            var resultLength = resultTOrders.Length;

            if (resultLength != 0)
                resultTriggerOrders.AddRange(resultTOrders);

            // A page shorter than 50 is the last one. With 120 orders, offsets 0, 50 and 100
            // return 50, 50 and 20 orders, and the loop stops. With exactly 100 orders, one more
            // request at offset 100 returns 0 and ends it.
            if (resultLength != 50)
                break;

            tOffset += 50;
        }

        return (result, resultTriggerOrders);
    }

    private async Task<bool> TryLoadBalancesAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        var balances = await GetSpotBalancesWithoutCacheAsync(cancellationTokenSource).ConfigureAwait(false);

        // Missing balances still count as success when the account's permissions do not cover this
        // SymbolType.
        return balances is not null || !Owner.Account.Permissions.HasPermission(SymbolType);
    }

    private async Task<T> LoadOrThrowAsync<T>(Func<CancellationTokenSource?, Task<T>> loadFunc, CancellationTokenSource? cancellationTokenSource)
    {
        var result = await loadFunc(cancellationTokenSource).ConfigureAwait(false);
        // The load function signals failure by returning null, which this turns into
        // InitializeException before any sync check restart.
        if (result is null)
            throw new InitializeException();

        RestartInitializeSyncCheck();

        return result;
    }

}
