/*
 * Shares one lazily started history fetch among several waiters by counting them. Each waiter
 * calls TryAcquire and later Release; when the last waiter leaves before the task finishes, the
 * request stops taking waiters and its shared token is cancelled. Dispose does the same cancel for
 * an unfinished task, and IsExpired lets a cache drop completed entries after a lifetime.
 */
namespace TradeApp.TradingSystem.Prop.History;

internal sealed class PropSharedHistoryRequest<T> : IDisposable
{
    private readonly object syncRoot = new();
    private readonly CancellationTokenSource sharedCancellation = new();
    private readonly Lazy<Task<T>> lazyTask;
    private int waiterCount;
    private bool acceptingWaiters = true;
    private bool disposed;
    private readonly DateTime createdAtUtc;

    internal PropSharedHistoryRequest(Func<CancellationToken, Task<T>> factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        createdAtUtc = DateTime.UtcNow;
        // ExecutionAndPublication runs the factory at most once, even when several threads read
        // Task at the same time.
        lazyTask = new Lazy<Task<T>>(
            () => factory(sharedCancellation.Token),
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    internal DateTime CreatedAtUtc => createdAtUtc;

    internal Task<T> Task => lazyTask.Value;

    /// <summary>
    /// Reading IsCompleted never starts the fetch, and a fetch that has not started counts as not
    /// completed.
    /// </summary>
    internal bool IsCompleted => lazyTask.IsValueCreated && lazyTask.Value.IsCompleted;

    public void Dispose()
    {
        bool cancelInFlightRequest = false;
        lock (syncRoot)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            acceptingWaiters = false;
            // The decision is made inside the lock, but the cancel happens outside it, so
            // callbacks registered on the token do not run under the lock.
            cancelInFlightRequest = !IsCompleted;
        }

        if (cancelInFlightRequest)
        {
            sharedCancellation.Cancel();
        }

        sharedCancellation.Dispose();
    }

    internal bool IsExpired(TimeSpan lifetime)
    {
        // Only finished requests expire; an unfinished one stays however old it is.
        return IsCompleted && DateTime.UtcNow - CreatedAtUtc >= lifetime;
    }

    internal bool TryAcquire()
    {
        lock (syncRoot)
        {
            if (!acceptingWaiters || disposed)
            {
                return false;
            }

            waiterCount++;
            return true;
        }
    }

    internal void Release()
    {
        bool cancelUnfinishedRequest = false;
        lock (syncRoot)
        {
            if (waiterCount <= 0)
            {
                throw new InvalidOperationException(
                    "A Prop shared history request was released without a waiter.");
            }

            waiterCount--;
            // Once the count reaches zero on an unfinished request, acceptingWaiters stays false,
            // so no new waiter can join a fetch that is about to be cancelled.
            if (waiterCount == 0 && !disposed && !IsCompleted)
            {
                acceptingWaiters = false;
                cancelUnfinishedRequest = true;
            }
        }

        if (cancelUnfinishedRequest)
        {
            try
            {
                sharedCancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Dispose ran after the check and has already cancelled any unfinished request.
            }
        }
    }
}
