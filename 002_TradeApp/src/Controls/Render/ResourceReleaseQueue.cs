/*
 * Collects disposable resources from any thread and disposes them later on whichever thread calls
 * Process, with all queue access guarded by one lock. Close stops further Add calls and then
 * drains what is left. Each Dispose runs outside the lock, and a failing one is passed to onError
 * while the rest continue.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TradeApp.Controls.Render;

internal sealed class ResourceReleaseQueue
{
    private readonly Lock syncLock = new();
    private readonly Queue<IDisposable> queue = new();
    private bool closed;

    /// <summary>Resources still awaiting release.</summary>
    internal int Count
    {
        get
        {
            using Lock.Scope _ = syncLock.EnterScope();
            return queue.Count;
        }
    }

    internal bool Add(IDisposable resource)
    {
        using Lock.Scope scope = syncLock.EnterScope();
        // Returns false once closed, so the resource is not queued and the queue will never
        // dispose it.
        if (closed)
        {
            return false;
        }

        queue.Enqueue(resource);
        return true;
    }

    internal void Process(Action<Exception> onError)
    {
        while (TryTake(out IDisposable resource))
        {
            try
            {
                resource.Dispose();
            }
            catch (Exception exception)
            {
                onError(exception);
            }
        }
    }

    internal void Close(Action<Exception> onError)
    {
        using (Lock.Scope scope = syncLock.EnterScope())
        {
            closed = true;
        }

        Process(onError);
    }

    private bool TryTake(out IDisposable resource)
    {
        using Lock.Scope scope = syncLock.EnterScope();
        return queue.TryDequeue(out resource!);
    }
}
