/*
 * Creates and owns a GPU drawing context for rendering outside the compositor. The backend is one
 * of four: a standalone GLES context that can export D3D11 shared handles, an OpenGL context
 * shared with the compositor, the compositor's own Vulkan device, or a Metal queue on macOS.
 * Shared contexts depend on a one-time negotiation: RequestCompositorSharing starts
 * NegotiateAsync, which settles a static task that TryCreateShared blocks on, and for Vulkan the
 * negotiation waits for OfferCompositorVulkan to run inside a compositor drawing pass. An instance
 * hands out presenters, disposes registered owners on Dispose, and queues releases from any thread
 * until ProcessReleased drains them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Metal;
using Avalonia.OpenGL;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.Skia;
using Avalonia.Threading;
using Avalonia.Vulkan;
using TradeApp.Core;
using TradeApp.Models.Notification;
using SkiaSharp;

namespace TradeApp.Controls.Render;

public sealed class GpuRenderContext : IDisposable
{
    /// <summary>
    /// 100663296 bytes is 96 MiB. This limit is applied to every GRContext created here.
    /// </summary>
    internal const long ResourceCacheLimitBytes = 100663296L;

    /// <summary>
    /// TryCreate accepts a standalone OpenGL context only if its external objects feature can
    /// export images of this type, matched by ordinal comparison.
    /// </summary>
    internal static readonly string SharedImageHandleType = "D3D11TextureGlobalSharedHandle";

    // The negotiated compositor device: an OpenGL sharing feature, a Vulkan context or null.
    private static readonly TaskCompletionSource<object?> CompositorDevice = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Completed by OfferCompositorVulkan with the compositor's Vulkan context, and awaited by
    /// NegotiateAsync for up to ten seconds. Asynchronous continuations keep the awaiting code off
    /// the drawing thread that calls TrySetResult.
    /// </summary>
    private static readonly TaskCompletionSource<IVulkanPlatformGraphicsContext?> CompositorVulkanTask = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Holds resources passed to Release until ProcessReleased drains them, and is closed on
    /// Dispose.
    /// </summary>
    private readonly ResourceReleaseQueue releases = new();
    /// <summary>
    /// Used as a concurrent set, so the byte value is ignored. Every owner still registered when
    /// Dispose runs is disposed there.
    /// </summary>
    private readonly ConcurrentDictionary<RenderInfo, byte> owners = new();

    // Per-thread cache of the adapter of the last seen compositor GRContext.
    [ThreadStatic]
    private static (GRContext Context, long Adapter) compositorAdapterCache;

    /// <summary>
    /// Set to 1 by Interlocked.Exchange the first time a compositor is found, so negotiation starts
    /// at most once per process.
    /// </summary>
    private static int sharingRequested;

    /// <summary>
    /// Is 1 only while NegotiateAsync waits for a Vulkan offer, so OfferCompositorVulkan returns at
    /// once on every other frame.
    /// </summary>
    private static int vulkanOfferPending;

    /// <summary>
    /// Counter of Metal shared-event values. SignalFramesWritten increments it before signalling,
    /// so the first signalled value is 1.
    /// </summary>
    private ulong waitMyFrameEnter;

    private GpuRenderContext(IGlContext? glContext, IGlContextExternalObjectsFeature? externalObjects, GRContext grContext)
    {
        GlContext = glContext;
        ExternalObjects = externalObjects;
        GrContext = grContext;
    }

    internal IGlContext? GlContext { get; }
    internal IVulkanPlatformGraphicsContext? Vulkan { get; private init; }
    internal VulkanImages? VulkanImages { get; private init; }
    internal IMetalDevice? Metal { get; private init; }
    internal nint MetalWriteEvent { get; private init; }

    /// <summary>
    /// Checks Vulkan first, then Metal, then whether compositor texture sharing is set, which
    /// separates shared OpenGL from the standalone ANGLE context.
    /// </summary>
    internal string? Description => Vulkan switch
    {
        not null => "Vulkan, device of the compositor",
        null => Metal switch
        {
            not null => "Metal, own queue on the device of the compositor",
            null => CompositorTextures == null
                ? "ANGLE, own D3D11 device"
                : $"OpenGL shared with the compositor, {GlContext?.Version.Type} {GlContext?.Version.Major}.{GlContext?.Version.Minor}"
        }
    };

    internal IGlContextExternalObjectsFeature? ExternalObjects { get; }

    internal IOpenGlTextureSharingRenderInterfaceContextFeature? CompositorTextures { get; private init; }
    internal GlFenceSync? Sync { get; private init; }
    internal GRContext GrContext { get; }

    // The eight bytes of the device luid of the GPU context: 0 means that the adapter is unknown.
    internal long Adapter { get; private init; }

    /// <summary>
    /// Invoked by Release after a resource is queued, so the renderer schedules a frame in which
    /// the queue can be processed.
    /// </summary>
    internal Action? RenderRequested { get; set; }

    internal List<GpuSwapChain> PendingFrames { get; } = [];
    internal GpuAtlas? Atlas { get; private set; }

    public void Dispose()
    {
        // Teardown runs with the GL context current; for Vulkan and Metal the scope does nothing.
        // Owners, the atlas and queued releases are dealt with before the backend-specific
        // disposal of the GRContext.
        using (MakeCurrent())
        {
            foreach (var owner in owners.Keys) owner.Dispose();
            owners.Clear();
            Atlas?.Dispose();
            Atlas = null;
            releases.Close(static error => ProgramCore.LogManager.Logging(AppNotification.RenderError, error));
            if (Vulkan != null)
            {
                VulkanImages?.DestroyReleased(true);
                // The GRContext is disposed under the same device lock that Submit uses for
                // flushes. The Vulkan context is not disposed here, since it was obtained from the
                // compositor.
                using var guard = Vulkan.Device.Lock();
                GrContext.Dispose();
                return;
            }
            if (Metal != null)
            {
                // Metal teardown runs inside an autorelease pool that is popped even if a step
                // throws.
                var pool = MetalInterop.PushAutoreleasePool();
                try
                {
                    // Submits pending work and waits for it before the context, the shared event
                    // and the device are released.
                    GrContext.Flush(true, true);
                    GrContext.Dispose();
                    MetalInterop.Release(MetalWriteEvent);
                    Metal.Dispose();
                    return;
                }
                finally
                {
                    MetalInterop.PopAutoreleasePool(pool);
                }
            }
            // For OpenGL the context is abandoned, with resource release requested, and then
            // disposed.
            GrContext.AbandonContext(true);
            GrContext.Dispose();
        }
        // The GL context is disposed only after the MakeCurrent scope has ended.
        GlContext?.Dispose();
    }

    /// <summary>
    /// Returns null when GPU use is off, when the platform has no OpenGL context factory, when the
    /// context cannot export shared D3D11 handles, when skia cannot wrap it, or when any step
    /// throws. The GL context is disposed on every one of those failure paths.
    /// </summary>
    internal static GpuRenderContext? TryCreate(IPlatformGraphics? graphics = null)
    {
        if (!RenderTuning.UseGpu) return null;
        if ((graphics ?? AvaloniaLocator.Current.GetService<IPlatformGraphics>()) is not IPlatformGraphicsOpenGlContextFactory factory) return null;
        IGlContext? glContext = null;
        try
        {
            glContext = factory.CreateContext(null);
            if (glContext.TryGetFeature<IGlContextExternalObjectsFeature>() is not { } external ||
                !external.SupportedExportableExternalImageTypes.Contains(SharedImageHandleType, StringComparer.Ordinal))
            {
                glContext.Dispose();
                return null;
            }
            GRContext? grContext;
            using (glContext.MakeCurrent())
            {
                // This path always builds a GLES interface, matching the ANGLE description.
                grContext = GRContext.CreateGl(GRGlInterface.CreateGles(glContext.GlInterface.GetProcAddress));
                grContext?.SetResourceCacheLimit(ResourceCacheLimitBytes);
            }
            if (grContext == null)
            {
                glContext.Dispose();
                return null;
            }
            // Adapter is read from the device luid and is 0 when the luid is missing or shorter
            // than eight bytes.
            return new GpuRenderContext(glContext, external, grContext) { Adapter = GetAdapter(external.DeviceLuid) };
        }
        catch (Exception error)
        {
            glContext?.Dispose();
            ProgramCore.LogManager.Logging(AppNotification.RenderError, error);
            return null;
        }
    }

    /// <summary>
    /// Sizes are logged in whole MiB by integer division, so 1.5 MiB is logged as 1.
    /// </summary>
    internal static void LogResourceCache(string owner, GRContext grContext)
    {
        grContext.GetResourceCacheUsage(out var count, out var bytes);
        ProgramCore.LogManager.Logging(AppNotification.RenderGpuCache,
            new object[] { owner, Environment.CurrentManagedThreadId, bytes / 1024 / 1024, count, grContext.GetResourceCacheLimit() / 1024 / 1024 }, null);
    }

    // Identifies the device the compositor's skia context is running on.
    internal static long GetCompositorAdapter(ISkiaSharpApiLease lease)
    {
        var grContext = lease.GrContext;
        if (grContext == null) return 0;
        // Compares by reference, so the platform lease is taken only when the compositor's
        // GRContext changes. Vulkan yields the device handle, OpenGL yields the luid, and any
        // other backend yields 0.
        if (compositorAdapterCache.Context != grContext)
        {
            using var platform = lease.TryLeasePlatformGraphicsApi();
            var adapter = platform?.Context switch
            {
                IVulkanPlatformGraphicsContext vulkan => vulkan.Device.Handle.ToInt64(),
                IGlContext gl => GetAdapter(gl.TryGetFeature<IGlContextExternalObjectsFeature>()?.DeviceLuid),
                _ => 0
            };
            compositorAdapterCache = (grContext, adapter);
        }
        return compositorAdapterCache.Adapter;
    }

    /// <summary>
    /// Returns false only when both adapters are known and differ. For example, own 5 with
    /// compositor 0 gives true, and own 5 with compositor 7 gives false.
    /// </summary>
    internal static bool CanDraw(IFramePresenter presenter, ISkiaSharpApiLease lease)
    {
        var own = presenter.Adapter;
        if (own == 0) return true;
        var compositor = GetCompositorAdapter(lease);
        return compositor == 0 || compositor == own;
    }

    internal static void RequestCompositorSharing(Visual visual)
    {
        // After the first successful request this cheap read skips the composition lookup. When
        // the visual has no compositor yet, the flag stays 0 so a later call can retry.
        if (Volatile.Read(ref sharingRequested) != 0) return;
        var compositor = ElementComposition.GetElementVisual(visual)?.Compositor;
        if (compositor == null || Interlocked.Exchange(ref sharingRequested, 1) != 0) return;
        _ = NegotiateAsync(compositor);
    }

    /// <summary>
    /// Every path settles CompositorDevice. The result is the GL feature if the compositor can
    /// create shared contexts, null if the platform is not Vulkan, the Vulkan context if one is
    /// offered within ten seconds, and null otherwise or on error.
    /// </summary>
    private static async Task NegotiateAsync(Compositor compositor)
    {
        try
        {
            var feature = await compositor.TryGetRenderInterfaceFeature(typeof(IOpenGlTextureSharingRenderInterfaceContextFeature)).ConfigureAwait(false);
            if (feature is IOpenGlTextureSharingRenderInterfaceContextFeature { CanCreateSharedContext: true } gl)
            {
                CompositorDevice.TrySetResult(gl);
                return;
            }

            if (AvaloniaLocator.Current.GetService<IPlatformGraphics>() is not VulkanPlatformGraphics)
            {
                CompositorDevice.TrySetResult(null);
                return;
            }
            // The Vulkan device is offered from the compositor's drawing pass (OfferCompositorVulkan).
            Volatile.Write(ref vulkanOfferPending, 1);
            // If the compositor does not draw within 10000 ms, the delay wins and negotiation
            // settles with null.
            var winner = await Task.WhenAny(CompositorVulkanTask.Task, Task.Delay(10000)).ConfigureAwait(false);
            var vulkan = ReferenceEquals(winner, CompositorVulkanTask.Task) ? CompositorVulkanTask.Task.Result : null;

            // Cleared once the wait ends, so later drawing passes skip the offer.
            Volatile.Write(ref vulkanOfferPending, 0);
            CompositorDevice.TrySetResult(vulkan);
        }
        catch (Exception error)
        {
            ProgramCore.LogManager.Logging(AppNotification.RenderError, error);
            CompositorDevice.TrySetResult(null);
        }
    }

    /// <summary>
    /// Blocks the calling thread until negotiation settles or the token is cancelled, so if sharing
    /// is never requested it returns only on cancellation. It then builds from a Vulkan context,
    /// from the GL feature, or falls back to Metal when UseMetalThreads is on.
    /// </summary>
    internal static GpuRenderContext? TryCreateShared(CancellationToken cancellation)
    {
        if (!RenderTuning.UseGpu || AvaloniaLocator.Current.GetService<IPlatformGraphics>() == null) return null;
        object? negotiated;
        // With an infinite timeout, Wait returns true once the task completes. Cancellation throws
        // OperationCanceledException, which is turned into null.
        try { negotiated = CompositorDevice.Task.Wait(Timeout.Infinite, cancellation) ? CompositorDevice.Task.Result : null; }
        catch (OperationCanceledException) { return null; }
        if (negotiated is IVulkanPlatformGraphicsContext vulkan) return TryCreateVulkan(vulkan);
        if (negotiated is not IOpenGlTextureSharingRenderInterfaceContextFeature feature) return RenderTuning.UseMetalThreads ? TryCreateMetal(cancellation) : null;

        IGlContext? glContext = null;
        try
        {
            glContext = CreateSharedContext(feature, cancellation);
            if (glContext == null) return null;
            GRContext? grContext;
            GlFenceSync sync;
            using (glContext.MakeCurrent())
            {
                var gl = glContext.GlInterface;
                // Picks a GLES or desktop OpenGL interface to match the profile of the shared
                // context.
                grContext = GRContext.CreateGl(glContext.Version.Type == GlProfileType.OpenGLES
                    ? GRGlInterface.CreateGles(gl.GetProcAddress)
                    : GRGlInterface.CreateOpenGl(gl.GetProcAddress));
                grContext?.SetResourceCacheLimit(ResourceCacheLimitBytes);
                // The fence sync is created while the shared context is current and is kept as
                // Sync.
                sync = new(gl);
            }
            if (grContext == null)
            {
                glContext.Dispose();
                return null;
            }
            // Adapter stays 0 here, so CanDraw always allows this context. Setting
            // CompositorTextures makes Description and CreatePresenter treat it as shared.
            return new GpuRenderContext(glContext, null, grContext) { CompositorTextures = feature, Sync = sync };
        }
        catch (Exception error)
        {
            glContext?.Dispose();
            ProgramCore.LogManager.Logging(AppNotification.RenderError, error);
            return null;
        }
    }

    internal static void OfferCompositorVulkan(ImmediateDrawingContext drawingContext)
    {
        // Skips the lease unless an offer is pending and not yet completed. Otherwise it takes the
        // Vulkan context from the compositor's drawing lease and completes the waiting
        // negotiation.
        if (Volatile.Read(ref vulkanOfferPending) == 0 || CompositorVulkanTask.Task.IsCompleted) return;
        using var lease = drawingContext.TryGetFeature<ISkiaSharpApiLeaseFeature>()?.Lease();
        using var platform = lease?.TryLeasePlatformGraphicsApi();
        if (platform?.Context is IVulkanPlatformGraphicsContext vulkan) CompositorVulkanTask.TrySetResult(vulkan);
    }

    private static IGlContext? CreateSharedContext(IOpenGlTextureSharingRenderInterfaceContextFeature feature, CancellationToken cancellation)
    {
        // Shared contexts are created on the UI thread in up to three attempts, retrying only
        // after an OpenGlException with a 50 ms pause that cancellation cuts short. Other errors,
        // or a third failure, propagate to the catch in TryCreateShared.
        const int Attempts = 3;
        for (var attempt = 1; attempt <= Attempts; attempt++)
        {
            var pending = Dispatcher.UIThread.InvokeAsync(() => feature.CreateSharedContext(null)).GetTask();
            try
            {
                pending.Wait(cancellation);
                return pending.Result;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (AggregateException error) when (error.InnerException is OpenGlException && attempt < Attempts)
            {
                if (cancellation.WaitHandle.WaitOne(50)) return null;
            }
        }
        return null;
    }

    private static GpuRenderContext? TryCreateMetal(CancellationToken cancellation)
    {
        // macOS only. A platform context is created on the UI thread and accepted only as a Metal
        // device with a command queue, and the autorelease pool is popped in the finally block.
        if (!ProgramCore.IsMacOS || AvaloniaLocator.Current.GetService<IPlatformGraphics>() is not { } graphics) return null;
        IPlatformGraphicsContext? context = null;
        nint eventHandle = nint.Zero;
        var iteration = MetalInterop.PushAutoreleasePool();
        try
        {
            context = Create(graphics, cancellation);
            if (context is not IMetalDevice { CommandQueue: { } queue } metal)
            {
                context?.Dispose();
                return null;
            }
            eventHandle = MetalInterop.NewEvent(metal.Device);
            // Without a shared event no GRContext is made, so creation fails.
            var grContext = eventHandle != nint.Zero
                ? GRContext.CreateMetal(new() { DeviceHandle = metal.Device, QueueHandle = queue })
                : null;
            if (grContext == null)
            {
                MetalInterop.Release(eventHandle);
                metal.Dispose();
                return null;
            }
            grContext.SetResourceCacheLimit(ResourceCacheLimitBytes);
            return new GpuRenderContext(null, null, grContext) { Metal = metal, MetalWriteEvent = eventHandle };
        }
        catch (Exception error)
        {
            MetalInterop.Release(eventHandle);
            context?.Dispose();
            ProgramCore.LogManager.Logging(AppNotification.RenderError, error);
            return null;
        }
        finally
        {
            MetalInterop.PopAutoreleasePool(iteration);
        }
    }

    private static IPlatformGraphicsContext? Create(IPlatformGraphics graphics, CancellationToken cancellation)
    {
        var task = Dispatcher.UIThread.InvokeAsync(graphics.CreateContext).GetTask();
        try { task.Wait(cancellation); }
        catch (OperationCanceledException) { task.ContinueWith(static pending => pending.Result.Dispose(), CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default); return null; }
        return task.Result;
    }

    /// <summary>
    /// Wraps the compositor's own device. Adapter is the device handle, the same value
    /// GetCompositorAdapter yields for Vulkan, so CanDraw passes on a matching device.
    /// </summary>
    internal static GpuRenderContext? TryCreateVulkan(IVulkanPlatformGraphicsContext vulkan)
    {
        try
        {
            var device = vulkan.Device;
            var instance = device.Instance;
            var images = new VulkanImages(device);
            nint graphicsQueue;
            // The main queue handle is read under the device lock.
            using (device.Lock()) graphicsQueue = device.MainQueueHandle;
            using var backend = new GRVkBackendContext
            {
                VkInstance = instance.Handle,
                VkPhysicalDevice = device.PhysicalDeviceHandle,
                VkDevice = device.Handle,
                VkQueue = graphicsQueue,
                GraphicsQueueIndex = device.GraphicsQueueFamilyIndex,
                GetProcedureAddress = (name, instanceHandle, deviceHandle) =>
                {
                    // Resolution order is device-level when a device handle is given, then
                    // instance-level for the given instance, then a global lookup with no
                    // instance.
                    var pointer = deviceHandle != nint.Zero ? instance.GetDeviceProcAddress(deviceHandle, name) : nint.Zero;
                    if (pointer == nint.Zero && instanceHandle != nint.Zero) pointer = instance.GetInstanceProcAddress(instanceHandle, name);
                    return pointer != nint.Zero ? pointer : instance.GetInstanceProcAddress(nint.Zero, name);
                }
            };
            var grContext = GRContext.CreateVulkan(backend);
            if (grContext == null) return null;
            grContext.SetResourceCacheLimit(ResourceCacheLimitBytes);
            return new GpuRenderContext(null, null, grContext) { Vulkan = vulkan, VulkanImages = images, Adapter = device.Handle.ToInt64() };
        }
        catch (Exception error)
        {
            ProgramCore.LogManager.Logging(AppNotification.RenderError, error);
            return null;
        }
    }

    internal static void EndIteration(nint pool)
    {
        // Pops a pool pushed by BeginIteration; zero means no pool was pushed because the context
        // is not Metal.
        if (pool != nint.Zero) MetalInterop.PopAutoreleasePool(pool);
    }

    internal ulong SignalFramesWritten()
    {
        // Queues a signal of the shared event with the new value on the Metal queue and returns
        // that value for waiters. It needs a Metal context.
        var value = ++waitMyFrameEnter;
        MetalInterop.SubmitSignal(Metal!.CommandQueue, MetalWriteEvent, value);
        return value;
    }

    internal nint BeginIteration() => Metal != null ? MetalInterop.PushAutoreleasePool() : nint.Zero;
    /// <summary>
    /// Contexts without GL get a shared no-op disposable, so using blocks work the same for every
    /// backend.
    /// </summary>
    internal IDisposable MakeCurrent() => GlContext?.MakeCurrent() ?? EmptyContext.Instance;
    internal void Submit()
    {
        // Flushes skia's work; on Vulkan the flush runs under the device lock because the device
        // is shared with the compositor.
        if (Vulkan == null)
        {
            GrContext.Flush();
            return;
        }
        using var device = Vulkan.Device.Lock();
        GrContext.Flush();
    }

    internal IFramePresenter CreatePresenter(int width, int height, RenderStatisticsCollector? metrics, bool useAtlas = true)
    {
        // An atlas region is preferred when the atlas is enabled globally and for this call, and
        // the context is exportable GL, Metal or compositor-shared GL. Vulkan contexts therefore
        // never use the atlas.
        if (RenderTuning.UseAtlas && useAtlas)
        {
            if (ExternalObjects != null || Metal != null || CompositorTextures != null)
            {
                // The atlas is created on first use and kept. When it cannot fit the region, a
                // swap chain is created instead.
                Atlas ??= new GpuAtlas(this, metrics);
                if (Atlas.TryCreateRegion(width, height) is { } region) return region;
            }
        }
        return new GpuSwapChain(this, width, height) { Metrics = metrics };
    }

    // A release from a finalizer may come from any thread; the renderer is asked for a frame to process it.
    internal void Release(IDisposable? resource)
    {
        // A render is requested only when Add accepts the resource.
        if (resource != null && releases.Add(resource))
            RenderRequested?.Invoke();
    }

    internal void AddOwner(RenderInfo owner) => owners.TryAdd(owner, 0);
    internal void RemoveOwner(RenderInfo owner) => owners.TryRemove(owner, out _);

    /// <summary>
    /// Disposes queued resources, logging each error, then destroys released Vulkan images.
    /// </summary>
    internal void ProcessReleased() { releases.Process(static error => ProgramCore.LogManager.Logging(AppNotification.RenderError, error)); VulkanImages?.DestroyReleased(); }

    private static long GetAdapter(byte[]? luid)
    {
        // Null or a six-byte array gives 0. For eight or more bytes, the first eight are read as
        // an Int64 in machine byte order.
        if (luid == null || luid.Length < 8) return 0;
        return BitConverter.ToInt64(luid);
    }

    /// <summary>
    /// Shared do-nothing scope that MakeCurrent returns when there is no GL context.
    /// </summary>
    private sealed class EmptyContext : IDisposable
    {
        internal static readonly EmptyContext Instance = new();

        public void Dispose()
        {
        }
    }
}
