using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using TradeApp.Core;
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Recording;

/// <summary>
/// Captures live order book updates in memory while recording is enabled, then
/// writes the whole session to a file on stop. Playback reads a recorded file
/// back into the symbol as a simulated live order book: every update produced
/// by the exchange connection is intercepted and held back, and the recorded
/// updates are injected instead.
/// </summary>
internal static class OrderBookStreamRecorder
{
    /// <summary>
    /// flushPendingOrderBookUpdatesAsync waits for the symbol to publish every update
    /// received up to the moment it was called, but never longer than this.
    /// </summary>
    private static readonly TimeSpan RecordingStopTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Quiet period waited after every pending update has been published.
    /// </summary>
    private static readonly TimeSpan RecordingStopSettleDelay = TimeSpan.FromMilliseconds(20);

    private static readonly ConcurrentDictionary<Symbol, OrderBookStreamRecordingContext> recordings = new();

    private static readonly System.Threading.Lock recordingsLocker = new();

    private static volatile bool isActive;

    /// <summary>
    /// True when at least one symbol is recording or playing back.
    /// </summary>
    internal static bool IsActive => isActive;

    internal static string RecordsPath => Path.Combine(ProgramCore.SavingManager.LogsPath, "OrderBookRecords");

    internal static bool IsRecording(Symbol symbol) => recordings.TryGetValue(symbol, out var context) && !context.IsPlayback;

    internal static bool IsPlaying(Symbol symbol) => recordings.TryGetValue(symbol, out var context) && context.IsPlayback;

    /// <summary>
    /// Called from Symbol.OrderBook setter for every update produced by a
    /// connection. Returns true when the update must be dropped because the
    /// symbol is playing back (the recorded updates are fed into the symbol
    /// instead). While recording, every update except extra updates is captured.
    /// </summary>
    internal static bool InterceptLiveUpdate(Symbol symbol, OrderBookUpdate update)
    {
        if (!recordings.TryGetValue(symbol, out var context)) return false;

        lock (context.Locker)
        {
            // A closed context that is still registered passes updates through to the symbol as if
            // no recording existed.
            if (context.IsClosed) return false;

            if (context.IsPlayback)
            {
                context.PendingUpdates.Add(update);
                return true;
            }

            if (!update.IsExtraUpdate)
            {
                context.Entries.Add(OrderBookRecordEntry.ForOrderBook(context.Stopwatch.Elapsed, update.LastUpdateId, update.IsSnapshot, update.Bids, update.Asks));
            }

            return false;
        }
    }

    /// <summary>
    /// Called from Symbol.AuctionPrice setter. Returns true when the change
    /// must be dropped because the symbol is playing back; the recorded
    /// auction price updates are fed into the symbol instead.
    /// </summary>
    internal static bool InterceptLiveAuctionPrice(Symbol symbol, long? auctionPrice)
    {
        if (!recordings.TryGetValue(symbol, out var context)) return false;

        lock (context.Locker)
        {
            if (context.IsClosed) return false;

            if (context.IsPlayback)
            {
                context.AuctionPrice = auctionPrice;
                return true;
            }

            // Only changes are recorded, so repeated identical prices add no entries.
            if (context.AuctionPrice != auctionPrice)
            {
                context.AuctionPrice = auctionPrice;
                context.Entries.Add(OrderBookRecordEntry.ForAuctionPrice(context.Stopwatch.Elapsed, auctionPrice));
            }

            return false;
        }
    }

    /// <summary>
    /// Starts recording the live order book of <paramref name="symbol"/>.
    /// The recording begins with a snapshot of the current order book.
    /// </summary>
    internal static async Task<bool> StartRecordingAsync(Symbol symbol)
    {
        var context = new OrderBookStreamRecordingContext(false);
        context.AuctionPrice = symbol.AuctionPrice;
        // The initial auction price entry makes a replay begin with the price that was current
        // when recording started.
        context.Entries.Add(OrderBookRecordEntry.ForAuctionPrice(TimeSpan.Zero, context.AuctionPrice));

        // The context is registered before the snapshot is taken, so updates published in between
        // are captured and later trimmed against the snapshot rather than missed.
        if (!TryRegisterContext(symbol, context)) return false;

        await flushPendingOrderBookUpdatesAsync(symbol).ConfigureAwait(false);

        var snapshot = symbol.OrderBook.GetCurrentSnapshot();
        lock (context.Locker)
        {
            // Updates captured while waiting for the flush may already be contained in the
            // snapshot. Only entries with an update id above the snapshot's are kept, so none is
            // applied twice on replay.
            context.Entries.RemoveAll(entry => entry.Kind == OrderBookRecordEntryKind.OrderBook && !(entry.UpdateId > snapshot.LastUpdateId));
            // The snapshot is inserted first at time zero so that a replay always starts from a
            // full book before any incremental entry.
            context.Entries.Insert(0, OrderBookRecordEntry.ForOrderBook(TimeSpan.Zero, snapshot.LastUpdateId, true, snapshot.Bids, snapshot.Asks));
        }

        return true;
    }

    /// <summary>
    /// Stops recording the order book of <paramref name="symbol"/> and writes
    /// the recording to a file in <see cref="RecordsPath"/>. Returns the path
    /// of the written file, or null when the symbol wasn't recording.
    /// </summary>
    internal static async Task<string?> StopRecordingAsync(Symbol symbol)
    {
        if (!recordings.TryGetValue(symbol, out var context) || context.IsPlayback)
        {
            return null;
        }

        List<OrderBookRecordEntry> entries;
        lock (context.Locker)
        {
            // After closing, the intercept methods no longer add entries, so the list can be
            // handed over without copying.
            context.IsClosed = true;
            entries = context.Entries;
        }

        unregisterContext(symbol, context);

        var record = new OrderBookRecord(symbol.Exchange, symbol.Type, symbol.Name, context.StartedAt, entries);

        var fileName = Path.Combine(RecordsPath, symbolFilePrefix(symbol) + context.StartedAt.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".obrec");

        await Task.Run(() =>
        {
            Directory.CreateDirectory(RecordsPath);
            using var fileStream = File.Create(fileName);
            OrderBookRecordFile.Write(fileStream, record);
        }).ConfigureAwait(false);

        return fileName;
    }

    /// <summary>
    /// Returns the most recent recording of <paramref name="symbol"/>, or null
    /// if there is none.
    /// </summary>
    internal static string? FindLatestRecord(Symbol symbol)
    {
        if (!Directory.Exists(RecordsPath)) return null;

        // File names end with a yyyyMMdd_HHmmss timestamp after a fixed prefix, so ordinal order
        // is chronological and the last file is the newest.
        return Directory.EnumerateFiles(RecordsPath, symbolFilePrefix(symbol) + "*.obrec")
            .Order(StringComparer.Ordinal)
            .LastOrDefault();
    }

    /// <summary>
    /// Plays the recording at <paramref name="path"/> back into <paramref name="symbol"/>.
    /// </summary>
    internal static async Task<bool> PlayAsync(Symbol symbol, string path)
    {
        var record = await Task.Run(() =>
        {
            using var fileStream = File.OpenRead(path);
            return OrderBookRecordFile.Read(fileStream);
        }).ConfigureAwait(false);

        return await PlayAsync(symbol, record).ConfigureAwait(false);
    }

    /// <summary>
    /// Plays <paramref name="record"/> back into <paramref name="symbol"/>.
    /// Live updates received while playback is running are held back and
    /// applied once playback finishes.
    /// </summary>
    internal static async Task<bool> PlayAsync(Symbol symbol, OrderBookRecord record)
    {
        if (record.Exchange != symbol.Exchange || record.SymbolType != symbol.Type || !string.Equals(record.SymbolName, symbol.Name, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Order book record of {record.Exchange} {record.SymbolType} {record.SymbolName} can't be played into {symbol.Exchange} {symbol.Type} {symbol.Name}.");
        }

        // An empty record has no first entry to time the others from, so it counts as played
        // without registering anything.
        if (record.Entries.Count == 0) return true;

        using var playbackCancellationTokenSource = new CancellationTokenSource();
        OrderBookUpdate? liveSnapshot = null;
        var playbackContext = new OrderBookStreamRecordingContext(true, playbackCancellationTokenSource);
        playbackContext.AuctionPrice = symbol.AuctionPrice;

        // Only one recording or playback can run per symbol at a time. A second one is refused
        // with false and doesn't throw.
        if (!TryRegisterContext(symbol, playbackContext)) return false;

        try
        {
            // Waiting for the flush lets the snapshot taken next include every update received
            // before playback took over.
            await flushPendingOrderBookUpdatesAsync(symbol).ConfigureAwait(false);
            liveSnapshot = symbol.OrderBook.GetCurrentSnapshot();

            await runPlaybackAsync(symbol, record.Entries, playbackCancellationTokenSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // playback was stopped, the order book resumes from the live state
        }
        finally
        {
            finalizePlayback(symbol, playbackContext, liveSnapshot);
        }

        return true;
    }

    /// <summary>
    /// Stops a playback of <paramref name="symbol"/>, if one is running.
    /// </summary>
    internal static void StopPlayback(Symbol symbol)
    {
        if (!recordings.TryGetValue(symbol, out var context) || !context.IsPlayback) return;

        lock (context.Locker)
        {
            if (context.IsClosed) return;
            // Cancelling under the lock after the IsClosed check avoids cancelling a source that
            // finalizePlayback has already finished with.
            context.PlaybackCancellationTokenSource?.Cancel();
        }
    }

    private static async Task runPlaybackAsync(Symbol symbol, IReadOnlyList<OrderBookRecordEntry> entries, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var firstElapsed = entries[0].Elapsed;
        var playbackUpdateId = 0L;

        foreach (var entry in entries)
        {
            // The delay is the entry's offset from the first entry minus the time already spent.
            // Late entries are applied at once, so a slow apply doesn't push the rest further
            // behind. For example, an entry 500 ms after the first with 480 ms elapsed waits 20
            // ms.
            var delay = entry.Elapsed - firstElapsed - stopwatch.Elapsed;
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }

            // Task.Delay isn't awaited when the delay isn't positive, so cancellation is also
            // checked here before every entry is applied.
            cancellationToken.ThrowIfCancellationRequested();

            if (entry.Kind == OrderBookRecordEntryKind.AuctionPrice)
            {
                symbol.PublishAuctionPrice(entry.AuctionPrice);
                continue;
            }

            // Replayed updates get fresh consecutive ids starting at 1, with each incremental
            // update pointing at the one before. The recorded ids of the original connection
            // aren't reused.
            ++playbackUpdateId;
            symbol.ApplyOrderBookUpdate(new RecordedOrderBookUpdate
            {
                LastUpdateId = playbackUpdateId,
                PreviousUpdateID = entry.IsSnapshot ? null : playbackUpdateId - 1,
                IsSnapshot = entry.IsSnapshot,
                Bids = entry.Bids,
                Asks = entry.Asks
            });
        }
    }

    /// <summary>
    /// Stops playback and applies the pending live updates on top of the
    /// snapshot the order book had when playback started, so that the order
    /// book resumes from its live state without a jump.
    /// </summary>
    private static void finalizePlayback(Symbol symbol, OrderBookStreamRecordingContext context, OrderBookUpdate? liveSnapshot)
    {
        // Closing and unregistering under the same lock as the intercept methods means a live
        // update sees either a context that still holds it back or none at all, and is never lost
        // in between.
        lock (context.Locker)
        {
            context.IsClosed = true;

            if (liveSnapshot != null)
            {
                // Restoring the book as it was when playback began comes first. The held-back
                // updates only make sense on top of that state.
                symbol.ApplyOrderBookUpdate(liveSnapshot);
            }

            foreach (var pendingUpdate in context.PendingUpdates)
            {
                // Incremental updates already covered by the live snapshot are skipped. A snapshot
                // update always replaces the book, so it's applied whatever its id.
                if (liveSnapshot != null && !pendingUpdate.IsSnapshot && pendingUpdate.LastUpdateId <= liveSnapshot.LastUpdateId) continue;

                symbol.ApplyOrderBookUpdate(pendingUpdate);
            }
            context.PendingUpdates.Clear();

            // The auction price held back during playback is published last, so the symbol ends
            // with its live price instead of the last recorded one.
            symbol.PublishAuctionPrice(context.AuctionPrice);

            unregisterContext(symbol, context);
        }
    }

    /// <summary>
    /// Waits until the symbol has published every update received up to this
    /// moment.
    /// </summary>
    private static async Task flushPendingOrderBookUpdatesAsync(Symbol symbol)
    {
        var stopwatch = Stopwatch.StartNew();
        var lastReceivedSequenceNumber = symbol.LastPublishedOrderBookUpdateId;

        // The loop ends when the book catches up with the id read at the start, or after the
        // timeout. Updates arriving during the wait don't lengthen it.
        while (symbol.OrderBook.LastSequenceNumber < lastReceivedSequenceNumber && stopwatch.Elapsed < RecordingStopTimeout)
        {
            await Task.Delay(10).ConfigureAwait(false);
        }

        await Task.Delay(RecordingStopSettleDelay).ConfigureAwait(false);
    }

    private static string symbolFilePrefix(Symbol symbol)
    {
        // Characters not allowed in file names are dropped and the remaining parts are joined with
        // '-'. For example, "BTC/USDT" becomes "BTC-USDT".
        var safeName = string.Join('-', symbol.Name.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        return $"{symbol.Exchange}_{symbol.Type}_{safeName}_";
    }

    private static bool TryRegisterContext(Symbol symbol, OrderBookStreamRecordingContext context)
    {
        using (recordingsLocker.EnterScope())
        {
            if (!recordings.TryAdd(symbol, context)) return false;
            isActive = true;
            return true;
        }
    }

    private static void unregisterContext(Symbol symbol, OrderBookStreamRecordingContext context)
    {
        using (recordingsLocker.EnterScope())
        {
            // The pair overload removes only this context. A context registered later for the same
            // symbol stays in place.
            recordings.TryRemove(new KeyValuePair<Symbol, OrderBookStreamRecordingContext>(symbol, context));
            // The flag is recomputed under the same lock as registration, so it can't be left
            // false while some context is still registered.
            isActive = !recordings.IsEmpty;
        }
    }

    private sealed class OrderBookStreamRecordingContext
    {
        public OrderBookStreamRecordingContext(bool isPlayback, CancellationTokenSource? playbackCancellationTokenSource = null)
        {
            IsPlayback = isPlayback;
            PlaybackCancellationTokenSource = playbackCancellationTokenSource;
        }

        public object Locker { get; } = new();

        public bool IsPlayback { get; }

        public CancellationTokenSource? PlaybackCancellationTokenSource { get; }

        public DateTime StartedAt { get; } = DateTime.UtcNow;

        public Stopwatch Stopwatch { get; } = Stopwatch.StartNew();

        public bool IsClosed { get; set; }

        public List<OrderBookRecordEntry> Entries { get; } = new();

        public List<OrderBookUpdate> PendingUpdates { get; } = new();

        /// <summary>
        /// Last recorded auction price while recording; the live auction price
        /// held back while playing back.
        /// </summary>
        public long? AuctionPrice { get; set; }
    }
}
