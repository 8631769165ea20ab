/*
 * Keeps a fixed number of render threads that share render objects between them, and replaces the
 * whole thread array when the graphics platform or the Vulkan context changes. A switch first
 * builds the new threads and waits for their GPU setup. Under the lock it then moves every object
 * to the new threads and parks the old array in a retired list. DisposeRetired later frees retired
 * threads once nothing uses their GPU, or after 30 s. Balance moves one object from the busiest
 * thread to the idlest one, judged by measured cost.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform;
using Avalonia.Vulkan;

namespace TradeApp.Controls.Render;

public sealed class RenderThreadPool : IDisposable
{
    /// <summary>
    /// Each entry pairs a replaced thread array with the Stopwatch timestamp taken when it was
    /// retired; DisposeRetired measures its age from that timestamp.
    /// </summary>
    private readonly List<(RenderThread[], long)> retired = [];
    private readonly Lock lockObject = new();

    private RenderThread[] pool;
    
    private long lastCancelAt = 0;
    private int moves = 0;
    private IPlatformGraphics graphics;
    private bool useAtlas;

    internal RenderThreadPool(int threadsCount)
    {
        // The atlas starts enabled only when DirectMinWidth is zero or negative.
        useAtlas = RenderTuning.DirectMinWidth <= 0;
        pool = new RenderThread[threadsCount];
        // The first threads are created with no graphics platform and no Vulkan context.
        for (int i = 0; i < pool.Length; ++i)
            Volatile.Write(ref pool[i], new RenderThread(this, null, null));
    }

    internal int Moves => Volatile.Read(ref moves);

    internal IPlatformGraphics Graphics
    {
        get => graphics;
        private set => graphics = value;
    }

    internal bool UseAtlas
    {
        get => useAtlas;
        set => useAtlas = value;
    }

    /// <summary>
    /// True only when every thread has finished GPU setup and either has no GPU or has some way to
    /// share textures: external objects, Metal, Vulkan, or compositor textures when the compositor
    /// pool shares GPU resources.
    /// </summary>
    internal bool CanMoveBetweenCompositors
        => Array.TrueForAll(pool, x => x.IsGpuInitialized
            && (x.Gpu == null || x.Gpu.ExternalObjects != null
                || x.Gpu.Metal != null || x.Gpu.Vulkan != null
                || (x.Gpu.CompositorTextures != null && CompositorPool.SharesGpuResources)));

    /// <summary>
    /// Returns the device handle of the first thread that has a Vulkan context, or 0 when no thread
    /// has one.
    /// </summary>
    internal long VulkanDevice => Array.Find(pool, x => x.Gpu?.Vulkan != null)?.Gpu?.Vulkan?.Device.Handle.ToInt64() ?? 0L;

    /// <summary>
    /// The live threads are disposed outside the lock, and the retired ones inside it.
    /// </summary>
    public void Dispose()
    {
        foreach (var renderThread in pool)
            renderThread.Dispose();
        using (lockObject.EnterScope())
        {
            foreach (var (threads, _) in retired)
                foreach (var renderThread in threads)
                    renderThread.Dispose();
            retired.Clear();
        }
    }

    internal Task<bool> SwitchGraphicsAsync(IPlatformGraphics graphics)
        => SwitchAsync(() => new(this, graphics, null), graphics);

    /// <summary>
    /// Keeps the current Graphics and replaces only the Vulkan context.
    /// </summary>
    internal Task<bool> SwitchVulkanDeviceAsync(IVulkanPlatformGraphicsContext vulkan)
        => SwitchAsync(() => new(this, Graphics, vulkan), Graphics);

    internal void DisposeRetired()
    {
        using var scope = lockObject.EnterScope();

        // The loop runs backwards so that RemoveAt(i) never shifts entries that have not been
        // visited yet.
        for (int i = retired.Count - 1; i >= 0; i--)
        {
            var (threads, at) = retired[i];
            var elapsedMs = Stopwatch.GetElapsedTime(at).TotalMilliseconds;
            if (elapsedMs < 2000.0)
                continue;

            // Collects infos from the current pool whose GPU resources belong to any GPU of this
            // retired array.
            var objects = new List<RenderInfo>();
            foreach (var thread in pool)
            foreach (var obj in thread.Render)
            {
                var info = obj.Info;
                if (info != null && Array.Exists(threads, x => x.Gpu != null && info.Uses(x.Gpu)))
                    objects.Add(info);
            }
            // An array still in use is kept until 30 s have passed; after that its users are
            // forced to release the GPU. For example, at 5 s with one user it is skipped, and at
            // 31 s that user is released and the array is disposed.
            if (objects.Count > 0 && elapsedMs < 30000.0)
                continue;

            foreach (var info in objects)
                info.ReleaseGpu();
            foreach (var thread in threads)
                thread.Dispose();

            retired.RemoveAt(i);
        }
    }

    /// <summary>
    /// Objects that are disposing, not visible or have no info are skipped, so an empty pool counts
    /// as ready. Any other object must already sit on its thread's GPU and have a presenter with a
    /// frame.
    /// </summary>
    private static bool PresentersReady(RenderThread[] threads)
    {
        foreach (var thread in threads)
        foreach (var obj in thread.Render)
        {
            if (obj.IsDisposing || obj.IsNotVisible)
                continue;

            var info = obj.Info;
            if (info == null)
                continue;

            if (info.Gpu != thread.Gpu)
                return false;

            var presenter = info.Presenter;
            if (presenter == null || !presenter.HasFrame)
                return false;
        }
        return true;
    }

    private async Task<bool> SwitchAsync(Func<RenderThread> createThread, IPlatformGraphics graphics)
    {
        // One new thread is created per existing slot, so the thread count never changes.
        var threads = new RenderThread[pool.Length];
        for (int i = 0; i < threads.Length; i++)
            threads[i] = createThread();

        var deadline = Stopwatch.GetTimestamp();
        while (Array.Exists(threads, x => !x.IsGpuInitialized))
        {
            if (Stopwatch.GetElapsedTime(deadline).TotalMilliseconds >= 2000.0)
                break;
            await Task.Delay(10).ConfigureAwait(true);
        }

        // On failure all new threads are disposed, the old pool stays live and the method returns
        // false.
        if (Array.Exists(threads, x => !x.IsGpuInitialized || x.Gpu == null))
        {
            foreach (var thread in threads)
                thread.Dispose();
            return false;
        }

        using (lockObject.EnterScope())
        {
            var oldPool = pool;
            // The exclusive render object, if any, is carried over and set on every new thread.
            var exclusive = Array.Find(oldPool, x => x.ExclusiveRender != null)?.ExclusiveRender;

            // Each object keeps its slot: an object on old thread i goes to new thread i. Objects
            // that are not visible drop their GPU resources before the move.
            for (int i = 0; i < oldPool.Length; ++i)
            foreach (var ro in oldPool[i].Render)
            {
                oldPool[i].RemoveFromRender(ro);
                if (ro.IsNotVisible)
                    ro.Info?.ReleaseGpu();
                threads[i].AddMovedToRender(ro);
            }

            // The volatile write publishes the new array to code that reads pool without the lock.
            Volatile.Write(ref pool, threads);
            Graphics = graphics;

            if (exclusive != null)
            {
                foreach (var thread in threads)
                    thread.SetExclusiveCore(exclusive);
            }

            retired.Add((oldPool, Stopwatch.GetTimestamp()));
        }

        // Waits up to 2 s for the moved objects to present on the new GPU. The result is true even
        // if this wait times out.
        var presentDeadline = Stopwatch.GetTimestamp();
        while (!PresentersReady(threads))
        {
            if (Stopwatch.GetElapsedTime(presentDeadline).TotalMilliseconds >= 2000.0)
                break;
            await Task.Delay(10).ConfigureAwait(true);
        }

        return true;
    }

    private void Balance(long now, long interval)
    {
        var objects = new IRenderObject[pool.Length][];
        var times = new long[pool.Length][];
        var totals = new long[pool.Length];
        var hasExclusive = false;
        int busiest = 0, idlest = 0;

        for (int t = 0; t < pool.Length; ++t)
        {
            objects[t] = pool[t].Render;
            times[t] = new long[objects[t].Length];
            for (int i = 0; i < objects[t].Length; ++i)
            {
                // TakeCost consumes the cost measured since the last call. An object without info
                // counts as 0.
                times[t][i] = objects[t][i].Info?.TakeCost() ?? 0L;
                totals[t] += times[t][i];
            }
            hasExclusive |= pool[t].ExclusiveRender != null;
            // Ties keep the lowest index, so when all totals are equal busiest and idlest both
            // stay 0 and nothing is moved.
            if (totals[t] > totals[busiest])
                busiest = t;
            if (totals[t] < totals[idlest])
                idlest = t;
        }

        if (interval == 0 || hasExclusive || busiest == idlest)
            return;

        // This is 10 seconds in Stopwatch ticks. With a frequency of 10,000,000 it comes to
        // 100,000,000 ticks.
        var recentlyMoved = 10_000L * Stopwatch.Frequency / 1000L;
        var movable = new bool[objects[busiest].Length];
        for (int i = 0; i < movable.Length; ++i)
        {
            var obj = objects[busiest][i];
            var info = obj.Info;
            // An object is movable only if it has info, is not disposing and was last moved at
            // least 10 s ago, which stops it from bouncing between threads.
            movable[i] = info != null && !obj.IsDisposing && now - info.MovedAt >= recentlyMoved;
        }

        // The last argument is 2.5% of the interval; an interval of 1,000,000 ticks gives 25,000.
        // A negative result means no object is moved.
        var index = RenderLoadBalancer.SelectObjectToMove(times[busiest],
            movable, totals[busiest], totals[idlest], (long)(interval * 0.025));
        if (index < 0)
            return;

        var moved = objects[busiest][index];
        pool[busiest].RemoveFromRender(moved);
        moved.Info.MovedAt = now;
        pool[idlest].AddMovedToRender(moved);
        Interlocked.Increment(ref moves);
    }

    internal long TakeCompositorTicks()
    {
        long total = 0;
        foreach (var thread in pool)
            total += thread?.Metrics?.TakeCompositorTicks() ?? 0L;
        return total;
    }

    internal void AddToRender(IRenderObject renderObject)
    {
        using var scope = lockObject.EnterScope();

        // Any existing copy of the object is removed first, so adding the same object again does
        // not duplicate it.
        foreach (var thread in pool)
            if (Array.IndexOf(thread.Render, renderObject) >= 0)
                thread.RemoveFromRender(renderObject);

        // The target is the thread with the fewest objects by count, not by cost; ties go to the
        // lowest index.
        var min = pool[0];
        foreach (var thread in pool)
        if (thread.Render.Length < min.Render.Length)
            min = thread;
        min.AddToRender(renderObject);
    }

    internal void RemoveFromRender(IRenderObject renderObject)
    {
        using var scope = lockObject.EnterScope();

        foreach (var thread in pool)
            if (Array.IndexOf(thread.Render, renderObject) >= 0)
                thread.RemoveFromRender(renderObject);

        // Also clears the exclusive mark, in case the removed object was the exclusive one.
        ClearExclusive(renderObject);
    }

    /// <summary>
    /// Applies to the threads in the current pool only; a later switch carries the mark over from
    /// the old pool.
    /// </summary>
    internal void SetExclusive(IRenderObject renderObject)
    {
        foreach (var thread in pool)
            thread.SetExclusiveCore(renderObject);
    }

    internal void ClearExclusive(IRenderObject renderObject)
    {
        foreach (var thread in pool)
            thread.ClearExclusiveCore(renderObject);
    }
}
