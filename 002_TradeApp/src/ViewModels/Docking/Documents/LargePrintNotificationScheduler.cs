/*
 * Holds back a notification about a deal element so that repeat updates to the same element within
 * a short window end up as one call instead of many. Update either notifies right away for a
 * non-aggregate element, or stores the element as pending and arms a one-shot timer. A repeat
 * update for the observed element never notifies; it refreshes the element's timestamp and may
 * rearm the timer. The timer callback works out the remaining delay, stretches it to the burst
 * window while ticks are still pending, and otherwise flushes through CompletePendingCore. One
 * lock guards all state, and after Dispose later updates and timer ticks do nothing.
 */
using System;
using System.Threading;
using static TradeApp.Core.ProgramCore;
using TradeApp.Windows.DOM.Elements.Deals;

namespace TradeApp.ViewModels.Docking.Documents;
/// <summary>
/// Defers a qualified large-print callback briefly so following ticks at the same
/// touch extrema can update one rendered figure instead of repeatedly replacing
/// it.
/// </summary>
internal sealed class LargePrintNotificationScheduler : IDisposable
{
    /// <summary>
    /// Fallback wait used when the queued range is zero, and the shortest renewal while ticks are
    /// still pending.
    /// </summary>
    private static readonly TimeSpan _burstWindow = TimeSpan.FromMilliseconds(50);
    private readonly Action<DealElement, Models.TradingSystem.Symbol> _notify;
    private readonly Func<bool> _hasPendingTicks;
    private readonly TimeProvider _timeProvider;
    private readonly object _syncRoot = new();
    private ITimer? _timer;
    private DealElement? _observedElement;
    private DealElement? _pendingElement;
    private Models.TradingSystem.Symbol? _pendingSymbol;
    /// <summary>
    /// TimeProvider monotonic timestamps.
    /// </summary>
    private long _pendingSinceTimestamp;
    /// <summary>
    /// Refreshed on every repeat update for the observed element, so with a zero range the wait
    /// slides forward from the latest update.
    /// </summary>
    private long _observedTimestamp;
    /// <summary>
    /// A fixed wait counted from _pendingSinceTimestamp; zero selects the sliding burst window
    /// instead.
    /// </summary>
    private TimeSpan _queuedTimetableRange;
    /// <summary>True after the scheduler becomes disposed; later callbacks are ignored.</summary>
    private bool _disposed;
    /// <summary>
    /// The same lock object is exposed so callers can group several calls under it; C# locks are
    /// reentrant, so nested locking on one thread does not deadlock.
    /// </summary>
    internal object SyncRoot => _syncRoot;

    internal LargePrintNotificationScheduler(
        Action<DealElement, Models.TradingSystem.Symbol> notify,
        Func<bool> hasPendingTicks,
        TimeProvider? timeProvider = null)
    {
        _notify = notify;
        _hasPendingTicks = hasPendingTicks;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// _disposed is set before Cancel, so a timer callback waiting on the lock sees it and returns.
    /// </summary>
    public void Dispose()
    {
        lock (_syncRoot)
        {
            _disposed = true;
            Cancel();
            _timer?.Dispose();
            _timer = null;
            _observedElement = null;
        }
    }

    internal void Update(DealElement element, Models.TradingSystem.Symbol symbol,
        bool aggregate, long rangeInTicks)
    {
        lock (SyncRoot)
        {
            if (_disposed)
                return;

            // A repeat update for the element already observed never notifies and never starts a
            // new pending entry.
            if (ReferenceEquals(element, _observedElement))
            {
                _observedTimestamp = _timeProvider.GetTimestamp();
                // Apply a changed range immediately instead of waiting for the next burst.
                var newRange = TimeSpan.FromTicks(Math.Max(0, rangeInTicks));
                // The timer is rearmed only while something is pending. Example: the range changes
                // from 0 to 200 ms after 30 ms pending, so remaining is 170 ms; a negative
                // remaining is clamped to zero and fires at once.
                if (_pendingElement is not null && newRange != _queuedTimetableRange)
                {
                    _queuedTimetableRange = newRange;
                    var remaining = RemainingDelay();
                    _timer?.Change(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero,
                        Timeout.InfiniteTimeSpan);
                }
                return;
            }

            // A different element first flushes any notice still pending for the previous one, so
            // notices keep their arrival order.
            CompletePending();
            _observedElement = element;

            // A non-aggregate element is notified synchronously while the lock is held.
            if (!aggregate)
            {
                _notify(element, symbol);
                return;
            }

            _pendingElement = element;
            _pendingSymbol = symbol;
            _observedTimestamp = _pendingSinceTimestamp = _timeProvider.GetTimestamp();
            _queuedTimetableRange = TimeSpan.FromTicks(Math.Max(0, rangeInTicks));
            // The timer is created once, unarmed, and reused; later updates only rearm it through
            // Change.
            _timer ??= _timeProvider.CreateTimer(_ =>
            {
                try
                {
                    lock (SyncRoot)
                    {
                        // A tick that fires after disposal or after the pending
                        // element was taken is discarded.
                        if (_disposed || _pendingElement is null)
                            return;

                        var remaining = RemainingDelay();
                        // A tick delivered after the callback wake-up but before this
                        // lock is still the same visible pop; renew the burst instead
                        // of flushing an intermediate rendered snapshot.
                        if (_hasPendingTicks())
                        {
                            // Example: remaining is -5 ms but ticks are pending, so the timer is
                            // rearmed for 50 ms.
                            remaining = remaining > _burstWindow ? remaining : _burstWindow;
                        }
                        if (remaining > TimeSpan.Zero)
                        {
                            _timer!.Change(remaining, Timeout.InfiniteTimeSpan);
                            return;
                        }

                        // The flush runs inside the lock, so _notify is called while the lock is
                        // held.
                        CompletePendingCore();
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged here instead of escaping on the timer thread.
                    LogManager.Logging(Models.Notification.AppNotification.UnhandledException, ex);
                }
                    }, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            // First arming: the queued range, or 50 ms when the range is zero.
            _timer.Change(_queuedTimetableRange == TimeSpan.Zero ? _burstWindow : _queuedTimetableRange,
                Timeout.InfiniteTimeSpan);
        }
    }

    internal void CompletePending()
    {
        lock (SyncRoot)
        {
            if (!_disposed)
                CompletePendingCore();
        }
    }

    /// <summary>
    /// Drops the pending element without notifying and disarms the timer. The timer and the
    /// observed element are kept, so a later repeat update for the same element is still absorbed.
    /// </summary>
    internal void Cancel()
    {
        lock (SyncRoot)
        {
            _pendingElement = null;
            _pendingSymbol = null;
            _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
        }

    /// <summary>
    /// Example: with a zero range and the last update 20 ms ago, this returns 30 ms. With a 100 ms
    /// range pending for 120 ms, it returns -20 ms, meaning the notice is due.
    /// </summary>
    private TimeSpan RemainingDelay()
    {
        if (_queuedTimetableRange == TimeSpan.Zero)
        {
            return _burstWindow - _timeProvider.GetElapsedTime(_observedTimestamp);
        }
        return _queuedTimetableRange - _timeProvider.GetElapsedTime(_pendingSinceTimestamp);
    }

    /// <summary>
    /// Reads the pending values before Cancel clears them. The caller must hold the lock.
    /// </summary>
    private void CompletePendingCore()
    {
        var element = _pendingElement;
        var symbol = _pendingSymbol;
        Cancel();
        if (element is not null && symbol is not null)
            _notify(element, symbol);
        }
}
