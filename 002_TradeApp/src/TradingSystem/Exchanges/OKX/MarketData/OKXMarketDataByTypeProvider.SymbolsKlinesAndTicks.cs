/*
 * Loads market data for this provider from OKX public REST endpoints: instrument lists, historical
 * klines, recent trades and funding rates. Symbol loading runs one or two instrument requests,
 * depending on the provider's symbol type, and binds each mapped Symbol to this provider. Kline
 * loading splits a time range into segments fetched in parallel, then collects them newest-first
 * with retries and returns them oldest-first. Every REST path first checks that RestService exists
 * and is not disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.OKX.MarketData;

internal sealed partial class OKXMarketDataByTypeProvider
    : IMarketDataProvider, IAsyncDisposable, IBusSender
{
    /// <summary>
    /// The branch depends on the provider's SymbolType property. Spot makes one request; other
    /// types make a perpetual request, then a timed one. If either returns null, the result is an
    /// empty list, so partial results are dropped. For example, 300 perpetual plus 50 timed
    /// instruments give 350, perpetual first.
    /// </summary>
    public async Task<List<Symbol>?> GetSymbols(SymbolType symbolType, ContractType contractType, CancellationTokenSource? cancellationTokenSource = null)
    {
        // Copied to a local so the disposal check and both requests use the same service instance.
        var service = RestService;

        if (service is null || service.IsDisposed)
            return new List<Symbol>();

        if (SymbolType == SymbolType.Spot)
        {
            var currency = await GetSymbols(service, SymbolType, ContractType.Perpetual, cancellationTokenSource).ConfigureAwait(false);

            return currency ?? new List<Symbol>();
        }

        var perpetual = await GetSymbols(service, SymbolType, ContractType.Perpetual, cancellationTokenSource).ConfigureAwait(false);

        if (perpetual is null)
            return new List<Symbol>();

        var timed = await GetSymbols(service, SymbolType, ContractType.Timed, cancellationTokenSource).ConfigureAwait(false);

        if (timed is null)
            return new List<Symbol>();

        List<Symbol> s =
        [
            ..
                perpetual,
            ..
                timed
        ];

        return s;
    }

    /// <summary>
    /// Returns null on failure but an empty list when the response carries no data, so the public
    /// overload can tell a failed request from an empty one.
    /// </summary>
    private async Task<List<Symbol>?> GetSymbols(
    OKXRestService? restService,
    SymbolType symbolType,
    ContractType contractType,
    CancellationTokenSource? cancellationTokenSource = null)
    {
        // True both when the service is null (null != false) and when it is disposed.
        if (restService?.IsDisposed != false)
            return null;

        var instType = OKXEnumConverters.ConvertSymbolType(symbolType, contractType == ContractType.Timed);

        var query = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["instType"] = instType
        };

        try
        {
            using CancellationTokenSource cts = cancellationTokenSource is null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            cts.CancelAfter(TimeSpan.FromSeconds(120));

            var res = await restService.SendPublicAsync<OKXRestResponse<OKXInstrument[]>>(
                "/api/v5/public/instruments",
                HttpMethod.Get,
                cts.Token,
                query).ConfigureAwait(false);

            if (res?.Data == null)
                return [];

            var symbols = new List<Symbol>(res.Data.Length);
            foreach (var inst in res.Data)
            {
                // Instruments the mapper cannot convert come back as null and are skipped.
                var symbol = OKXSymbolMapper.ToSymbol(inst, Exchange);

                if (symbol is null)
                    continue;

                // Binds the symbol to this provider before it reaches the caller.
                symbol.Initialize(this);

                symbols.Add(symbol);
            }

            return symbols;
        }
        catch (DefaultRestException e)
        {
            // Both catch blocks log the same notification and fall through to return null.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType, "MarketData"], e);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType, "MarketData"], e);
        }
        return null;
    }

    public async Task<KlineData?> GetKlines(Symbol symbol, KlineIntervalType intervalType, CancellationToken? cancellationToken, long end, long start, Action<Kline[], bool>? asyncUpdateKlines = null)
    {
        var cancelToken = cancellationToken ?? CancellationToken.None;

        cancelToken.ThrowIfCancellationRequested();

        // One segment covers the enum's numeric value × the per-request limit × 1000, in the units
        // of start and end. With a value of 60 and a limit of 100, that is 6,000,000. A 15,000,000
        // range then needs ceil(2.5) = 3 segments.
        long length = (long)intervalType * KlinesCountLimit(intervalType) * 1000L;

        var segmentCount = (int)Math.Ceiling((decimal)(end - start) / length);

        // When end is not after start, the result is an empty KlineData holding only the interval.
        if (segmentCount <= 0)
            return new KlineData {IntervalType = intervalType};

        var tasks = new TaskCompletionSource<List<Kline>?>[segmentCount];

        for (var i = 0; i < segmentCount; i++)
        {
            // Completions run asynchronously, so the awaiting loop below never resumes inline on a
            // worker thread inside TrySetResult.
            tasks[i] = new TaskCompletionSource<List<Kline>?>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        List<Kline> klinesSource = new(segmentCount);

        const int maxRetryCount = 10;

        var klines = new List<Kline>[segmentCount];

        for (var i = 0; i < segmentCount; i++)
        {
            // Copies the loop variable so each worker captures its own segment index.
            var index = i;

            var startTime = start + length * index;

            // Clips the last segment to end.
            var endTime = Math.Min(end, startTime + length);

            // Each worker is fire-and-forget, but every path completes its TaskCompletionSource,
            // so the awaits below cannot hang. Cancellation and errors both complete with null,
            // which marks the segment for retry.
            _ = Task.Run(async () =>
            {
                try
                {
                    cancelToken.ThrowIfCancellationRequested();

                    var keline = await GetHistoricalKlinesAsync(symbol, intervalType, startTime, endTime, cancelToken).ConfigureAwait(false);

                    tasks[index].TrySetResult(keline);
                }
                catch (OperationCanceledException)
                {
                    tasks[index].TrySetResult(null);
                }
                catch (Exception e)
                {
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, e);

                    tasks[index].TrySetResult(null);
                }
            });
        }

        try
        {
            // Walks from the newest segment to the oldest, so asyncUpdateKlines receives the
            // latest candles first.
            for (var i = segmentCount - 1; i >= 0; i--)
            {
                cancelToken.ThrowIfCancellationRequested();

                List<Kline>? result = await tasks[i].Task.ConfigureAwait(false);

                var needRetry = result == null;
                var retryCount = 0;

                // Retries are sequential, at most 10, with delays of 100, 200 … 1000 ms (5.5 s in
                // total). They stop at once when the provider is banned.
                while (needRetry && retryCount < maxRetryCount && !IsBanned)
                {
                    cancelToken.ThrowIfCancellationRequested();

                    retryCount++;

                    await Task.Delay(100 * retryCount, cancelToken).ConfigureAwait(false);

                    // Recomputes the same bounds the worker used for segment i.
                    var startTime = start + length * i;
                    var endTime = Math.Min(end, startTime + length);

                    var resp = await GetHistoricalKlinesAsync(symbol, intervalType, startTime, endTime, cancelToken).ConfigureAwait(false);
                    if (resp != null)
                    {
                        result = resp;
                        needRetry = false;
                    }
                }

                // A segment still null after retries is left out, leaving a gap in the returned
                // series.
                if (result is not null)
                {
                    klines[i] = result;
                    if (asyncUpdateKlines is not null)
                        if (result?.Count > 0)
                            asyncUpdateKlines(result.ToArray(), false);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, e);
        }
        finally
        {
            // Runs even after cancellation, so segments loaded so far are still assembled in index
            // order, oldest first.
            for (int i = 0; i < segmentCount; i++)
            {
                if (klines[i] is not null)
                    klinesSource.AddRange(klines[i]);
            }
        }

        return new KlineData
        {
            Klines = klinesSource,
            IntervalType = intervalType
        };
    }

    /// <summary>
    /// Fetches up to 500 most recent trades. The caller's token and a 15-second timeout are
    /// combined, and either one cancels the request.
    /// </summary>
    public async Task<Tick[]> GetTicks(Symbol symbol, CancellationToken? cancellationToken = null)
    {
        if (RestService is null || RestService.IsDisposed)
            return [];

        try
        {
            var query = new Dictionary<string, object?>(2, StringComparer.OrdinalIgnoreCase)
            {
                ["instId"] = symbol.Name,
                ["limit"] = 500
            };

            var cancelToken = cancellationToken ?? CancellationToken.None;
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, timeoutCts.Token);

            var res = await RestService.SendPublicAsync<OKXRestResponse<OKXTrade[]>>(
                "/api/v5/market/trades",
                HttpMethod.Get,
                linked.Token,
                query).ConfigureAwait(false);

            // A response with no data yields an empty array rather than an error.
            if (res.Data is null)
                return [];
            var ticks = new Tick[res.Data.Length];

            for (int i = 0; i < res.Data.Length; i++)
            {
                ticks[i] = OKXTradeMapper.ToTick(res.Data[i], symbol).Value;
            }

            return ticks;
        }
        catch (Exception e)
        {
            // Any exception, including one from mapping a trade, is logged and leads to an empty
            // array.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, [Type, "MarketData", symbol.Type], e);
        }
        return [];
    }

    public async Task<bool> GetFundingRates()
    {
        return await RequestFundingRates().ConfigureAwait(false);
    }

    /// <summary>
    /// Loads the current funding rate of every swap over REST, as the funding-rate channel sends
    /// them; only futures have funding.
    /// </summary>
    private async Task<bool> RequestFundingRates()
    {
        // Only futures providers send the request; other symbol types return false straight away.
        if (SymbolType != SymbolType.Future || RestService is null || RestService.IsDisposed)
            return false;

        try
        {
            // This timeout is the only cancellation; no caller token reaches the request.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            var res = await RestService.SendPublicAsync<OKXRestResponse<OKXFundingRateMessage[]>>(
                "/api/v5/public/funding-rate",
                HttpMethod.Get,
                timeoutCts.Token,
                new Dictionary<string, object?> { ["instId"] = "ANY" }).ConfigureAwait(false);

            if (res?.Data is null)
                return false;

            foreach (var message in res.Data)
            {
                // Entries lacking a rate or a next funding time are skipped, as are instruments
                // missing from Storage. The next funding time is shifted by the clock offset, so
                // 1,000,000 with an offset of 250 becomes 999,750.
                if (message.FundingRate.HasValue && message.NextFundingTime.HasValue)
                    Storage[message.IntrumentId, SymbolType]?.OnFundingInfoUpdate(message.FundingRate.Value, message.NextFundingTime.Value - TimeSyncer.OffsetMs);
            }

            return true;
        }
        catch (Exception e)
        {
            // Failures are logged under the symbols-failed notification and return false.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType, "MarketData"], e);
        }

        return false;
    }
}
