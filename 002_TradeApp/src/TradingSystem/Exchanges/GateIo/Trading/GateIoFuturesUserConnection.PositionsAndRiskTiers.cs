/*
 * Loads futures account data over the signed REST API: open positions and risk tiers for every
 * settlement asset, read page by page with an offset, plus one symbol's user trades. Each page
 * loader returns null when the REST service is absent or disposed or the request fails. It returns
 * an empty array when a REST error message matches a not-found label. The aggregate loaders give
 * up on the first null page, and LoadRiskTiersAsync rebuilds the shared _riskTiers map only after
 * every page has arrived. LoadRequiredAsync wraps any loader, turning a null result into
 * InitializeException and otherwise calling OnDataLoaded.
 */
using DynamicData;

using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Text.Json;

using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.TradingSystem.Interfaces;

using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoFuturesUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable,
    IBusSender
{
    /// <summary>
    /// Walks every settlement asset value and pages 50 positions at a time, so a full page means
    /// more may follow. For example, 120 positions give requests at offsets 0, 50 and 100 returning
    /// 50, 50 and 20. Exactly 100 positions give a third request at offset 100 that returns an
    /// empty page and ends that asset. A null page from any asset discards everything collected and
    /// returns null.
    /// </summary>
    private async Task<List<GateIoFuturesPosition>?> LoadPositionsAsync(CancellationTokenSource? cancellationTokenSource)
    {
        List<GateIoFuturesPosition> positions = [];

        foreach (GateIoFuturesSettleAssetType settlementAsset in EnumsNET.Enums
            .GetValues<GateIoFuturesSettleAssetType>())
        {
            var offset = 0;

            while (true)
            {
                GateIoFuturesPosition[]? response =
                    await LoadPositionsPageAsync(settlementAsset, offset, cancellationTokenSource)
                        .ConfigureAwait(false);
                if (response == null)
                {
                    return null;
                }

                // This Add overload takes a whole sequence, from DynamicData's list extensions, so
                // every item of the page is appended.
                positions.Add(response);

                // Must match positions_limit in LoadPositionsPageAsync; a page shorter than the
                // limit is treated as the last one.
                if (response.Length == 50)
                {
                    offset += 50;

                    continue;
                }

                break;
            }
        }

        return positions;
    }

    public async Task<GateIoFuturesPosition[]?> LoadPositionsPageAsync(
        GateIoFuturesSettleAssetType settlementAsset, int offset,
        CancellationTokenSource? cancellationTokenSource)
    {
        // True when _restService is null or already disposed, so no request is attempted.
        if (_restService?.IsDisposed != false)
        {
            return null;
        }

        var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "holding", false },
            { "offset", offset }, // смещение от начала списка
            { "positions_limit", 50 }
        };

        using CancellationTokenSource source = cancellationTokenSource == null
            ? new CancellationTokenSource()
            : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
        // The linked source is cancelled either by the caller's token or after 120 seconds, and
        // the using declaration disposes it when the method exits.
        source.CancelAfter(TimeSpan.FromSeconds(120));

        try
        {
            return await _restService.SendSignedAsync<GateIoFuturesPosition[]>(
                    string.Format(CultureInfoUtility.DefaultCultureInfo, GateIoConsts.GetFuturesUserPositions,
                        settlementAsset),
                    HttpMethod.Get, SyncDateTime, 45000, source.Token, parameters)
                .ConfigureAwait(false);
        }
        catch (DefaultRestException exception)
        {
            // Messages listed in _notFoundErrorLabels are treated as "nothing to report" and
            // yield an empty page instead of null, so the outer loop keeps going.
            if (_notFoundErrorLabels.Any(x => exception.Message.Contains(x)))
            {
                return [];
            }

            // When HandleRestException returns, control falls through to the null return below.
            HandleRestException(exception);
        }
        catch (Exception exception)
        {
            // Any other failure is logged and yields null, including cancellation by the caller or
            // the 120-second timeout.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed,
                new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, exception);
        }

        return null;
    }

    /// <summary>
    /// Same flow as LoadPositionsPageAsync, but asks for 100 risk tiers per page and has no holding
    /// flag.
    /// </summary>
    private async Task<GateIoFuturesRiskTier[]?> LoadRiskTiersPageAsync(
        GateIoFuturesSettleAssetType settlementAsset, int offset, CancellationTokenSource? cancellationTokenSource)
    {
        if (_restService?.IsDisposed != false)
        {
            return null;
        }

        var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "offset", offset }, { "limit", 100 }
        };

        using CancellationTokenSource source = cancellationTokenSource == null
            ? new CancellationTokenSource()
            : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
        source.CancelAfter(TimeSpan.FromSeconds(120));

        try
        {
            return await _restService.SendSignedAsync<GateIoFuturesRiskTier[]>(
                    string.Format(CultureInfoUtility.DefaultCultureInfo, GateIoConsts.GetRiskTiers, settlementAsset),
                    HttpMethod.Get, SyncDateTime, 45000, source.Token, parameters)
                .ConfigureAwait(false);
        }
        catch (DefaultRestException exception)
        {
            if (_notFoundErrorLabels.Any(x => exception.Message.Contains(x)))
            {
                return [];
            }

            HandleRestException(exception);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed,
                new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, exception);
        }

        return null;
    }

    /// <summary>
    /// Returns false on the first failed page; _riskTiers is untouched in that case because it is
    /// cleared only after all pages load.
    /// </summary>
    public async Task<bool> LoadRiskTiersAsync(CancellationTokenSource? cancellationTokenSource)
    {
        List<GateIoFuturesRiskTier> riskTiers = [];

        foreach (GateIoFuturesSettleAssetType settlementAsset in EnumsNET.Enums
            .GetValues<GateIoFuturesSettleAssetType>())
        {
            var offset = 0;

            while (true)
            {
                GateIoFuturesRiskTier[]?
                    response = await LoadRiskTiersPageAsync(settlementAsset, offset, cancellationTokenSource)
                        .ConfigureAwait(false);
                if (response == null)
                {
                    return false;
                }

                riskTiers.AddRange(response);

                // Paging continues only when the page holds 100 distinct contracts, not 100 rows.
                // A page of 100 rows covering 20 contracts therefore ends paging for that asset.
                if (response.Select(x => x.Contract).Distinct(StringComparer.Ordinal).Count() == 100)
                {
                    offset += 100;

                    continue;
                }

                break;
            }
        }

        // Replaces the previous tier map wholesale, so contracts absent from this load lose their
        // tiers.
        _riskTiers.Clear();

        foreach (GateIoFuturesRiskTier riskTier in riskTiers)
        {
            // Tiers for contracts not found as futures symbols in the exchange's symbol storage
            // are dropped.
            if (Exchange.SymbolStorage[riskTier.Contract, SymbolType.Future] is not Symbol symbol)
            {
                continue;
            }

            if (!_riskTiers.TryGetValue(symbol, out SortedDictionary<decimal, GateIoFuturesRiskTier>? sortedRiskTier))
            {
                sortedRiskTier = [];
                _riskTiers.Add(symbol, sortedRiskTier);
            }

            // Keyed by MaxLeverage, so the SortedDictionary lists each symbol's tiers in ascending
            // leverage order. A later tier with the same max leverage overwrites the earlier one.
            sortedRiskTier[riskTier.MaxLeverage] = riskTier;
        }

        return true;
    }

    /// <summary>
    /// Used where a load must succeed: a null result aborts with InitializeException before
    /// OnDataLoaded is signalled.
    /// </summary>
    private async Task<T> LoadRequiredAsync<T>(
        Func<CancellationTokenSource?, Task<T>> loadFunc, CancellationTokenSource? cancellationTokenSource)
    {
        T result = await loadFunc(cancellationTokenSource).ConfigureAwait(false);
        if (result == null)
        {
            throw new InitializeException();
        }

        OnDataLoaded();

        return result;
    }

    /// <summary>
    /// Fetches up to 500 of the symbol's trades. Unlike the page loaders, it has no not-found
    /// handling, so every REST error goes to HandleRestException and yields null.
    /// </summary>
    private async Task<GateIoFuturesUserTrade[]?> LoadUserTradesAsync(
        Symbol symbol, string? lastTradeId, CancellationTokenSource? cancellationTokenSource)
    {
        if (_restService?.IsDisposed != false)
        {
            return null;
        }

        try
        {
            // The settlement asset comes from the symbol's quote asset. This conversion sits
            // inside the try, so a failure there is logged and returns null.
            GateIoFuturesSettleAssetType settlementAsset = GateIoEnumConverters.ConvertToSettleAssetType(symbol.QuoteAsset);

            var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "settle", settlementAsset },
                { "contract", symbol.Name },
                { "limit", 500 }
            };

            // last_id is sent only when a non-blank id is given, so a first call without one omits
            // the parameter.
            if (!string.IsNullOrWhiteSpace(lastTradeId))
            {
                parameters.Add("last_id", lastTradeId);
            }

            using CancellationTokenSource source = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            source.CancelAfter(TimeSpan.FromSeconds(120));

            return await _restService.SendSignedAsync<GateIoFuturesUserTrade[]>(
                    string.Format(CultureInfoUtility.DefaultCultureInfo, GateIoConsts.GetFuturesUserTradesUrl,
                        settlementAsset),
                    HttpMethod.Get, SyncDateTime, 45000, source.Token, parameters)
                .ConfigureAwait(false);
        }
        catch (DefaultRestException exception)
        {
            HandleRestException(exception);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTradesFailed,
                new object[] { symbol.Name, Owner.Type, SymbolType, Owner.Settings.Title },
                exception);
        }

        return null;
    }
}
