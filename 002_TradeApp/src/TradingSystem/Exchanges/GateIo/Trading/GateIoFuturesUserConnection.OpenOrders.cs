/*
 * Loads a Gate.io futures account's open orders through signed REST calls.
 * GetCurrentOrdersByTypeAsync goes through each settlement asset, fetches its plain open orders in
 * one request and its trigger orders page by page, and collects both into shared lists. Both fetch
 * helpers follow the same rules: they send nothing when the REST service is absent or disposed,
 * cap each request at 120 seconds linked to the caller's source, treat "not found" API labels as
 * an empty array, and return null after any other failure. HasOnlyHedgeModeAsync reuses the usdt
 * account lookup.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using DynamicData;
using EnumsNET;
using Newtonsoft.Json;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoFuturesUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable,
    IBusSender
{
    public async Task<bool> HasOnlyHedgeModeAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        GateIoFuturesAccount? account = await GetAccountBySettlementAssetAsync(
            GateIoFuturesSettleAssetType.usdt, cancellationTokenSource).ConfigureAwait(false);

        // True when a usdt-settled account is returned; otherwise true only if the owner's
        // permissions lack this SymbolType.
        return account is not null ||
               account is null &&
               !Owner.Account.Permissions
                   .HasPermission(SymbolType);
    }

    public async Task<(
            List<GateIoFuturesOrder>?
            Spot,
            List<GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialRest>>?
            Trigger)?>
        GetCurrentOrdersByTypeAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        var result = new List<GateIoFuturesOrder>();
        var trgResult = new List<GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialRest>>();

        // Every defined settlement asset is queried in turn, and results from all of them are
        // appended to the same two lists.
        foreach (GateIoFuturesSettleAssetType settlementAsset in Enums.GetValues<GateIoFuturesSettleAssetType>().Cast<GateIoFuturesSettleAssetType>())
        {
            GateIoFuturesOrder[]? spotItems = await GetCurrentOrdersAsync(settlementAsset, cancellationTokenSource).ConfigureAwait(false);

            if (spotItems is null)
            {
                // A failed request for any asset aborts the whole call with null, so callers never
                // receive orders from only some assets.
                return null;
            }

            result.AddRange(spotItems);

            int offset = 0;

            while (true)
            {
                var trgItems = await GetCurrentTriggerOrdersAsync(settlementAsset, offset, cancellationTokenSource).ConfigureAwait(false);

                if (trgItems is null)
                {
                    return null;
                }

                trgResult.AddRange(trgItems);

                // Pages match the limit of 50 set in GetCurrentTriggerOrdersAsync, so a shorter
                // page is the last one. For example, 120 orders load as 50, 50 and 20 at offsets
                // 0, 50 and 100, while exactly 100 orders take a third request that returns none.
                if (trgItems.Length != 50)
                {
                    break;
                }

                offset += 50;
            }
        }

        return (result, trgResult);
    }

    private async Task<GateIoFuturesOrder[]?> GetCurrentOrdersAsync(GateIoFuturesSettleAssetType settlementAsset,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        if (_restService?.IsDisposed ?? true)
        {
            return null;
        }

        // Linking keeps the caller's cancellation effective while CancelAfter adds a 120-second
        // limit; the using disposes the linked source once the request completes.
        using var linkedCts = cancellationTokenSource is null
            ? new CancellationTokenSource()
            : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

        linkedCts.CancelAfter(TimeSpan.FromSeconds(120));

        try
        {
            return await _restService.SendSignedAsync<GateIoFuturesOrder[]>(
                    string.Format(CultureInfoUtility.DefaultCultureInfo, GateIoConsts.ProcessFuturesOrderUrl,
                        settlementAsset),
                    HttpMethod.Get, SyncDateTime, 45000,
                     linkedCts
                        .Token, OpenOrdersParameters)
                .ConfigureAwait(false);
        }
        catch (DefaultRestException e)
        {
            // The API label, or "\0" when there is none, is matched against each configured label
            // with an ordinal substring test. Returning an empty array lets callers tell "no
            // orders" apart from the null that signals failure.
            if (_notFoundErrorLabels.Any(c => c.Contains(e.ApiException?.Label ?? "\0", StringComparison.Ordinal)))
            {
                return [];
            }

            // After the error is handled, control falls through to the final return of null.
            HandleRestException(e);
        }
        catch (Exception e)
        {
            // Unexpected errors are logged with the exchange type, symbol type and settings title,
            // then null is returned.
            ProgramCore.LogManager.Logging(
                AppNotification.ExchangeLoadOpenOrdersFailed,
                [Owner.Type, SymbolType, Owner.Settings.Title], e);
        }

        return null;
    }

    private async Task<GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialRest>[]?>
        GetCurrentTriggerOrdersAsync(
            GateIoFuturesSettleAssetType settlementAsset,
            int offset, CancellationTokenSource? cancellationTokenSource = null)
    {
        if (_restService?.IsDisposed ?? true)
        {
            return null;
        }

        // The limit here must stay equal to the page size checked in GetCurrentOrdersByTypeAsync,
        // or paging would stop early or loop on full pages.
        Dictionary<string, object> queryParams = new(StringComparer.Ordinal)
        {
            { "status", GateIoOrderStatus.open },
            { "limit", 50 },
            { "offset", offset }
        };

        using var linkedCts = cancellationTokenSource is null
            ? new CancellationTokenSource()
            : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

        linkedCts.CancelAfter(TimeSpan.FromSeconds(120));

        try
        {
            return await _restService.SendSignedAsync<GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialRest>[]>(
                    string.Format(CultureInfoUtility.DefaultCultureInfo, GateIoConsts.ProcessFuturesTriggerOrdersUrl,
                        settlementAsset),
                    HttpMethod.Get, SyncDateTime, 45000,
                     linkedCts.Token, queryParams).ConfigureAwait(false);
        }
        catch (DefaultRestException e)
        {
            if (_notFoundErrorLabels.Any(c => c.Contains(e.ApiException?.Label ?? "\0", StringComparison.Ordinal)))
            {
                return [];
            }

            HandleRestException(e);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.ExchangeLoadOpenOrdersFailed,
                [Owner.Type, SymbolType, Owner.Settings.Title], e);
        }

        return null;
    }
}
