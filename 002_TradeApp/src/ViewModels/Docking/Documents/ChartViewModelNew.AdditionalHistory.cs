/*
 * Pastes a ticker from the clipboard into the tab's symbol selector, and runs a loop that loads
 * extra kline history for queued requests. The loop reads requests from requestsChannel in batches
 * and drops any that IsRequestActive rejects. It fetches the rest concurrently and copies each
 * result into the request's target list under klinesLock. IsRequestActive runs before the fetch,
 * after it, and again inside the lock, so a request cancelled or made stale during the await
 * writes nothing. The state these share is disposeState, requestsCts and the _subscribedKlines
 * map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Models.Configuration.App;
using Braroro.Enums;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class ChartViewModelNew : WindowDocument, IRenderObjectModel, ISymbolsSelector, IHasConnection,
    ILinkListener, ITickListener, IBannedStatusListener, ITradeListener, IBatchTickersListener, IChartViewModel,
    IOrderListener, IOpenInterestListener
{
    private async void Menu_PastePair(object? sender, EventArgs rea)
    {
        // && binds tighter than ||, so this skips when there is no tab, or when a group is shown
        // with a full-screen owner.
        if (_tab == null || FullScreenWindowOwner != null && IsGroup)
            return;
        
        //Получаем сервис для работы с буфером обмена
        IClipboard? clip = TopLevel.GetTopLevel(OwnerWindow)?.Clipboard;
        if (clip == null)
            return;
        
        try
        {
            // After ConfigureAwait(false) the code may continue off the UI thread, which is why
            // opening the selector goes through the Dispatcher.
            string text = await clip.TryGetTextAsync().ConfigureAwait(false);
            // Trimming invisible characters first makes a clipboard holding only such characters
            // count as blank.
            text = StringUtility.TrimInvisible(text);
            
            if (string.IsNullOrWhiteSpace(text))
                return;
            
            await Dispatcher.UIThread.InvokeAsync(() => _tab.OpenSymbolsSelector(text));
        }
        catch (Exception e)
        {
            // Failures are logged here, because an async void handler has no caller that could
            // observe them.
            LogManager.Logging(AppNotification.AvaloniaException, e);
        }
    }

    /// <summary>The paste-ticker hot key does what the menu's paste does.</summary>
    internal void PasteTickerFromClipboard() => Menu_PastePair(this, EventArgs.Empty);

    private async Task ProcessRequestsLoopAsync()
    {
        try
        {
            // Cancelling requestsCts ends the loop through the OperationCanceledException handler.
            await foreach (AdditionalHistoryLoadRequest request in requestsChannel.Reader
                .ReadAllAsync(requestsCts.Token).ConfigureAwait(false))
            {
                // Checked once per batch, so batches read after disposal are not started.
                if (Volatile.Read(ref disposeState) != 0)
                    break;
                
                // When three requests are queued, the foreach yields one and TryRead drains the
                // other two, giving a batch of three.
                var requests = new List<AdditionalHistoryLoadRequest> { request };
                while (requestsChannel.Reader.TryRead(out AdditionalHistoryLoadRequest nextRequest))
                    requests.Add(nextRequest);
                
                var tasks = requests.Where(IsRequestActive).Select(ProcessRequestAsync).ToArray();
                if (tasks.Length == 0)
                    continue;
                
                // The next batch is not read until every fetch in this one finishes.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            LogManager.Logging(AppNotification.ChartRequestsCancellationError, e);
        }
    }
    
    private async Task ProcessRequestAsync(AdditionalHistoryLoadRequest request)
    {
        try
        {
            if (!IsRequestActive(request))
                return;
            
            // Each fetch uses the request's own token, so cancelling one request leaves the others
            // running.
            Kline[]? klines = await request.Symbol.Klines.GetKlines(request.GetInterval(), request.GetStart(), request.GetEnd(),
                request.GetCancellationToken()).ConfigureAwait(false);
            if (klines == null || !IsRequestActive(request))
                return;
            
            var buffer = klines.ToList();
            
            lock (klinesLock)
            {
                // The check is repeated under the lock, so a request made stale during the fetch
                // cannot overwrite the list.
                if (!IsRequestActive(request))
                    return;
                
                // Replacing the contents in place keeps the list instance that IsRequestActive
                // compares by reference.
                request.GetTargetKlines().Clear();
                request.GetTargetKlines().AddRange(buffer);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            LogManager.Logging(AppNotification.ChartRequestsCancellationError, e);
        }
    }

    /// <summary>
    /// A request is active while it is not cancelled, the document is not disposed, and it is either
    /// for the shown symbol and time frame or its target list is still the one kept for that slot.
    /// </summary>
    private bool IsRequestActive(AdditionalHistoryLoadRequest request)
    {
        if (request.GetCancellationToken().IsCancellationRequested || Volatile.Read(ref disposeState) != 0)
            return false;
        // The shown symbol is matched by reference together with the time frame.
        if (ReferenceEquals(request.Symbol, Symbol) && request.GetInterval() == TimeFrame)
            return true;
        // Otherwise the target list must still be the exact instance stored for that symbol and
        // interval. If that list has been replaced, the request is stale.
        lock (_subscribedKlinesLock)
            return _subscribedKlines.TryGetValue(request.Symbol, out var byTimeFrame)
                   && byTimeFrame.TryGetValue(request.GetInterval(), out var klines)
                   && ReferenceEquals(klines, request.GetTargetKlines());
    }
}
