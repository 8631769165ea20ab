/*
 * Counts open CEF browsers through the life-span callbacks and exposes a task that completes when
 * the count falls back to zero, so callers can await shutdown. Each browser creation also stamps
 * the current tick time. For 500 ms after that stamp, IsActivationTransitionExpected reports true
 * and GetRemainingActivationTransitionDelay reports the time left. MarkActivationTransition can
 * also set the stamp directly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xilium.CefGlue;
using Xilium.CefGlue.Common.Handlers;

namespace TradeApp.Windows.Chart;

internal sealed class GlobalChartsTracker : LifeSpanHandler
{
    private static readonly TimeSpan ActivationTransitionDelay = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Guards the counter and the swap of the completion source together, so a waiter never reads a
    /// count that doesn't match the task it is handed.
    /// </summary>
    private static readonly Lock gate = new();

    private static int _activeBrowserCount;
    /// <summary>
    /// Continuations run asynchronously, so awaiters resume off the thread that calls TrySetResult
    /// inside the lock rather than inline under it.
    /// </summary>
    private static TaskCompletionSource allBrowsersClosedCompletionSource
        = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Milliseconds from Environment.TickCount64; zero means no transition has been marked yet.
    /// </summary>
    private static long _lastActivationTransitionTimestampMs;

    public static Task WaitForAllBrowsersToCloseAsync()
    {
        using (gate.EnterScope())
        {
            return _activeBrowserCount == 0
                ? Task.CompletedTask
                : allBrowsersClosedCompletionSource.Task;
        }
    }

    internal static void MarkActivationTransition()
    {
        Volatile.Write(ref _lastActivationTransitionTimestampMs, Environment.TickCount64);
    }

    internal static bool IsActivationTransitionExpected()
    {
        var lastTransitionTimestampMs = Volatile.Read(ref _lastActivationTransitionTimestampMs);
        if (lastTransitionTimestampMs == 0)
        {
            return false;
        }

        return Environment.TickCount64 - lastTransitionTimestampMs <= ActivationTransitionDelay.TotalMilliseconds;
    }

    internal static TimeSpan GetRemainingActivationTransitionDelay()
    {
        var lastTransitionTimestampMs = Volatile.Read(ref _lastActivationTransitionTimestampMs);
        if (lastTransitionTimestampMs == 0)
        {
            return TimeSpan.Zero;
        }

        // Example: stamp 10,000 and now 10,300 gives 300 elapsed and 200 ms remaining; at 10,600
        // the result is -100, clamped to zero.
        var elapsedMs = Environment.TickCount64 - lastTransitionTimestampMs;
        var remainingMs = ActivationTransitionDelay.TotalMilliseconds - elapsedMs;
        if (remainingMs <= 0)
        {
            return TimeSpan.Zero;
        }

        return TimeSpan.FromMilliseconds(remainingMs);
    }

    protected override void OnAfterCreated(CefBrowser browser)
    {
        MarkActivationTransition();
        using (gate.EnterScope())
        {
            // A new source is created only on the 0→1 step, so a source already completed by an
            // earlier close-down isn't handed out again, and all waiters during one open period
            // share it.
            if (++_activeBrowserCount == 1)
            {
                allBrowsersClosedCompletionSource
                    = new(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
    }

    protected override void OnBeforeClose(CefBrowser browser)
    {
        using (gate.EnterScope())
        {
            --_activeBrowserCount;
            if (_activeBrowserCount == 0)
            {
                allBrowsersClosedCompletionSource.TrySetResult();
            }
        }
    }
}
