/*
 * Keeps a shared set of futures market-data providers and, while at least one is subscribed, runs
 * one background loop that fetches all linear tickers about once a minute. Each fetch goes through
 * a single provider's funding REST service, and the result is pushed to the matching future
 * symbols of every subscribed provider. The provider set, token source and loop task are guarded
 * by one lock. Subscribe starts the loop if none is running, and removing the last provider
 * cancels it. A semaphore stops two polls from overlapping.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Futures;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bybit.MarketData;

/// <summary>
/// Polls public Bybit linear tickers for fundingRate + nextFundingTime.
/// </summary>
internal static class BybitFundingPollingService
{
    /// <summary>
    /// Used both after a successful poll and after a logged failure, so errors never make the loop
    /// spin faster.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);

    private static readonly Lock ConnectionLockSync = new();
    /// <summary>
    /// A set, so subscribing the same provider twice is a no-op and one Unsubscribe removes it.
    /// </summary>
    private static readonly HashSet<BybitFuturesMarketDataProvider> Providers = [];

    /// <summary>
    /// Taken with a zero timeout, so a poll that finds another still running is skipped instead of
    /// queued; this covers a new loop started while a cancelled one is still polling.
    /// </summary>
    private static readonly SemaphoreSlim PollGate = new(1, 1);

    private static CancellationTokenSource? TokenSource;
    private static Task? MonitoringTask;

    internal static void Subscribe(BybitBaseMarketDataByTypeProvider provider)
    {
        if (provider is not BybitFuturesMarketDataProvider futures)
            return;

        using (ConnectionLockSync.EnterScope())
        {
            Providers.Add(futures);

            // Only a missing or completed loop is (re)started; a loop that ended through a fault
            // or cancellation is replaced here.
            if (MonitoringTask is { IsCompleted: false })
                return;

            TokenSource?.Dispose();
            TokenSource = new CancellationTokenSource();
            MonitoringTask = MonitorFundingAsync(TokenSource.Token);
        }
    }

    internal static void Unsubscribe(BybitBaseMarketDataByTypeProvider provider)
    {
        if (provider is not BybitFuturesMarketDataProvider futures)
            return;

        // The source and task are captured under the lock but cancelled outside it.
        CancellationTokenSource? tokenSource = null;
        Task? monitoringTask = null;
        using (ConnectionLockSync.EnterScope())
        {
            Providers.Remove(futures);
            if (Providers.Count > 0)
                return;
            tokenSource = TokenSource;
            monitoringTask = MonitoringTask;
            TokenSource = null;
            MonitoringTask = null;
        }

        if (tokenSource is null)
            return;

        tokenSource.Cancel();
        if (monitoringTask is null)
            tokenSource.Dispose();
        else
            monitoringTask.ContinueWith(_ => tokenSource.Dispose(),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private static async Task MonitorFundingAsync(CancellationToken token)
    {
        do
        {
            try
            {
                await PollAllAsync(token).ConfigureAwait(false);
                await Task.Delay(PollInterval, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                LogManager.Logging(AppNotification.UnhandledException, ex);
                // If cancellation arrives during this delay, the exception escapes the catch block
                // and ends the task as cancelled.
                await Task.Delay(PollInterval, token).ConfigureAwait(false);
            }
        }
        while (!token.IsCancellationRequested);
    }

    private static async Task PollAllAsync(CancellationToken token)
    {
        BybitFuturesMarketDataProvider[] snapshot;
        using (ConnectionLockSync.EnterScope())
            snapshot = Providers.ToArray();

        // Returns before taking the gate when nobody is subscribed.
        if (snapshot.Length == 0)
            return;

        if (!await PollGate.WaitAsync(0, token).ConfigureAwait(false))
            return;

        try
        {
            // One request serves all providers; a provider whose funding service is null or
            // disposed cannot be used for it.
            var futures = snapshot.FirstOrDefault(static p => p.FundingRestService?.IsDisposed == false);
            if (futures is null)
                return;

            // Failures come back as an empty array, so nothing is applied.
            var items = await PollTickersAsync(futures, token).ConfigureAwait(false);
            if (items.Length == 0)
                return;

            foreach (var provider in snapshot)
            {
                // Isolated per provider so one failing provider does not stop updates for the
                // rest.
                try
                {
                    ApplyFunding(provider, items);
                }
                catch (Exception ex)
                {
                    LogManager.Logging(AppNotification.ExchangeFundingSyncFailed,
                        new object[] { provider.Type, SymbolType.Future, "MarketData" }, ex);
                }
            }
        }
        finally
        {
            PollGate.Release();
        }
    }

    private static async Task<BybitFuturesTicker[]> PollTickersAsync(
        BybitFuturesMarketDataProvider provider, CancellationToken token)
    {
        // True when the service is null or disposed.
        if (provider.FundingRestService?.IsDisposed != false)
            return [];

        try
        {
            using var local = CancellationTokenSource.CreateLinkedTokenSource(token);
            // A linked source caps the request at 120 seconds while still honouring the loop's
            // cancellation.
            local.CancelAfter(TimeSpan.FromSeconds(120));

            var param = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "category", BybitCategory.linear },
            };

            var res = await provider.FundingRestService
                .SendPublicAsync<BybitRestResponse<BybitRestMaxtrixResponse<BybitFuturesTicker>>>(
                    "/v5/market/tickers", HttpMethod.Get, local.Token, param)
                .ConfigureAwait(false);

            return res.Result is null ? [] : res.Result.List;
        }
        catch (DefaultRestException ex)
        {
            LogManager.Logging(AppNotification.ExchangeFundingSyncFailed,
                new object[] { provider.Type, SymbolType.Future, "MarketData" }, ex);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
        {
            LogManager.Logging(AppNotification.ExchangeFundingSyncFailed,
                new object[] { provider.Type, SymbolType.Future, "MarketData" }, ex);
        }
        return [];
    }

    private static void ApplyFunding(BybitFuturesMarketDataProvider provider, BybitFuturesTicker[] items)
    {
        foreach (var item in items)
        {
            // A ticker is forwarded if either field is present; the missing one is passed as null.
            if (item.FundingRate is null && item.NextFundingTime is null)
                continue;

            // When the storage yields null for a symbol, that ticker is skipped by the
            // null-conditional call.
            var symbol = provider.Exchange.SymbolStorage[item.Symbol, SymbolType.Future];
            // The next funding time is shifted by the server offset in ms; for example 1000000
            // with an offset of -250 becomes 1000250.
            symbol?.OnFundingInfoUpdate(item.FundingRate, item.NextFundingTime is { } ts
                ? ts - provider.FundingServerTimeOffsetMs
                : null);
        }
    }
}
