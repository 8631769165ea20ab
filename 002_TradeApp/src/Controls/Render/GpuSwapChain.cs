/*
 * Runs a GPU frame swap chain between a render thread that writes frames and a compositor thread
 * that copies and draws them. The writer calls BeginFrame, which picks a free buffer through
 * AcquireWrite and waits on that backend's sync object, then draws, then calls EndFrame. EndFrame
 * flushes and publishes the frame through PublishWrite, or leaves it in the context's pending list
 * so that SubmitPendingFrames flushes a whole batch at once. The compositor calls Draw, or the
 * batched CopyPendingFrames, which copies the published buffer into a cached surface owned by the
 * compositor's GRContext and then draws that surface. The published, reading and writing buffers
 * and the frame counters are shared under disposeLock, and copyLock serialises copies. Resources
 * tied to a compositor GRContext are queued per compositor thread and disposed there by
 * ReleaseCompositorResources.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Avalonia;
using Avalonia.Media;
using Avalonia.Metal;
using Avalonia.OpenGL;
using Avalonia.Platform;
using Avalonia.Skia;
using Avalonia.Vulkan;
using SkiaSharp;
using TradeApp.Core;

namespace TradeApp.Controls.Render;

/// <summary>
/// Backs IFramePresenter. Every buffer holds one backend kind: a Vulkan image, a Metal texture, a
/// GL shared composition texture or an exported external image. The backend is chosen by the render
/// context when each Buffer is built.
/// </summary>
internal sealed class GpuSwapChain : IFramePresenter, IDisposable
{
    /// <summary>
    /// Used in two ways: as the resource age passed to PurgeUnusedResources, and as the shortest
    /// gap between two trims in CacheTrimNeeded.
    /// </summary>
    internal const int CacheUnusedMs = 30000;
    /// <summary>
    /// These layout values are stored in Buffer.Layout and passed to Skia. They record which layout
    /// the image is in as it moves between the writer and the reader.
    /// </summary>
    const uint VkImageLayoutUndefined = 0;
    const uint VkImageLayoutColorAttachmentOptimal = 2;
    const uint VkImageLayoutShaderReadOnlyOptimal = 5;
    const uint VkFormatR8G8B8A8Unorm = 37;
    /// <summary>
    /// Combined in CreateVulkanTexture as 0x1 | 0x2 | 0x4 | 0x10 = 0x17.
    /// </summary>
    const uint VkImageUsageTransferSrc = 0x1, VkImageUsageTransferDst = 0x2, VkImageUsageSampled = 0x4, VkImageUsageColorAttachment = 0x10;
    /// <summary>
    /// Holds one fence helper per compositor GL context, created on first use by CreateGlMutexSync.
    /// An entry stays as long as its context key is reachable.
    /// </summary>
    static readonly ConditionalWeakTable<IGlContext, GlFenceSync> MutexSyncs = [];
    // Бюджет видеопамяти читается не чаще раза в 2 с, trim — не чаще раза в CacheUnusedMs.
    static long CacheTrimAtMs, CacheTrimUntilMs;
    /// <summary>
    /// Holds the last budget check result so that calls between queries can read it without a lock.
    /// </summary>
    static volatile bool CacheTrimFree;
    // Очереди освобождения и пакетного копирования треда композиции.
    [ThreadStatic] static CompositorRelease? compositorRelease;

    /// <summary>
    /// Guards published, reading, writing, the frame counters, republish, frames and disposed.
    /// UI-thread getters, the writer and the compositor all meet here.
    /// </summary>
    readonly Lock disposeLock = new();
    /// <summary>
    /// Held for a whole copy into cachedSurface, so it also guards cachedSurface, cachedGrContext,
    /// lastCopied and release. On the batched path it stays held from PrepareCompositorCopy until
    /// the end of the static CopyPendingFrames.
    /// </summary>
    readonly Lock copyLock = new();
    // Грязные прямоугольники опубликованных кадров (только для одного буфера).
    readonly Queue<(long Frame, SKRectI[]? Dirty)> frames = new();
    readonly GpuRenderContext context;
    readonly Buffer[] buffers;
    readonly CopyRetryPolicy copyRetries = new();
    /// <summary>
    /// The buffer most recently finished by the writer, which is the one the compositor copies
    /// from.
    /// </summary>
    Buffer? published;
    /// <summary>
    /// The buffer the compositor is copying from at the moment. AcquireWrite avoids it, and
    /// CloseCopy clears it.
    /// </summary>
    Buffer? reading;
    // Готовится писателем, не видна читателю до полной публикации.
    Buffer? writing;
    bool disposed;
    /// <summary>
    /// Counts up by one on each publish and becomes the buffer's Frame. framesShown trails it until
    /// the frame is shown, and HasNewFrame compares the two.
    /// </summary>
    long framesPublished;
    long framesShown;
    SKSurface? cachedSurface;
    GRContext? cachedGrContext;
    /// <summary>
    /// The frame number now held in cachedSurface. DirtyAccumulated uses it as the lower bound of a
    /// partial copy.
    /// </summary>
    long lastCopied;
    /// <summary>
    /// Keeps publish-to-copy latency to one report per frame, even when a frame is copied again.
    /// </summary>
    long lastMeasuredFrame;
    // Отложенная перерисовка упавшего копирования (CopyRetryAction.Republish).
    bool republish;
    /// <summary>
    /// Set to 1 while this swap chain sits in a compositor Pending queue, so a publish adds it at
    /// most once until the batch takes it out.
    /// </summary>
    int releaseQueued;
    /// <summary>
    /// The buffer Tag of the last copied frame. Draw passes it to the atlas region to look up the
    /// layout.
    /// </summary>
    object? cachedRegion;
    /// <summary>
    /// A snapshot of cachedSurface made on demand for region drawing. OpenCopyFrame drops it after
    /// each new copy.
    /// </summary>
    SKImage? cachedSnapshot;
    /// <summary>
    /// The compositor-thread queue this swap chain was last drawn on. It is written under copyLock
    /// and read by the writer with Volatile.Read.
    /// </summary>
    CompositorRelease? release;

    internal int Width { get; }
    internal int Height { get; }
    internal RenderStatisticsCollector Metrics { get; init; }
    // Читается UI-тредом через IFramePresenter — писатель меняет под disposeLock, иначе ключ перекомпоновки несогласован.
    internal bool HasFrame { get { using var _ = disposeLock.EnterScope(); return !disposed && published != null; } }
    internal long PublishedFrame { get { using var _ = disposeLock.EnterScope(); return framesPublished; } }
    internal bool HasNewFrame { get { using var _ = disposeLock.EnterScope(); return !disposed && published != null && framesPublished != framesShown; } }
    // 0 пока нет нового опубликованного кадра — иначе Stopwatch-таймстамп.
    internal long NewFramePublishedAt { get { using var _ = disposeLock.EnterScope(); return !disposed && published != null && framesPublished != framesShown ? published.PublishedAt : 0; } }
    // Копирование кадра упало по retry-бюджету — ключ перекомпоновки выводит окно из idle-холостого цикла.
    internal bool NeedRepublish { get { using var _ = disposeLock.EnterScope(); return !disposed && republish; } }
    /// <summary>
    /// The setter needs writing to be set, which only holds between BeginFrame and the publish of
    /// that frame.
    /// </summary>
    internal object? WritingTag { get => writing?.Tag; set => writing!.Tag = value; }

    // Грязные прямоугольники кадра в записи (null — весь кадр).
    internal SKRectI[]? WritingDirty { get; set; }

    internal GpuSwapChain(GpuRenderContext context, int width, int height, bool singleBuffer = false)
    {
        this.context = context;
        Width = width;
        Height = height;
        // One buffer in single-buffer mode. With exported textures the count comes from
        // RenderTuning.SwapChainBuffers, and otherwise it is three. Three buffers always leave one
        // that is neither published nor being read.
        buffers = new Buffer[singleBuffer ? 1 : context.ExternalObjects != null ? RenderTuning.SwapChainBuffers : 3];
        // If one buffer fails to build, the ones already built are freed. Slots not yet filled are
        // still null, hence the null-conditional call.
        try
        {
            for (var i = 0; i < buffers.Length; i++)
                buffers[i] = new(context, width, height);
        }
        catch
        {
            foreach (var buffer in buffers)
                buffer?.RemoveAllocations();
            throw;
        }
    }

    /// <summary>
    /// The disposed flag is set first, under disposeLock, so that getters, Draw and
    /// PrepareCompositorCopy stop using the buffers. Writer-side allocations go to context.Release.
    /// Taking copyLock waits for a copy in progress; then the GRContext-bound objects are queued to
    /// the last compositor thread for disposal there. If Draw never ran, release is null and
    /// nothing is queued.
    /// </summary>
    public void Dispose()
    {
        using (disposeLock.EnterScope())
        {
            if (disposed) return;
            disposed = true;
        }
        foreach (var buffer in buffers)
            context.Release(buffer.Allocations);
        using (copyLock.EnterScope())
        {
            var current = release;
            if (current is null) return;
            current.Releases.Enqueue(new RetiredResources(this));
        }
    }

    SKCanvas IFramePresenter.BeginFrame() => BeginFrame();
    /// <summary>
    /// Passes false, so frames presented through the interface may be deferred to the batched
    /// flush.
    /// </summary>
    void IFramePresenter.EndFrame() => EndFrame(false);
    void IFramePresenter.MarkShown() => MarkShown();

    bool IFramePresenter.Draw(ISkiaSharpApiLease lease, int renderDPI) => Draw(lease, renderDPI, null);

    int IFramePresenter.Width => Width;
    int IFramePresenter.Height => Height;
    bool IFramePresenter.HasFrame => HasFrame;
    long IFramePresenter.Adapter => context.Adapter;
    long IFramePresenter.PublishedFrame => PublishedFrame;
    bool IFramePresenter.HasNewFrame => HasNewFrame;
    long IFramePresenter.NewFramePublishedAt => NewFramePublishedAt;
    bool IFramePresenter.NeedRepublish => NeedRepublish;

    /// <summary>
    /// Creates the calling thread's queue if it does not exist yet, and returns its disposal queue.
    /// </summary>
    internal static ConcurrentQueue<IDisposable> GetCompositorReleaseQueue() => (compositorRelease ??= new()).Releases;

    /// <summary>
    /// Drains the calling thread's queue. If one Dispose throws, the error is logged and the rest
    /// are still disposed. A thread without a queue returns at once.
    /// </summary>
    internal static void ReleaseCompositorResources()
    {
        var q = compositorRelease?.Releases;
        if (q is null) return;
        while (q.TryDequeue(out var r))
        {
            try { r.Dispose(); }
            catch (Exception ex) { ProgramCore.LogManager.Logging(Models.Notification.AppNotification.RenderError, ex); }
        }
    }

    /// <summary>
    /// When UseCacheTrim is on, this always returns true; a share of zero or less turns trimming
    /// off. Otherwise the budget is queried at most every 2000 ms, and a trim is allowed at most
    /// once per CacheUnusedMs. Example: at now=10000 with a share above the threshold,
    /// CacheTrimAtMs becomes 12000 and CacheTrimUntilMs becomes 40000, and the call returns true.
    /// Calls before 40000 return false.
    /// </summary>
    internal static bool CacheTrimNeeded()
    {
        if (RenderTuning.UseCacheTrim) return true;
        if (RenderTuning.TrimVideoMemoryShare <= 0) return false;
        var now = Environment.TickCount64;
        var until = Interlocked.Read(ref CacheTrimUntilMs);
        if (now < until) return false;
        if (now >= Interlocked.Read(ref CacheTrimAtMs))
        {
            Interlocked.Exchange(ref CacheTrimAtMs, now + 2000);
            // A null budget result makes the comparison false, so trimming then stays off.
            CacheTrimFree = VideoMemoryBudget.Query(0)?.Share >= RenderTuning.TrimVideoMemoryShare;
        }
        if (!CacheTrimFree) return false;
        // Of the threads that saw the same old deadline, only the one whose compare-exchange
        // succeeds gets true.
        return Interlocked.CompareExchange(ref CacheTrimUntilMs, now + CacheUnusedMs, until) == until;
    }

    /// <summary>
    /// Each compositor thread checks at most every 10000 ms. A lease is taken only if a trim is due
    /// or GPU-cache logging is on. A drawing context without a Skia lease, or a lease without a
    /// GrContext, does nothing.
    /// </summary>
    internal static void TrimCompositorCache(ImmediateDrawingContext drawingContext)
    {
        var current = compositorRelease ??= new();
        var tick = Environment.TickCount64;
        if (tick < current.NextTrimCheckAtMs) return;
        current.NextTrimCheckAtMs = tick + 10000;
        var trim = CacheTrimNeeded();
        var log = ProgramCore.LogManager.IsEnabled(Models.Notification.AppNotification.RenderGpuCache);
        if (!(trim || log)) return;
        try
        {
            using var _ = drawingContext.TryGetFeature<ISkiaSharpApiLeaseFeature>()?.Lease();
            var grContext = _?.GrContext;
            if (grContext is null) return;
            if (trim) grContext.PurgeUnusedResources(CacheUnusedMs);
            if (log) GpuRenderContext.LogResourceCache("compositor", grContext);
        }
        catch (Exception e) { ProgramCore.LogManager.Logging(Models.Notification.AppNotification.RenderError, e); }
    }

    // Пакетное копирование опубликованных кадров — не чаще одного раза за кадр композиции.
    internal static void CopyPendingFrames(ImmediateDrawingContext drawingContext, TimeSpan compositionNow)
    {
        var c = compositorRelease;
        if (c is null || c.Pending.IsEmpty || compositionNow == c.LastCompositionTick) return;
        c.LastCompositionTick = compositionNow;
        try
        {
            using var _ = drawingContext.TryGetFeature<ISkiaSharpApiLeaseFeature>()?.Lease();
            var grContext = _?.GrContext;
            if (grContext != null) CopyPendingFrames(c, _!, grContext);
        }
        catch (Exception ex) { ProgramCore.LogManager.Logging(Models.Notification.AppNotification.RenderError, ex); }
    }

    /// <summary>
    /// Writer side of batched flushing. The atlas writes first and always completes, even when
    /// nothing is pending. One Skia flush covers every pending swap chain; Metal then signals the
    /// shared write event once, and GL issues one glFlush.
    /// </summary>
    internal static void SubmitPendingFrames(GpuRenderContext context)
    {
        var atlas = context.Atlas;
        atlas?.WriteFrame();
        var pending = context.PendingFrames;
        if (pending.Count == 0)
        {
            atlas?.CompleteFrame();
            return;
        }
        var flushed = false;
        ulong signal = 0;
        try
        {
            context.GrContext.Flush();
            if (context.Metal != null)
                signal = context.SignalFramesWritten();
            else
                context.GlContext.GlInterface.Flush();
            flushed = true;
        }
        finally
        {
            foreach (var swapChain in pending)
            {
                var b = swapChain.writing;
                if (b is null) continue;
                // Only exported and Metal buffers reach this list through EndFrame's batching, so
                // other kinds are skipped.
                if (b.ExportedTexture is null && b.MetalTexture == IntPtr.Zero) continue;
                b.ExportedTexture?.ReleaseKeyedMutex(0);
                if (flushed)
                {
                    b.WriteSignal = signal;
                    swapChain.PublishWrite(b);
                }
                b.ExitWrite();
            }
            pending.Clear();
            atlas?.CompleteFrame();
        }
    }

    /// <summary>
    /// Phase one, under a single platform lease: each pending swap chain is taken out and prepared.
    /// Preparing imports its texture and holds its keyed mutex and copyLock. Phase two runs the
    /// Skia copies outside the lease. If there is no GL context, nothing is taken out, so the swap
    /// chains stay pending.
    /// </summary>
    static void CopyPendingFrames(CompositorRelease release, ISkiaSharpApiLease lease, GRContext grContext)
    {
        ReleaseCompositorResources();
        var prepared = release.Prepared;
        var tick = Stopwatch.GetTimestamp();
        prepared.Clear();
        try
        {
            using (var _ = lease.TryLeasePlatformGraphicsApi())
            {
                if (_?.Context is not IGlContext glContext) return;
                while (release.Pending.TryDequeue(out var swapChain))
                {
                    // Cleared before preparing, so a frame published during this batch can queue
                    // the swap chain again.
                    Volatile.Write(ref swapChain.releaseQueued, 0);
                    swapChain.PrepareCompositorCopy(release, glContext, grContext, prepared);
                }
            }
            for (var i = 0; i < prepared.Count; i++)
            {
                var p = prepared[i];
                // BatchCopy is a readonly record struct stored in a list, so the result goes back
                // in as a modified copy. If a copy throws, the items after it keep Copied false.
                prepared[i] = p with { Copied = p.SwapChain.OpenCopyFrame(p.Buffer, p.Frame, grContext) };
            }
        }
        finally
        {
            // One glFlush, then every keyed mutex is released. The elapsed time is split evenly
            // between copies: 3 copies in 6 ms are each recorded as 2 ms.
            if (prepared.Count > 0)
            {
                try
                {
                    using (var _ = lease.TryLeasePlatformGraphicsApi())
                    {
                        (_?.Context as IGlContext)?.GlInterface.Flush();
                        foreach (var p in prepared) p.Buffer.ImportedTexture!.ReleaseKeyedMutex(0);
                    }
                    var end = Stopwatch.GetTimestamp();
                    var copyTicks = (end - tick) / prepared.Count;
                    foreach (var p in prepared)
                    {
                        p.SwapChain.CloseCopy(p.Frame, p.Copied, copyTicks, end, p.PublishedAt);
                    }
                }
                finally
                {
                    // Releases the copyLock that each prepared swap chain has held since
                    // PrepareCompositorCopy, even when CloseCopy throws.
                    foreach (var p in prepared) p.SwapChain.copyLock.Exit();
                    prepared.Clear();
                }
            }
        }
    }

    /// <summary>
    /// Waits until the compositor has finished reading the chosen buffer, then returns its canvas.
    /// Exported textures hold the keyed mutex until EndFrame or SubmitPendingFrames releases it.
    /// Vulkan wraps the image in a new surface each frame, using the layout the reader left. The
    /// time spent waiting is recorded as RenderMutexWait.
    /// </summary>
    internal SKCanvas BeginFrame()
    {
        var wait = Stopwatch.GetTimestamp();
        var next = AcquireWrite();
        if (next.ExportedTexture is not null)
            next.ExportedTexture.AcquireKeyedMutex(0);
        else if (next.VulkanImage is not null)
        {
            next.VulkanSurface = SKSurface.Create(context.GrContext, next.CreateVulkanTexture(next.Layout), GRSurfaceOrigin.TopLeft, SKColorType.Rgba8888)
                ?? throw new InvalidOperationException("Unable to create surface for Vulkan image");
        }
        else if (next.MetalTexture != IntPtr.Zero)
        {
            // With one buffer, the write lock keeps OpenGpuCopy from reading while drawing goes
            // on. It is held until EndFrame or SubmitPendingFrames.
            if (buffers.Length == 1) next.EnterWrite();
            // Компоновщик должен закончить чтение этого буфера до новой записи.
            if (next.ReadSignal != 0)
                MetalInterop.SubmitWait(context.Metal!.CommandQueue, next.MetalEvent, next.ReadSignal);
        }
        else
        {
            if (buffers.Length == 1) next.EnterWrite();
            // Компоновщик должен закончить чтение этого буфера (см. OpenGlCopy).
            var sync = context.Sync;
            // Both fences are deleted and zeroed after the wait, so OpenGlCopy and
            // RemoveAllocations never see stale handles.
            sync.Wait(next.ReadSync);
            sync.Delete(next.ReadSync);
            sync.Delete(next.WriteSync);
            next.ReadSync = next.WriteSync = IntPtr.Zero;
        }
        Metrics?.Record(RenderTimingStage.RenderMutexWait, Stopwatch.GetTimestamp() - wait);
        return (next.VulkanSurface ?? next.Surface).Canvas;
    }

    /// <summary>
    /// With one buffer there is no choice. Otherwise the loop spins under disposeLock for a buffer
    /// that is neither published nor reading. Example: published A and reading B give C. With two
    /// buffers, published A and reading B give nothing; after 100 ms the check drops the reading
    /// condition and returns B.
    /// </summary>
    Buffer AcquireWrite()
    {
        Buffer? next;
        if (buffers.Length == 1)
        {
            using var _ = disposeLock.EnterScope();
            next = writing = buffers[0];
        }
        else
        {
            var spin = new SpinWait();
            var timeout = Stopwatch.GetTimestamp();
            while (true)
            {
                using (disposeLock.EnterScope())
                {
                    next = buffers.FirstOrDefault(e => e != published && e != reading);
                    if (next is null
                        && Stopwatch.GetElapsedTime(timeout).TotalMilliseconds > 100)
                        next = Array.Find(buffers, e => e != published);
                    // Читатель смотрит в published и держит reading, писатель — в оставшийся буфер.
                    if (next is not null)
                    {
                        writing = next;
                        break;
                    }
                }
                spin.SpinOnce();
            }
        }
        return next;
    }

    /// <summary>
    /// Gives direct access to the single buffer's surface. Metal and shared GL textures take no
    /// lock. An exported texture takes its keyed mutex, which UnlockSingleBuffer must release. With
    /// more buffers, or with Vulkan, it returns null.
    /// </summary>
    internal SKSurface? LockSingleBuffer()
    {
        if (buffers.Length == 1 && (buffers[0].MetalTexture != IntPtr.Zero || buffers[0].SharedTexture != null))
        {
            return buffers[0].Surface;
        }
        if (buffers.Length == 1 && buffers[0].ExportedTexture is { } texture)
        {
            texture.AcquireKeyedMutex(0);
            return buffers[0].Surface;
        }
        return null;
    }

    internal void UnlockSingleBuffer()
    {
        buffers[0].ExportedTexture?.ReleaseKeyedMutex(0);
    }

    /// <summary>
    /// Does nothing without a prior BeginFrame. A frame added to PendingFrames keeps its mutex or
    /// write lock and is not published yet; SubmitPendingFrames finishes it. If a flush throws, the
    /// lock is still released, the exception propagates and no frame is published.
    /// </summary>
    internal void EndFrame(bool submitNow = false)
    {
        var b = writing;
        if (b is null) return;

        if (b.ExportedTexture is not null)
        {
            if (RenderTuning.UseBatchFlush && !submitNow)
            {
                context.PendingFrames.Add(this);
                return;
            }
            try
            {
                context.GrContext.Flush();
                context.GlContext.GlInterface.Flush();
            }
            finally
            {
                b.ExportedTexture.ReleaseKeyedMutex(0);
            }
        }
        else if (b.VulkanImage is not null)
        {
            context.Submit();

            b.VulkanSurface?.Dispose();
            b.VulkanSurface = null;
            // OpenVulkanCopy wraps the image with this layout, so it has to match what the submit
            // left.
            b.Layout = VkImageLayoutColorAttachmentOptimal;
        }
        else if (b.MetalTexture != IntPtr.Zero)
        {
            if (RenderTuning.UseBatchFlush && !submitNow)
            {
                context.PendingFrames.Add(this);
                return;
            }
            try
            {
                context.GrContext.Flush();
                b.WriteSignal = context.SignalFramesWritten();
            }
            finally
            {
                b.ExitWrite();
            }
        }
        else
        {
            try
            {
                context.GrContext.Flush();
                b.WriteSync = context.Sync.Signal();
            }
            catch
            {
                b.ExitWrite();
                throw;
            }
        }
        // ExitWrite does nothing unless the write lock was entered, so calling it on every path is
        // harmless.
        PublishWrite(b);
        b.ExitWrite();
    }

    /// <summary>
    /// After this, HasNewFrame stays false until the next publish.
    /// </summary>
    internal void MarkShown()
    {
        using var _ = disposeLock.EnterScope();
        framesShown = framesPublished;
    }

    /// <summary>
    /// The first frame gets number 1. Clearing republish here means a new frame answers a pending
    /// Republish request.
    /// </summary>
    void PublishWrite(Buffer b)
    {
        CompositorRelease? target;
        using (disposeLock.EnterScope())
        {
            published = b;
            b.Frame = ++framesPublished;
            b.PublishedAt = Stopwatch.GetTimestamp();
            writing = null;
            republish = false;
            // Dirty rectangles are recorded only with one buffer, so the partial copy in
            // DirtyAccumulated only works there. Only the last 64 frames are kept. A compositor
            // further behind finds gaps and copies the whole frame.
            if (buffers.Length == 1)
            {
                frames.Enqueue((b.Frame, WritingDirty));
                while (frames.Count > 64) frames.Dequeue();
            }
            WritingDirty = null;
        }
        target = Volatile.Read(ref release);
        // A swap chain is queued for batch copy only for exported textures, with more than one
        // buffer, with batch copy on, and once a compositor thread is known. The exchange lets
        // only the first publish since the last dequeue add it.
        if (target != null && b.ExportedTexture != null && buffers.Length > 1 && RenderTuning.UseBatchCopy && Interlocked.Exchange(ref releaseQueued, 1) == 0)
            target.Pending.Enqueue(this);
        Metrics?.Published();
    }

    /// <summary>
    /// Compositor entry point. Runs under copyLock for the whole copy and draw, so cachedSurface
    /// stays consistent. Returns false when there is no GrContext, when disposed, or when no cache
    /// exists for this GrContext.
    /// </summary>
    internal bool Draw(ISkiaSharpApiLease lease, int renderDPI, AtlasRegion? region = null)
    {
        ReleaseCompositorResources();
        var grContext = lease.GrContext;
        if (grContext is null) return false;
        using var _ = copyLock.EnterScope();
        UpdateRelease();
        Buffer? buffer = null;
        long frame = 0;
        long publishedAt = 0;
        using (disposeLock.EnterScope())
        {
            if (disposed) return false;
            var candidate = published;
            if (candidate != null)
            {
                // Marked shown before copying. A failed copy that CloseCopy classes as Retry winds
                // framesShown back.
                framesShown = candidate.Frame;
                // A copy happens only for a new frame, a different GrContext or a missing cache.
                // Otherwise the cached surface is drawn again.
                if (candidate.Frame != lastCopied || cachedGrContext != grContext || cachedSurface == null)
                {
                    buffer = candidate;
                    frame = candidate.Frame;
                    publishedAt = candidate.PublishedAt;
                    // Setting reading keeps AcquireWrite away from this buffer until CloseCopy
                    // clears it.
                    reading = buffer;
                }
            }
        }
        var verified = false;
        if (buffer != null)
        {
            var copy = Stopwatch.GetTimestamp();
            try
            {
                verified = OpenCopy(buffer, frame, lease, grContext);
            }
            finally
            {
                var end = Stopwatch.GetTimestamp();
                CloseCopy(frame, verified, end - copy, end, publishedAt);
            }
        }
        var surface = cachedSurface;
        if (surface == null || cachedGrContext != grContext) return false;

        var canvas = lease.SkCanvas;
        if (region != null)
        {
            // The region resolves its source rectangle from the tag of the copied frame. That area
            // is drawn at the origin, scaled by 96/renderDPI: at 192 DPI the scale is 0.5.
            if (!region.TryGetLayout(cachedRegion, out var srcRect, out var editVersion)) return false;
            cachedSnapshot ??= surface.Snapshot();

            var state = canvas.Save();
            if (renderDPI != 96) canvas.Scale(96f / renderDPI);

            canvas.DrawImage(
                cachedSnapshot,
                SKRect.Create(srcRect.Left, srcRect.Top, srcRect.Width, srcRect.Height),
                SKRect.Create(0, 0, srcRect.Width, srcRect.Height));

            canvas.RestoreToCount(state);
            region.OnDrawn(editVersion);
        }
        else if (renderDPI == 96)
        {
            canvas.DrawSurface(surface, 0, 0);
        }
        else
        {
            var state = canvas.Save();
            canvas.Scale(96f / renderDPI);
            canvas.DrawSurface(surface, 0, 0);
            canvas.RestoreToCount(state);
        }
        // Counts as a reuse whenever no fresh verified copy happened, including when the copy
        // failed.
        if (!verified) Metrics?.ReusedFrame();
        return true;
    }

    static GlFenceSync CreateGlMutexSync(IGlContext glContext) => MutexSyncs.GetValue(glContext, static c => new(c.GlInterface));

    // Берёт опубликованный кадр в пакет копирования: при успехе copyLock и мьютекс импортированной текстуры остаются захваченными.
    void PrepareCompositorCopy(CompositorRelease owner, IGlContext glContext, GRContext grContext, List<BatchCopy> prepared)
    {
        if (!copyLock.TryEnter()) return;
        if (release != owner)
        {
            copyLock.Exit();
            return;
        }
        Buffer current;
        long frame, publishedAt;
        using (disposeLock.EnterScope())
        {
            var b = published;
            if (disposed || reading is not null || b?.ExportedTexture is null || b.Frame == lastCopied && cachedGrContext == grContext && cachedSurface != null)
            {
                copyLock.Exit();
                return;
            }
            current = b;
            frame = b.Frame;
            publishedAt = b.PublishedAt;
            reading = current;
        }
        var copied = false;
        try
        {
            if (current.Import(glContext, grContext, context.GlContext, Width, Height) && current.ImportedTexture != null)
            {
                var wait = Stopwatch.GetTimestamp();
                current.ImportedTexture.AcquireKeyedMutex(0);
                copied = true;
                Metrics?.Record(RenderTimingStage.CompositorMutexWait, Stopwatch.GetTimestamp() - wait);
                prepared.Add(new(this, current, frame, publishedAt));
            }
        }
        finally
        {
            // If import or mutex acquisition failed, reading and copyLock are given back right
            // away, since this item is not added to the batch.
            if (!copied)
            {
                using (disposeLock.EnterScope())
                {
                    reading = null;
                }
                copyLock.Exit();
            }
        }
    }

    /// <summary>
    /// Called under copyLock. When a swap chain is first drawn on a thread, or moves to another
    /// thread, resources made with the old GRContext are queued back to the old thread. The write
    /// pairs with the writer's Volatile.Read in PublishWrite.
    /// </summary>
    void UpdateRelease()
    {
        var target = compositorRelease ??= new();
        var current = release;
        if (current == target) return;
        current?.Releases.Enqueue(new RetiredResources(this));
        Volatile.Write(ref release, target);
    }

    /// <summary>
    /// Picks the copy path by backend. With one shared-texture buffer, the writer draws into the
    /// same texture that is read. BeginFrame's EnterWrite and this WriteLock keep the two apart.
    /// Exported textures rely on their keyed mutex instead.
    /// </summary>
    bool OpenCopy(Buffer buffer, long frame, ISkiaSharpApiLease lease, GRContext grContext)
    {
        if (buffer.VulkanImage is not null)
            return OpenVulkanCopy(buffer, frame, lease, grContext);
        if (buffer.MetalTexture != IntPtr.Zero)
            return OpenGpuCopy(buffer, frame, lease, grContext);
        if (buffers.Length != 1 || buffer.SharedTexture is null)
            return OpenGlCopy(buffer, frame, lease, grContext);
        // Один буфер — писатель пишет в ту же текстуру, из которой читаем.
        var copyWait = Stopwatch.GetTimestamp();
        buffer.WriteLock.Enter();
        try
        {
            Metrics?.Record(RenderTimingStage.CompositorMutexWait, Stopwatch.GetTimestamp() - copyWait);
            return OpenGlCopy(buffer, frame, lease, grContext);
        }
        finally
        {
            buffer.WriteLock.Exit();
        }
    }

    /// <summary>
    /// Imports the writer's texture into the compositor GL context. It then waits on the keyed
    /// mutex, or, for shared textures, on the writer's fence. The Skia copy runs outside the
    /// platform lease. If the import fails, it returns false before any lock is taken.
    /// </summary>
    bool OpenGlCopy(Buffer buffer, long frame, ISkiaSharpApiLease lease, GRContext grContext)
    {
        using (var api = lease.TryLeasePlatformGraphicsApi())
        {
            if (api?.Context is not IGlContext glContext) return false;
            if (!buffer.Import(glContext, grContext, context.GlContext, Width, Height)) return false;
            var wait = Stopwatch.GetTimestamp();
            if (buffer.ImportedTexture is { } imported)
                imported.AcquireKeyedMutex(0);
            else
                CreateGlMutexSync(glContext).Wait(buffer.WriteSync);
            Metrics?.Record(RenderTimingStage.CompositorMutexWait, Stopwatch.GetTimestamp() - wait);
        }
        try
        {
            return OpenCopyFrame(buffer, frame, grContext);
        }
        finally
        {
            // Always undoes the wait: it flushes and releases the mutex, or it replaces the read
            // fence with a new one. BeginFrame waits on that fence before it overwrites the
            // buffer.
            using var api = lease.TryLeasePlatformGraphicsApi();
            var glContext = api?.Context as IGlContext;
            if (buffer.ImportedTexture is { } imported)
            {
                glContext?.GlInterface.Flush();
                imported.ReleaseKeyedMutex(0);
            }
            else if (glContext is not null)
            {
                var sync = CreateGlMutexSync(glContext);
                sync.Delete(buffer.ReadSync);
                buffer.ReadSync = sync.Signal();
            }
        }
    }

    /// <summary>
    /// The compositor's Vulkan device must be the render device, compared by handle. Otherwise it
    /// returns false. Each copy redraws the whole image, with no partial copy.
    /// </summary>
    bool OpenVulkanCopy(Buffer buffer, long frame, ISkiaSharpApiLease lease, GRContext grContext)
    {
        using (var api = lease.TryLeasePlatformGraphicsApi())
        {
            if (api?.Context is not IVulkanPlatformGraphicsContext v || v.Device.Handle != context.Vulkan.Device.Handle)
                return false;
        }
        var result1 = false;
        try
        {
            using (var image = SKImage.FromTexture(grContext, buffer.CreateVulkanTexture(buffer.Layout), GRSurfaceOrigin.TopLeft, SKColorType.Rgba8888, SKAlphaType.Premul))
            {
                if (image is null) return false;
                if (cachedSurface is null || cachedGrContext != grContext)
                {
                    cachedSurface?.Dispose();
                    cachedSurface = SKSurface.Create(grContext, true, new SKImageInfo(Width, Height, SKColorType.Rgba8888, SKAlphaType.Premul));
                    cachedGrContext = grContext;
                    if (cachedSurface is null) return false;
                }
                var canvas = cachedSurface.Canvas;
                canvas.Clear(SKColors.Transparent);
                canvas.DrawImage(image, 0, 0);
                result1 = true;
                lastCopied = frame;
                return true;
            }
        }
        finally
        {
            using (lease.TryLeasePlatformGraphicsApi())
            {
                // After a successful copy the image is recorded as shader-read-only. The writer's
                // next BeginFrame hands that layout back to Skia.
                if (result1)
                    buffer.Layout = VkImageLayoutShaderReadOnlyOptimal;
            }
        }
    }

    /// <summary>
    /// With one buffer, the write lock keeps the writer out of the Metal texture for the whole
    /// read.
    /// </summary>
    bool OpenGpuCopy(Buffer buffer, long frame, ISkiaSharpApiLease lease, GRContext grContext)
    {
        if (buffers.Length != 1) return OpenGpuCopyExclusive(buffer, frame, lease, grContext);
        // Один буфер — писатель пишет в ту же текстуру, из которой читаем.
        var copyWait = Stopwatch.GetTimestamp();
        buffer.WriteLock.Enter();
        try
        {
            Metrics?.Record(RenderTimingStage.CompositorMutexWait, Stopwatch.GetTimestamp() - copyWait);
            return OpenGpuCopyExclusive(buffer, frame, lease, grContext);
        }
        finally
        {
            buffer.WriteLock.Exit();
        }
    }

    /// <summary>
    /// The compositor's Metal device must be the render device. Waits for the writer's event value
    /// and the previous read are queued on the compositor queue. BindContext drops an SKImage made
    /// for another GrContext.
    /// </summary>
    bool OpenGpuCopyExclusive(Buffer buffer, long frame, ISkiaSharpApiLease lease, GRContext grContext)
    {
        nint sharedQueue;
        using (var _ = lease.TryLeasePlatformGraphicsApi())
        {
            var d = _?.Context as IMetalDevice;
            if (d is null || d.Device != context.Metal!.Device) return false;
            sharedQueue = d.CommandQueue;
            MetalInterop.SubmitWait(sharedQueue, context.MetalWriteEvent, buffer.WriteSignal);
            if (buffer.ReadSignal != 0)
                MetalInterop.SubmitWait(sharedQueue, buffer.MetalEvent, buffer.ReadSignal);
        }
        buffer.BindContext(grContext);
        try
        {
            return OpenCopyFrame(buffer, frame, grContext);
        }
        finally
        {
            // The next read value is signalled even when the copy failed. Example: ReadSignal 4
            // submits 5, and the writer's next BeginFrame waits for 5. That value is therefore
            // always signalled.
            using (lease.TryLeasePlatformGraphicsApi())
            {
                var signal = buffer.ReadSignal + 1;
                MetalInterop.SubmitSignal(sharedQueue, buffer.MetalEvent, signal);
                buffer.ReadSignal = signal;
            }
        }
    }

    /// <summary>
    /// Src blending replaces dirty pixels, transparent ones included, instead of blending new
    /// content over the old frame.
    /// </summary>
    static readonly SKPaint copyPatch = new() { BlendMode = SKBlendMode.Src };

    /// <summary>
    /// The buffer's SKImage is made once per import context and reused. A new or replaced cache
    /// surface always gets a full clear and draw. Partial copy needs an existing cache and
    /// UsePartialCopy. The stale snapshot is always dropped, so region drawing snapshots again.
    /// </summary>
    bool OpenCopyFrame(Buffer buffer, long frame, GRContext grContext)
    {
        if (buffer.SkImage is null)
        {
            buffer.SkImage = SKImage.FromTexture(grContext, buffer.CreateBackendTexture(Width, Height), GRSurfaceOrigin.TopLeft, SKColorType.Rgba8888, SKAlphaType.Premul);
        }
        if (buffer.SkImage is null) return false;
        cachedSnapshot?.Dispose();
        cachedSnapshot = null;
        var cachedNew = cachedSurface is null || cachedGrContext != grContext;
        if (cachedNew)
        {
            cachedSurface?.Dispose();
            cachedSurface = SKSurface.Create(grContext, true, new SKImageInfo(Width, Height, SKColorType.Rgba8888, SKAlphaType.Premul));
            cachedGrContext = grContext;
            if (cachedSurface is null) return false;
        }
        var canvas = cachedSurface!.Canvas;
        var old = this.lastCopied;
        var runs = !cachedNew && RenderTuning.UsePartialCopy ? DirtyAccumulated(old, frame) : null;
        if (runs is null)
        {
            canvas.Clear(SKColors.Transparent);
            canvas.DrawImage(buffer.SkImage, 0, 0);
        }
        else
        {
            foreach (var dirty in runs)
            {
                var rect = SKRect.Create(dirty.Left, dirty.Top, dirty.Width, dirty.Height);
                canvas.DrawImage(buffer.SkImage, rect, rect, copyPatch);
            }
        }
        lastCopied = frame;
        cachedRegion = buffer.Tag;
        return true;
    }

    // Объединение грязных прямоугольников кадров (oldFrame, frame]; null — копировать кадр целиком.
    List<SKRectI>? DirtyAccumulated(long oldFrame, long frame)
    {
        if (oldFrame <= 0 || frame <= oldFrame) return null;
        var accumulated = new HashSet<SKRectI>();
        long frames = 0;
        lock (disposeLock)
        {
            foreach (var queued in this.frames)
            {
                var f = queued.Frame;
                var dirty = queued.Dirty;
                if (f <= oldFrame || f > frame) continue;
                if (dirty is null) return null;
                accumulated.UnionWith(dirty);
                frames++;
            }
        }
        if (frames != frame - oldFrame || accumulated.Count > 8) return null;
        long area = 0;
        foreach (var dirty in accumulated) area += (long)dirty.Width * dirty.Height;
        return area * 2 <= (long)Width * Height ? [.. accumulated] : null;
    }

    /// <summary>
    /// Clearing reading frees the buffer for the writer. Retry makes HasNewFrame true again,
    /// because a failed copy leaves lastCopied older than framesPublished. Republish sets the flag
    /// and asks the writer to render, outside the lock. Latency is reported as Stopwatch ticks from
    /// publish to copy, on a frame's first verified copy only.
    /// </summary>
    void CloseCopy(long frame, bool verified, long copyTicks, long now, long published)
    {
        var requestRender = false;
        using (disposeLock.EnterScope())
        {
            reading = null;
            switch (copyRetries.Complete(frame, verified))
            {
                case CopyRetryPolicy.CopyRetryAction.Retry:
                    framesShown = lastCopied;
                    break;
                case CopyRetryPolicy.CopyRetryAction.Republish:
                    republish = requestRender = !disposed;
                    break;
            }
        }
        if (requestRender) context.RenderRequested?.Invoke();
        Metrics?.Copied(verified, copyTicks, verified && lastMeasuredFrame != frame ? (long?)(now - published) : null);
        if (verified) lastMeasuredFrame = frame;
    }

    readonly record struct BatchCopy(GpuSwapChain SwapChain, Buffer Buffer, long Frame, long PublishedAt, bool Copied = false);

    /// <summary>
    /// State for each compositor thread. Releases holds disposables bound to that thread's
    /// GRContext. Pending holds swap chains with new batch-copy frames. Prepared is a reused list.
    /// LastCompositionTick starts at MinValue, so the first call always passes.
    /// </summary>
    sealed class CompositorRelease
    {
        internal ConcurrentQueue<IDisposable> Releases { get; } = new();
        internal ConcurrentQueue<GpuSwapChain> Pending { get; } = new();
        internal List<BatchCopy> Prepared { get; } = new();
        internal TimeSpan LastCompositionTick { get; set; } = TimeSpan.MinValue;
        internal long NextTrimCheckAtMs { get; set; }
    }

    sealed class Buffer
    {
        /// <summary>
        /// Makes EnterWrite and ExitWrite safe to repeat, so EndFrame can always call ExitWrite
        /// even when BeginFrame did not enter.
        /// </summary>
        bool writeEntered;
        readonly IGlExportableExternalImageTexture? exportedTexture;
        readonly ICompositionImportableOpenGlSharedTexture? sharedTexture;
        readonly IPlatformHandle? handle;
        readonly SKSurface? surface;
        readonly VulkanImage? vulkanImage;
        readonly nint metalTexture;
        readonly nint metalEvent;
        readonly Lock write = new();
        ulong writeSignal;
        ulong readSignal;
        SKSurface? vulkanSurface;
        uint layout;
        readonly IDisposable allocations;
        IGlExternalImageTexture? importedTexture;
        GRContext? importContext;
        SKImage? skImage;
        long frame;
        object? tag;
        long publishedAt;
        nint writeSync, readSync;
        readonly GlFenceSync? sync;
        readonly VulkanImages? vulkanImages;
        readonly uint vulkanQueueFamily;

        /// <summary>
        /// The backend is chosen by the first that is available: Vulkan images, then Metal, then
        /// compositor shared textures, then exported external images. Only the GL paths keep the
        /// fence helper that RemoveAllocations uses. On failure, each path frees what it has
        /// already created before rethrowing.
        /// </summary>
        internal Buffer(GpuRenderContext context, int width, int height)
        {
            allocations = new BufferRelease(this);
            if (context.VulkanImages is { } images)
            {
                vulkanImage = images.Create(width, height);
                vulkanImages = images;
                vulkanQueueFamily = context.Vulkan.Device.GraphicsQueueFamilyIndex;
                Layout = VkImageLayoutUndefined;
                return;
            }
            if (context.Metal is { } m)
            {
                metalTexture = MetalInterop.NewTexture(m.Device, width, height);
                try
                {
                    metalEvent = MetalInterop.NewEvent(m.Device);
                    surface = SKSurface.Create(context.GrContext,
                        new GRBackendTexture(width, height, false, new GRMtlTextureInfo(MetalTexture)), GRSurfaceOrigin.TopLeft, SKColorType.Rgba8888)
                        ?? throw new InvalidOperationException("Unable to create surface for Metal texture");
                }
                catch
                {
                    MetalInterop.Release(MetalEvent);
                    MetalInterop.Release(MetalTexture);
                    throw;
                }
                return;
            }
            var size = new PixelSize(width, height);
            IDisposable owner;
            GRBackendTexture backendTexture;
            if (context.CompositorTextures is { } cs)
            {
                sharedTexture = cs.CreateSharedTextureForComposition(context.GlContext, size);
                owner = SharedTexture!;
                backendTexture = SharedGpuTexture(SharedTexture!);
                context.GrContext.ResetContext(unchecked((GRBackendState)(-1)));
            }
            else
            {
                exportedTexture = context.ExternalObjects!.CreateImage(GpuRenderContext.SharedImageHandleType, size, PlatformGraphicsExternalImageFormat.R8G8B8A8UNorm);
                owner = ExportedTexture!;
                backendTexture = new GRBackendTexture(width, height, false,
                    new GRGlTextureInfo((uint)ExportedTexture!.TextureType, (uint)ExportedTexture.TextureId, (uint)ExportedTexture.InternalFormat));
            }
            try
            {
                // The handle of the exported image is what Import later passes to the compositor's
                // external-objects feature.
                handle = ExportedTexture?.GetHandle();
                surface = SKSurface.Create(context.GrContext, backendTexture, GRSurfaceOrigin.TopLeft, SKColorType.Rgba8888)
                    ?? throw new InvalidOperationException("Unable to create surface for shared texture");
            }
            catch
            {
                owner.Dispose();
                throw;
            }
            sync = context.Sync;
        }

        internal IGlExportableExternalImageTexture? ExportedTexture => exportedTexture;
        internal ICompositionImportableOpenGlSharedTexture? SharedTexture => sharedTexture;
        internal IPlatformHandle? SharedTextureHandle => handle;
        internal SKSurface Surface => surface!;
        internal VulkanImage? VulkanImage => vulkanImage;
        internal nint MetalTexture => metalTexture;
        internal nint MetalEvent => metalEvent;
        internal Lock WriteLock => write;
        internal ulong WriteSignal { get => writeSignal; set => writeSignal = value; }
        internal ulong ReadSignal { get => readSignal; set => readSignal = value; }
        internal SKSurface? VulkanSurface { get => vulkanSurface; set => vulkanSurface = value; }
        internal uint Layout { get => layout; set => layout = value; }
        internal IDisposable Allocations => allocations;
        internal IGlExternalImageTexture? ImportedTexture { get => importedTexture; private set => importedTexture = value; }
        internal GRContext? ImportContext { get => importContext; private set => importContext = value; }
        internal SKImage? SkImage { get => skImage; set => skImage = value; }
        internal long Frame { get => frame; set => frame = value; }
        internal object? Tag { get => tag; set => tag = value; }
        internal long PublishedAt { get => publishedAt; set => publishedAt = value; }
        internal nint WriteSync { get => writeSync; set => writeSync = value; }
        internal nint ReadSync { get => readSync; set => readSync = value; }

        /// <summary>
        /// The result is cached per GrContext; a different one first disposes the old SKImage and
        /// imported texture. Shared textures only need the GL contexts to be shared. Exported
        /// images need a supported handle descriptor and are imported at swap chain size. On false,
        /// ImportContext stays null, so the next call tries again.
        /// </summary>
        internal bool Import(IGlContext glContext, GRContext grContext, IGlContext renderContext, int width, int height)
        {
            if (ImportContext == grContext) return true;
            ReleaseAllContextsResources();
            if (sharedTexture is not null)
            {
                if (!glContext.IsSharedWith(renderContext)) return false;
                ImportContext = grContext;
                return true;
            }
            var f = glContext.TryGetFeature<IGlContextExternalObjectsFeature>();
            if (f is null || SharedTextureHandle is null || !f.SupportedImportableExternalImageTypes.Contains(SharedTextureHandle.HandleDescriptor, StringComparer.Ordinal))
                return false;
            ImportedTexture = f.ImportImage(SharedTextureHandle, new() { Width = width, Height = height, Format = PlatformGraphicsExternalImageFormat.R8G8B8A8UNorm });
            ImportContext = grContext;
            return true;
        }

        /// <summary>
        /// Metal and shared textures use their own objects. The exported path needs Import to have
        /// succeeded, since it reads ImportedTexture.
        /// </summary>
        internal GRBackendTexture CreateBackendTexture(int width, int height)
        {
            if (metalTexture != IntPtr.Zero) return new(width, height, false, new GRMtlTextureInfo(metalTexture));
            if (sharedTexture != null) return SharedGpuTexture(sharedTexture);
            var t = ImportedTexture!;
            return new(width, height, false, new GRGlTextureInfo((uint)t.TextureType, (uint)t.TextureId, (uint)t.InternalFormat));
        }

        internal void EnterWrite()
        {
            if (writeEntered) return;
            write.Enter();
            writeEntered = true;
        }

        internal void ExitWrite()
        {
            if (!writeEntered) return;
            writeEntered = false;
            write.Exit();
        }

        /// <summary>
        /// The Metal version of Import: it only drops objects made with another GrContext.
        /// </summary>
        internal void BindContext(GRContext grContext)
        {
            if (ImportContext == grContext) return;
            ReleaseAllContextsResources();
            ImportContext = grContext;
        }

        /// <summary>
        /// Frees the writer-side objects and the GL fences. Called through BufferRelease, or from
        /// the constructor's failure path.
        /// </summary>
        internal void RemoveAllocations()
        {
            surface?.Dispose();
            vulkanSurface?.Dispose();
            MetalInterop.Release(metalTexture);
            MetalInterop.Release(metalEvent);
            if (vulkanImage != null)
                vulkanImages!.Release(vulkanImage);
            exportedTexture?.Dispose();
            sharedTexture?.Dispose();
            sync?.Delete(WriteSync);
            sync?.Delete(ReadSync);
            readSync = writeSync = IntPtr.Zero;
        }

        /// <summary>
        /// Disposes compositor objects at once on the current thread. Retire instead gives them to
        /// a list to be disposed later on their owning thread. Both clear ImportContext, so the
        /// next copy imports again.
        /// </summary>
        internal void ReleaseAllContextsResources()
        {
            skImage?.Dispose();
            skImage = null;
            ImportedTexture?.Dispose();
            ImportedTexture = null;
            ImportContext = null;
        }

        internal void Retire(List<IDisposable> list)
        {
            if (skImage != null) list.Add(skImage);
            if (ImportedTexture != null) list.Add(ImportedTexture);
            skImage = null;
            ImportedTexture = null;
            ImportContext = null;
        }

        /// <summary>
        /// The layout passed here has to match the image's actual layout. The caller supplies it
        /// from Layout.
        /// </summary>
        internal GRBackendTexture CreateVulkanTexture(uint imageLayout)
        {
            var t = vulkanImage!;
            return new GRBackendTexture(t.Width, t.Height, new GRVkImageInfo
            {
                Image = t.Image,
                Alloc = new() { Memory = t.Memory, Size = t.MemorySize },
                ImageTiling = 0,
                ImageLayout = imageLayout,
                Format = VkFormatR8G8B8A8Unorm,
                ImageUsageFlags = VkImageUsageTransferSrc | VkImageUsageTransferDst | VkImageUsageSampled | VkImageUsageColorAttachment,
                SampleCount = 1,
                LevelCount = 1,
                CurrentQueueFamily = vulkanQueueFamily,
            });
        }

        static GRBackendTexture SharedGpuTexture(ICompositionImportableOpenGlSharedTexture texture)
        {
            // GL_RGBA передаётся Skia как GL_RGBA8.
            var format = texture.InternalFormat == GlConsts.GL_RGBA ? GlConsts.GL_RGBA8 : texture.InternalFormat;
            return new(texture.Size.Width, texture.Size.Height, false,
                new GRGlTextureInfo(GlConsts.GL_TEXTURE_2D, (uint)texture.TextureId, (uint)format));
        }
    }

    /// <summary>
    /// Lets context.Release dispose a buffer's writer-side objects without holding the Buffer type.
    /// </summary>
    sealed class BufferRelease(Buffer buffer) : IDisposable
    {
        public void Dispose() => buffer.RemoveAllocations();
    }

    // Ресурсы, привязанные к GRContext композиции, — освобождаются на треде композиции.
    sealed class RetiredResources : IDisposable
    {
        readonly List<IDisposable> resources = new();

        internal RetiredResources(GpuSwapChain owner)
        {
            foreach (var buffer in owner.buffers)
                buffer.Retire(resources);
            if (owner.cachedSnapshot != null) resources.Add(owner.cachedSnapshot);
            if (owner.cachedSurface != null) resources.Add(owner.cachedSurface);
            owner.cachedSnapshot = null;
            owner.cachedSurface = null;
            owner.cachedGrContext = null;
        }

        public void Dispose()
        {
            foreach (var d in resources) d.Dispose();
        }
    }
}
