/*
 * Runs at most one background retry loop. Schedule starts it unless one is already running, and
 * each pass waits the configured delay before calling the supplied attempt. The loop ends when an
 * attempt returns true, on cancellation or on disposal, while other failures are logged and
 * retried.
 */
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro;

/// <summary>
/// Планирует один активный reconnect loop с задержкой между попытками. Повторные вызовы
/// <see cref="Schedule"/> во время активного цикла игнорируются — это защищает от дублирования
/// reconnect-попыток при многократных ошибках канала.
/// </summary>
internal sealed class PropBraroroReconnectScheduler : IDisposable
{
    public PropBraroroReconnectScheduler(TimeSpan delay)
    {
        _delay = delay;
    }


    public void Schedule(Func<CancellationToken, Task<bool>> attempt)
    {
        if (_disposed)
            return;

        // Atomically flips _looping from 0 to 1; a caller that finds 1 returns, so concurrent
        // Schedule calls start only one loop.
        if (Interlocked.CompareExchange(ref _looping, 1, 0) != 0)
            return;

        CancellationTokenSource cts;

        // The token source is swapped under the same lock that Cancel uses, so the two never
        // replace it at once.
        lock (_lock)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            cts  = _cts;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await Cycle(attempt, cts.Token).ConfigureAwait(false);
            }
            finally
            {
                // Cleared however Cycle ends, so a later Schedule can start a new loop.
                Interlocked.Exchange(ref _looping, 0);
            }
        });
    }

    public void Cancel()
    {
        lock (_lock)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }

        // Cleared at once rather than after the old task finishes, so Schedule can start a new
        // loop immediately.
        Interlocked.Exchange(ref _looping, 0);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        Cancel();
    }
    
    
    private async Task Cycle(Func<CancellationToken, Task<bool>> attempt, CancellationToken token)
    {
        while (!_disposed && !token.IsCancellationRequested)
        {
            try
            {
                // The delay comes before every attempt, including the first. Example: with a 5 s
                // delay and two failures before a success, the attempts run near 5, 10 and 15 s.
                await Task.Delay(_delay, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            if (_disposed || token.IsCancellationRequested)
                return;

            try
            {
                if (await attempt(token).ConfigureAwait(false))
                    return;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Logged, then the loop retries after the next delay, just as for a false result.
                LogManager.Logging(AppNotification.UnhandledException, ex);
            }
        }
    }


    private readonly Lock _lock = new();

    private readonly TimeSpan _delay;

    private int _looping;

    private CancellationTokenSource? _cts;

    private bool _disposed;
}
