/*
 * Fetches OKX market data over REST: historical candles, a full order book snapshot and the
 * exchange server time, each returning null when the REST service is missing or disposed. Each
 * request builds an ordinal-keyed parameter dictionary, bounds the call with a 15-second timeout,
 * and sends it through RestService. Failures go to ProcessException for REST errors or to the log
 * manager otherwise, and the method then returns null. The server-time call also feeds round-trip
 * and clock-offset samples into TimeSyncer, and disposal disconnects before releasing the
 * subscribe semaphore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;
using StringComparer = System.StringComparer;
using OKXRestOrderBook = TradeApp.Models.TradingSystem.Exchanges.OKX.REST.OKXOrderBook;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Mappers;

namespace TradeApp.TradingSystem.Exchanges.OKX.MarketData;

internal sealed partial class OKXMarketDataByTypeProvider : IMarketDataProvider, IAsyncDisposable, IBusSender
{
    #region - Fields -

    #endregion

    #region - Constructors -

    #endregion

    #region - Implementation of IMarketDataProvider -

    /// <summary>
    /// 以市场数据转换的K线
    /// </summary>
    /// <param name="symbol"></param>
    /// <param name="intervalType"></param>
    /// <param name="start"></param>
    /// <param name="end"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<List<Kline>> GetHistoricalKlinesAsync(Symbol symbol, KlineIntervalType intervalType, long start,
        long end, CancellationToken? cancellationToken = null)
    {
        // The null-conditional comparison returns null both when RestService is null and when it
        // is disposed.
        if (RestService?.IsDisposed != false) return null;

        #region Build request

        var time = DateTimeUtility.ConvertToMilliseconds(DateTime.UtcNow)!.Value;
        // Scales the interval's numeric value by 1000 so it is in the same millisecond units as
        // time; for example, a value of 60 gives 60000.
        var interval = (int)intervalType * 1000L;
        var diff = (time - start) / interval;
        var path = "/api/v5/market/candles";
        int limit = 50;
        bool server = true;
        // With a 60000 ms interval and a start 90,000,000 ms ago, diff is 1500, so the request
        // moves to the history endpoint. Limit 100 and server false then go to WaitForActionAsync.
        if (diff > 1400)
        {
            path = "/api/v5/market/history-candles";
            limit = 100;
            server = false;
        }

        // ??取?前?置多少周期的?据
        var endTime = end == 0 ? time : end;

        // ??令牌
        var ct = cancellationToken ?? CancellationToken.None;

        #endregion

        // Only WaitForActionAsync receives the local limit; the request's limit parameter comes
        // from KlinesCountLimit.
        try
        {
            // 保存?据
            var klines = new List<Kline>();

            #region Build parameters

            // The "after" bound is endTime + 1 so that a candle stamped exactly at endTime is
            // still earlier than the bound.
            ct.ThrowIfCancellationRequested();
            var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "instId", symbol.Name },
                { "bar", OKXEnumConverters.ConvertToKlineIntervalType(intervalType).GetDescription() },
                { "limit", KlinesCountLimit(intervalType).ToString(CultureInfo.InvariantCulture) },
                { "after", (endTime + 1).ToString(CultureInfo.InvariantCulture) }
            };

            #endregion

            #region Request candles

            await WaitForActionAsync(server, limit).ConfigureAwait(false);

            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // The linked token cancels on either the caller's token or the 15-second timeout, and
            // both cases end in the silent null return below.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            var response = await RestService.SendPublicAsync<OKXRestResponse<OKXCandlestick[]>>(
                path, HttpMethod.Get, linkedCts.Token, parameters).ConfigureAwait(false);

            #endregion

            #region Save to list

            klines.AddRange(response.Data.Select(candle => candle.ToKline(symbol.ContractValue, intervalType)));
            // Reverses the list, so the candles come back in the opposite order to the response.
            klines.Reverse();

            #endregion

            return klines;
        }
        catch (OperationCanceledException)
        {
            return null; //?止
        }
        catch (Exception ex)
        {
            // Other failures are logged with the interval and the Future symbol type, and then
            // fall through to return null.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed,
                new object[] { intervalType, Type, SymbolType.Future, nameof(MarketData) }, ex);
        }

        return null;
    }

    public async Task<OKXRestOrderBook> GetOrderBooksAsync(Symbol symbol, CancellationTokenSource cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed != false) return null;

        try
        {
            var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "instId", symbol.Name },
                { "sz", 5000 }
            };

            // Links to the caller's source when one is given, so that either the caller or the
            // 15-second CancelAfter can cancel the request; the using disposes only this local
            // source.
            var cts = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            using var _ = cts;

            cts.CancelAfter(TimeSpan.FromSeconds(15));

            var response = await RestService.SendPublicPooledAsync<OKXRestResponse<OKXRestOrderBook[]>>(
                "/api/v5/market/books-full", cts.Token, parameters).ConfigureAwait(false);

            // Clears IsBanned after any response comes back without throwing.
            this.IsBanned = false;

            // Returns the first book in the data array, or null when the response or its data is
            // null or empty.
            return response?.Data?.FirstOrDefault();
        }
        catch (DefaultRestException restEx)
        {
            restEx.ProcessException(Exchange.Type, SymbolType, this);
        }
        catch (Exception e)
        {
            // A timeout is not caught separately here, so it is logged like any other failure.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOrderBookFailed, new object[]
            {
                this.Type, this.SymbolType, nameof(MarketData)
            }, e);
        }

        return null;
    }

    public async Task<long?> GetServerTimeAsync()
    {
        if (RestService?.IsDisposed != false) return null;

        try
        {
            // 超时兜底
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            // t0 and t1 bracket the request so that their difference is the round-trip time.
            long t0 = TradingCore.GetFastUnixTimeMs(); // 测蒸?起点

            var response = await RestService
                .SendPublicAsync<OKXRestResponse<OKXServerTime[]>>("/api/v5/public/time", HttpMethod.Get, cts.Token)
                .ConfigureAwait(false);
            long t1 = TradingCore.GetFastUnixTimeMs(); // acknowledgement

            // Empty data throws an InvalidOperationException, which the general catch logs before
            // the method returns null.
            if (response?.Data == null || response.Data.Length == 0)
                throw new InvalidOperationException("Exchange returned an empty response.");

            // A positive error code is wrapped in a DefaultRestException so that it reaches
            // ProcessException, as transport errors do.
            if (response.ErrorCode > 0)
            {
                var desc = response.ErrorMessage ?? string.Empty;
                var apiEx = new DefaultApiException(desc, response.ErrorCode);
                throw new DefaultRestException(desc) { ApiException = apiEx };
            }

            long serverMs = new DateTimeOffset(response.Data[0].Time).ToUnixTimeMilliseconds();

            // ---- 关?：?毫秒?度（RTT / 2 近似）----
            long rtt = t1 - t0;
            // A negative round trip means the local clock went backwards, so the server time is
            // returned without adding a sample.
            if (rtt < 0)
            {
                return serverMs; // ?伪站?
            }

            // Uses the request midpoint as the local estimate; for example, with t0 1000, t1 1200
            // and serverMs 1300, rtt is 200 and offset is 200.
            long offset = serverMs - (t0 + rtt / 2); // 正偏?=本地慢

            // ---- ?式去吵：只收窄 ----
            if (rtt <= 500)
            {
                // Samples whose round trip exceeds 500 ms are dropped.
                TimeSyncer.AddSample(rtt, offset);
            }

            return serverMs;
        }
        catch (DefaultRestException restEx)
        {
            restEx.ProcessException(Exchange.Type, SymbolType, this);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed,
                new object[] { Exchange.Type, SymbolType, "Market" }, ex);
        }

        return null;
    }

    /// <summary>
    /// 异步延?
    /// </summary>
    /// <returns></returns>
    public async ValueTask DisposeAsync()
    {
        // 1. 异步?
        await DisconnectAsync().ConfigureAwait(false);

        // 2. 同步?源
        _subscribeSemaphore.Dispose();
    }

    #endregion
}
