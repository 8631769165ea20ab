using System;
using System.Diagnostics;
using System.Threading;
using Avalonia.Platform;
using Avalonia.Vulkan;
using SkiaSharp;

namespace TradeApp.Controls.Render;

/// <summary>
/// The render loop of one slot of a RenderThreadPool: a background thread that, when asked (or when
/// an object's timed delay runs out), builds the background, middle and special command lists of
/// the objects it holds and hands them back to them. While an exclusive object is set (full screen),
/// only that object is drawn.
/// </summary>
public sealed class RenderThread : IDisposable
{
    private static long purgeBytes = -1;

    private readonly RenderThreadPool owner;
    private readonly AutoResetEvent wake = new(false);
    private readonly Thread thread;
    private readonly SmoothedFpsCounter fps = new();
    private IRenderObject[] render = [];
    private IRenderObject? exclusiveRender;
    private volatile bool disposed;
    private volatile bool gpuInitialized;

    internal RenderThread(RenderThreadPool owner, IPlatformGraphics? graphics, IVulkanPlatformGraphicsContext? vulkan)
    {
        this.owner = owner;
        Metrics = new RenderStatisticsCollector(Stopwatch.GetTimestamp(), GC.GetAllocatedBytesForCurrentThread());
        thread = new Thread(() => Run(graphics, vulkan)) { IsBackground = true, Name = "Render" };
        thread.Start();
    }

    /// <summary>Milliseconds between frames when the frame-rate limit is on (30 frames a second).</summary>
    internal static double DelayPerFrame => 1000.0 / 30;

    internal IRenderObject[] Render => Volatile.Read(ref render);

    internal IRenderObject? ExclusiveRender => Volatile.Read(ref exclusiveRender);

    internal GpuRenderContext? Gpu { get; private set; }

    internal bool IsGpuInitialized => gpuInitialized;

    internal RenderStatisticsCollector Metrics { get; }

    internal bool IsCurrentThread => Thread.CurrentThread == thread;

    /// <summary>Asks for a purge of Skia's unlocked resources down to the given bytes, done by the next TryPurge.</summary>
    internal static void NeedPurge(long bytes) => Interlocked.Exchange(ref purgeBytes, Math.Max(0, bytes));

    /// <summary>Runs an asked-for purge on the compositor's context.</summary>
    internal static void TryPurge(GRContext? context)
    {
        var bytes = Interlocked.Exchange(ref purgeBytes, -1);
        if (bytes < 0 || context == null)
            return;
        context.PurgeUnlockedResources(bytes, preferScratchResources: true);
    }

    internal void RequestRender() => wake.Set();

    /// <summary>The compositor ticked: objects waiting on a shown frame may be built again.</summary>
    internal void OnCompositorTick(long now) => RequestRender();

    internal void SetExclusive(IRenderObject renderObject) => owner.SetExclusive(renderObject);

    internal void SetExclusiveCore(IRenderObject renderObject)
    {
        Volatile.Write(ref exclusiveRender, renderObject);
        RequestRender();
    }

    internal void ClearExclusiveCore(IRenderObject renderObject)
    {
        if (Interlocked.CompareExchange(ref exclusiveRender, null, renderObject) == renderObject)
            RequestRender();
    }

    internal void AddToRender(IRenderObject renderObject)
    {
        AddMovedToRender(renderObject);
        renderObject.NeedCalculateForeground = true;
    }

    /// <summary>Takes an object that another thread drew; its layers stay as they were until rebuilt.</summary>
    internal void AddMovedToRender(IRenderObject renderObject)
    {
        IRenderObject[] current, next;
        do
        {
            current = Volatile.Read(ref render);
            if (Array.IndexOf(current, renderObject) >= 0)
                return;
            next = [.. current, renderObject];
        } while (Interlocked.CompareExchange(ref render, next, current) != current);

        renderObject.RenderThread = this;
        RequestRender();
    }

    internal void RemoveFromRender(IRenderObject renderObject)
    {
        IRenderObject[] current, next;
        do
        {
            current = Volatile.Read(ref render);
            if (Array.IndexOf(current, renderObject) < 0)
                return;
            next = Array.FindAll(current, x => !ReferenceEquals(x, renderObject));
        } while (Interlocked.CompareExchange(ref render, next, current) != current);
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        wake.Set();
        if (Thread.CurrentThread != thread)
            thread.Join(1000);
        Gpu?.Dispose();
        wake.Dispose();
    }

    private void Run(IPlatformGraphics? graphics, IVulkanPlatformGraphicsContext? vulkan)
    {
        try
        {
            if (vulkan != null)
                Gpu = GpuRenderContext.TryCreateVulkan(vulkan);
            else if (RenderTuning.UseGpu)
                Gpu = GpuRenderContext.TryCreate(graphics);
        }
        finally
        {
            gpuInitialized = true;
        }

        int wait = 100;
        while (!disposed)
        {
            var woken = wake.WaitOne(wait);
            if (disposed)
                break;
            Metrics.Woken(woken ? RenderWakeReason.Request : RenderWakeReason.Timer);

            var start = Stopwatch.GetTimestamp();
            wait = 100;
            var exclusive = ExclusiveRender;
            foreach (var renderObject in exclusive != null ? [exclusive] : Render)
            {
                var passStart = Stopwatch.GetTimestamp();
                try
                {
                    RenderOne(renderObject);
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e);
                }
                // The pool's balancer moves objects between threads by these costs.
                renderObject.Info?.AddCost(Stopwatch.GetTimestamp() - passStart);

                var delay = renderObject.GetTimedRenderDelay();
                if (delay >= 0)
                    wait = Math.Min(wait, delay);
            }

            Metrics.Iteration(Stopwatch.GetTimestamp() - start);
        }
    }

    /// <summary>
    /// One object's pass: the layers it says are due are built off the UI thread and handed back,
    /// then its compositor is woken to show them.
    /// </summary>
    private void RenderOne(IRenderObject renderObject)
    {
        if (renderObject.IsDisposing || renderObject.IsNotVisible || renderObject.IsEmpty)
            return;

        var needBack = renderObject.NeedRender();
        var needMiddle = needBack || renderObject.NeedMiddleRender();
        var needSpecial = renderObject.UseSpecialLayer && renderObject.NeedSpecialRender();
        if (!needBack && !needMiddle && !needSpecial && !renderObject.NeedCalculateForeground)
        {
            Metrics.Skipped(false);
            return;
        }

        // The layers are built under the frame's render lock, which the compositor holds while it
        // recreates the surfaces and rebuilds every layer itself (a chart drawn without a GPU).
        using var scope = (renderObject.Info?.RenderLock ?? new Lock()).EnterScope();
        var timestamp = Stopwatch.GetTimestamp();
        // New options (a key frame or new data) rebuild the background and middle layers; without
        // them only the special layers that are due are built, and the compositor is woken for the
        // foreground (the crosshair, a hovered button).
        if (renderObject.BeforeRender(needBack, needMiddle))
            needBack = needMiddle = true;
        else
            needBack = needMiddle = false;
        Metrics.Record(RenderTimingStage.BeforeRender, Stopwatch.GetTimestamp() - timestamp);

        var gpu = Gpu;
        if (gpu != null)
            renderObject.PrepareLayers(gpu);

        var rect = renderObject.RenderRect;
        var frames = fps.GetSmoothedFps();
        long back = 0, middle = 0, special = 0;
        if (needBack)
        {
            timestamp = Stopwatch.GetTimestamp();
            renderObject.BackUpdate(frames, renderObject.RenderBackgound(rect), false);
            back = Stopwatch.GetTimestamp() - timestamp;
            Metrics.Record(RenderTimingStage.Background, back);
        }

        if (needMiddle)
        {
            timestamp = Stopwatch.GetTimestamp();
            renderObject.MiddleUpdate(frames, renderObject.RenderMiddle(rect), false);
            middle = Stopwatch.GetTimestamp() - timestamp;
            Metrics.Record(RenderTimingStage.Middle, middle);
        }

        if (needSpecial)
        {
            timestamp = Stopwatch.GetTimestamp();
            renderObject.SpecialUpdate(renderObject.RenderSpecial(rect), false);
            special = Stopwatch.GetTimestamp() - timestamp;
            Metrics.Record(RenderTimingStage.Special, special);
        }

        if (gpu != null)
            renderObject.PresentLayers(gpu);

        fps.Update();
        renderObject.SetAdditionalInfo(frames, (int)back, (int)middle, (int)special);
        Metrics.Built();
        renderObject.WakeCompositor();
    }
}
