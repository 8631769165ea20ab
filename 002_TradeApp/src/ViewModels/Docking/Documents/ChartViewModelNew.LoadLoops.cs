/*
 * Runs the chart's background loops: one drains kline history load requests from a channel, one
 * processes browser messages, and one reacts to open-interest-ready notifications. The kline loop
 * loads only requests whose symbol and time frame still match the chart. It spaces load starts at
 * least 500 ms apart through _lastKlinesLoadStartTicks and cancels through the current
 * _klinesLoadCts. After a load, it may ask for open-interest history covering the newly loaded
 * range. A nonzero _cachedRender stops the kline and open-interest loops.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Collections;
using ReactiveUI;
using TradeApp.Core.Bus;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Bus.Messages;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Braroro.OpenInterest;
using TradeApp.Windows.ChartNew;
using Braroro.Enums;
namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class ChartViewModelNew : WindowDocument, IRenderObjectModel, ISymbolsSelector, IHasConnection, IBusSender, IBusListener, ILinkListener, IDockTabProvider, ITickListener, IBannedStatusListener, ITradeListener, IBatchTickersListener, IChartViewModel, IOrderListener, IOpenInterestListener
{
    /// <summary>
    /// Runs until _lifetimeCts is cancelled, the request channel completes, or _cachedRender
    /// becomes nonzero; errors are logged rather than thrown.
    /// </summary>
    private async Task KlinesLoadLoop()
    {
        try
        {
            await foreach (HistoryLoadRequest pending in _klinesLoadRequests.Reader.ReadAllAsync(_lifetimeCts.Token).ConfigureAwait(false))
            {
                // A nonzero _cachedRender exits the whole loop, not just this batch.
                if (Volatile.Read(ref _cachedRender) != 0)
                    break;

                // Pending requests are gathered into a batch, but only the request that is still
                // active gets loaded; IsRequestActive skips superseded ones.
                List<HistoryLoadRequest> requests = CollectPendingRequests(pending);

                foreach (HistoryLoadRequest request in requests)
                {
                    if (Volatile.Read(ref _cachedRender) != 0)
                        return;

                    if (!IsRequestActive(request))
                        continue;

                    // Reads the field once into a local so the wait, the checks and the load all
                    // use the same token source, even if _klinesLoadCts is replaced meanwhile.
                    CancellationTokenSource loadCts = _klinesLoadCts;

                    if (loadCts == null || loadCts.IsCancellationRequested)
                        continue;

                    try
                    {
                        // Cooldown: a value of 0 means no load has started yet. Example: the last
                        // start was at 10,000 ms and now is 10,200 ms, so elapsed is 200 and the
                        // wait is 300 ms. If elapsed is 500 or more, there is no wait.
                        long lastStartTicks = Volatile.Read(ref _lastKlinesLoadStartTicks);

                        if (lastStartTicks != 0)
                        {
                            long elapsedMs = Environment.TickCount64 - lastStartTicks;
                            long waitMs = 500 - elapsedMs;

                            if (waitMs > 0)
                            {
                                await Task.Delay((int)waitMs, loadCts.Token).ConfigureAwait(false);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation during the cooldown drops this request and moves to the
                        // next one.
                        continue;
                    }
                    catch (Exception postCooldownEx)
                    {
                        LogManager.Logging(AppNotification.ChartError, postCooldownEx);
                        continue;
                    }

                    // Checks again after the delay, because the shown symbol or time frame may
                    // have changed while waiting.
                    if (!IsRequestActive(request) || loadCts.IsCancellationRequested)
                        continue;

                    // The time is stored at the start of the load, so the next cooldown counts
                    // from this start, not from this load's end.
                    Volatile.Write(ref _lastKlinesLoadStartTicks, Environment.TickCount64);

                    try
                    {
                        Klines.IsLoading = true;

                        // Keeps the earlier first-requested date before it is overwritten;
                        // LoadOiDataAsync uses it as the end of the open-interest range.
                        long firstRequestedDate = Klines.FirstRequestedDate;

                        Klines.FirstRequestedDate = request.GetEnd();

                        // Becomes true once any callback reports isPriceChanged and never reverts.
                        // Open-interest history is requested only when no callback reported it.
                        bool isFirstBatch = false;
                        
                        await request.Symbol.Klines.GetKlines(
                            request.GetInterval(),
                            request.GetStart(),
                            request.GetEnd(),
                            loadCts.Token,
                            (klines, isPriceChanged) =>
                            {
                                if (isFirstBatch == false)
                                    isFirstBatch = isPriceChanged;
                            })
                            .ConfigureAwait(false);

                        if (!isFirstBatch && !loadCts.IsCancellationRequested && IsRequestActive(request))
                        {
                            await LoadOiDataAsync(request, firstRequestedDate, loadCts.Token).ConfigureAwait(false);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Expected - load was cancelled due to new request
                    }
                    catch (Exception ex)
                    {
                        LogManager.Logging(AppNotification.ChartError, ex);
                    }
                    finally
                    {
                        // IsLoading is cleared only if this request is still the active one, so a
                        // superseded load does not reset the flag a newer load has set.
                        if (IsRequestActive(request))
                        {
                            Klines.IsLoading = false;
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.ChartError, ex);
        }
    }

    /// <summary>
    /// async void: every exception is handled inside, because none can reach a caller.
    /// </summary>
    private async void BrowserRequestsLoop()
    {
        try
        {
            using var _ = ChannelUtility.WakeReaderOnCancel(Messages.Writer, _browserCts?.Token ?? CancellationToken.None);

            // Ends when _browserCts is null or cancelled, or when WaitToReadAsync returns false
            // because the channel has completed.
            while (_browserCts is { IsCancellationRequested: false } && await Messages.Reader.WaitToReadAsync().ConfigureAwait(false))
            {
                if (_browserCts == null || _browserCts.IsCancellationRequested)
                    break;

                try
                {
                    ProcessMessages();
                }
                catch (Exception ex)
                {
                    LogManager.Logging(AppNotification.UnhandledException, ex);
                }
            }

            // Turns a cancelled exit into OperationCanceledException so the catch below disposes
            // and clears _browserCts. Without cancellation, the source is left as it is.
            _browserCts?.Token.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            _browserCts?.Dispose();
            _browserCts = null;
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.ChartBrowserError, ex);
        }
    }

    /// <summary>
    /// Waits on _oiLoadQueue and drains each batch. For every notification whose symbol and time
    /// frame appear in _openInterestSnapshot, it flags the chart data and the owner window's labels
    /// for update.
    /// </summary>
    private async Task QuickLoadOi()
    {
        try
        {
            while (_oiLoadCts != null && await _oiLoadQueue.Reader.WaitToReadAsync(_oiLoadCts.Token).ConfigureAwait(false))
            {
                try
                {
                    // Draining stops early on cancellation or a nonzero _cachedRender, and the
                    // remaining notifications stay queued.
                    while (_oiLoadQueue.Reader.TryRead(out OiDataReadyNotification request) && _oiLoadCts != null && !_oiLoadCts.IsCancellationRequested && Volatile.Read(ref _cachedRender) == 0)
                    {
                        if (_openInterestSnapshot.TryGetValue(request.Symbol, out List<KlineIntervalType> timeFrames) && timeFrames.Contains(request.TimeFrame))
                        {
                            if (OwnerWindow != null) NeedUpdateData = true;
                            ChartWindowNew owner = OwnerWindow;
                            if (owner != null) owner.NeedUpdateLabels = true;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancellation is rethrown to end the loop only when _oiLoadCts itself is
                    // cancelled; any other cancellation is swallowed and waiting resumes.
                    if (_oiLoadCts.IsCancellationRequested)
                        throw;
                }
                catch (Exception ex)
                {
                    LogManager.Logging(AppNotification.ChartError, ex);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { LogManager.Logging(AppNotification.ChartError, ex); }
    }

    /// <summary>
    /// A load request is active while it is for the shown symbol and time frame.
    /// </summary>
    private bool IsRequestActive(HistoryLoadRequest request)
        => ReferenceEquals(request.Symbol, Symbol) && request.GetInterval() == TimeFrame;

    /// <summary>
    /// The first request and every request already queued behind it, in order.
    /// </summary>
    private List<HistoryLoadRequest> CollectPendingRequests(HistoryLoadRequest pending)
    {
        // The awaited request comes first, followed by whatever TryRead returns without waiting,
        // so the list is never empty.
        var requests = new List<HistoryLoadRequest> { pending };
        while (_klinesLoadRequests.Reader.TryRead(out var next))
            requests.Add(next);
        return requests;
    }

    /// <summary>
    /// Asks for the open-interest history of every subscribed time frame of the request's symbol,
    /// from the request's start up to the first date that was loaded before it.
    /// </summary>
    private Task LoadOiDataAsync(HistoryLoadRequest request, long firstRequestedDate, CancellationToken token)
    {
        // Nothing is requested when the token is cancelled or the symbol has no subscribed time
        // frames. The method never awaits and always returns a completed task.
        if (token.IsCancellationRequested || !_openInterestSnapshot.TryGetValue(request.Symbol, out var timeFrames))
            return Task.CompletedTask;
        // Example: if firstRequestedDate is 0, no earlier date is known, so the range ends at the
        // request's own end.
        var end = firstRequestedDate > 0 ? firstRequestedDate : request.GetEnd();
        foreach (var timeFrame in timeFrames)
            ProgramCore.OpenInterestManager.RequestAdditionalHistory(request.Symbol, timeFrame, request.GetStart(), end);
        return Task.CompletedTask;
    }
}
