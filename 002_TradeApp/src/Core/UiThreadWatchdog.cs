/*
 * Measures how long the UI thread takes to run a tiny queued callback and logs summary statistics
 * about these stalls. Every 100 ms, a timer thread records a timestamp and GC counters, then posts
 * ProbeCompleted at Input priority. When the UI thread runs the callback, the delay between
 * queuing and running is measured. Delays of 250 ms or more count as stalls. Once at least one
 * second has passed since the last report and at least one stall has occurred, the counts are
 * logged and reset. The _probeInProgress flag allows only one probe to be in flight at a time.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Avalonia.Threading;
using TradeApp.Models.Notification;

namespace TradeApp.Core;

internal static class UiThreadWatchdog
{
    /// <summary>
    /// Created once and reused for every post. The completion timestamp is taken when the UI thread
    /// actually runs the callback.
    /// </summary>
    private static readonly Action ProbeCompleted = static () =>
        TryReportStall(Stopwatch.GetTimestamp());
    private static Timer? _timer;
    private static int _probeInProgress;
    private static long _probeQueuedTimestamp;
    private static TimeSpan _gcPauseStart;
    private static int _gc0Start;
    private static int _gc1Start;
    private static int _gc2Start;
    private static int _stallCount;
    private static long _maxStallMs;
    private static long _gcPauseMs;
    private static int _gc0Collections;
    private static int _gc1Collections;
    private static int _gc2Collections;
    private static long _reportWindowStarted;

    internal static void EnsureStarted()
    {
        if (_timer is not null)
        {
            return;
        }

        _reportWindowStarted = Stopwatch.GetTimestamp();
        // The first tick comes after 100 ms, then every 100 ms after that. A second call to this
        // method does nothing.
        _timer = new Timer(static _ => StartProbe(), null, 100, 100);
    }

    private static void StartProbe()
    {
        // Ticks that arrive while a probe is still queued are skipped. So during a long stall,
        // only one probe waits behind it.
        if (Interlocked.CompareExchange(ref _probeInProgress, 1, 0) != 0)
        {
            return;
        }

        _gcPauseStart = GC.GetTotalPauseDuration();
        _gc0Start = GC.CollectionCount(0);
        _gc1Start = GC.CollectionCount(1);
        _gc2Start = GC.CollectionCount(2);
        Volatile.Write(ref _probeQueuedTimestamp, Stopwatch.GetTimestamp());
        Dispatcher.UIThread.Post(ProbeCompleted, DispatcherPriority.Input);
    }

    private static void TryReportStall(long completedTimestamp)
    {
        long queuedTimestamp = Volatile.Read(ref _probeQueuedTimestamp);
        long stallMs = (long)Stopwatch.GetElapsedTime(queuedTimestamp, completedTimestamp).TotalMilliseconds;
        // Example: a probe queued at 0 ms that runs at 400 ms counts as a 400 ms stall. One that
        // runs at 120 ms is ignored.
        if (stallMs >= 250)
        {
            _stallCount++;
            if (stallMs > _maxStallMs)
            {
                _maxStallMs = stallMs;
                _gcPauseMs = (long)(GC.GetTotalPauseDuration() - _gcPauseStart).TotalMilliseconds;
                _gc0Collections = GC.CollectionCount(0) - _gc0Start;
                _gc1Collections = GC.CollectionCount(1) - _gc1Start;
                _gc2Collections = GC.CollectionCount(2) - _gc2Start;
            }
        }

        // Clearing the flag here lets the next timer tick start a new probe.
        Volatile.Write(ref _probeInProgress, 0);
        double elapsedSeconds = Stopwatch.GetElapsedTime(_reportWindowStarted, completedTimestamp).TotalMilliseconds;
        if (_stallCount == 0 || elapsedSeconds < 1000)
        {
            return;
        }

        // The elapsed time is reported in seconds to one decimal place. For example, 1234 ms
        // becomes 1.2.
        ProgramCore.LogManager.Logging(AppNotification.UiThreadStall, new object[]
        {
            _stallCount, Math.Round(elapsedSeconds / 1000, 1, MidpointRounding.AwayFromZero),
            _maxStallMs, _gcPauseMs,
            _gc0Collections, _gc1Collections, _gc2Collections
        });
        _stallCount = 0;
        _maxStallMs = 0;
        _gcPauseMs = 0;
        _gc0Collections = 0;
        _gc1Collections = 0;
        _gc2Collections = 0;
        _reportWindowStarted = completedTimestamp;
    }
}
