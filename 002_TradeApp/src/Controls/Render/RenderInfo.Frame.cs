using System.Drawing;
using Avalonia.Skia;
using SkiaSharp;

namespace TradeApp.Controls.Render;

/// <summary>
/// One view's frame (IRenderObject.Info): its layer surfaces, the presenters that show the
/// finished frame, and the GPU context they live on.
/// </summary>
public sealed partial class RenderInfo : IDisposable
{
    private readonly List<IFramePresenter> previousPresenters = [];
    private readonly AutoResetEvent frameShown = new(false);
    private long cost;
    private GRContext? surfaceContext;

    /// <summary>Held while the surfaces are drawn or recreated.</summary>
    internal Lock RenderLock { get; } = new();
    internal GpuRenderContext? Gpu { get; private set; }
    /// <summary>The pixel size of the surfaces; null until the first UpdateSize.</summary>
    internal SKImageInfo? Info { get; private set; }
    internal SKSurface? BackSurface { get; private set; }
    internal SKSurface? MiddleSurface { get; private set; }
    internal Dictionary<byte, SKSurface> SpecialSurfaces { get; } = [];
    internal IFramePresenter? Presenter { get; private set; }
    internal IFramePresenter? OverlayPresenter { get; private set; }
    /// <summary>The special layers of the view (IRenderObject.SpecialLayers), whose surfaces the view's frame draws.</summary>
    internal int[] SpecialLayerKeys { get; init; } = [];
    /// <summary>When the view last moved to another render thread (Stopwatch ticks).</summary>
    internal long MovedAt { get; set; }
    internal bool HasNewFrame => Presenter?.HasNewFrame == true || OverlayPresenter?.HasNewFrame == true;
    internal long NewFramePublishedAt => Math.Max(Presenter?.NewFramePublishedAt ?? 0, OverlayPresenter?.NewFramePublishedAt ?? 0);

    internal bool Uses(GpuRenderContext gpu) => ReferenceEquals(Gpu, gpu);

    /// <summary>Adds render time spent on this view; TakeCost hands it to the balancer and starts again.</summary>
    internal void AddCost(long ticks) => Interlocked.Add(ref cost, ticks);
    internal long TakeCost() => Interlocked.Exchange(ref cost, 0L);

    /// <summary>
    /// Makes the surfaces (and on a GPU the presenters) for a view of rect (96-DPI units) at dpi;
    /// the previous presenters stay until ReleasePreviousPresenters, so the shown frame survives.
    /// </summary>
    internal void UpdateSize(GpuRenderContext? gpu, Rectangle rect, int dpi, bool clear)
    {
        if (!ReferenceEquals(Gpu, gpu))
        {
            ReleaseGpu();
            Gpu = gpu;
            gpu?.AddOwner(this);
        }

        Resize(rect, dpi, clear);
        if (gpu != null && Info is { } info)
        {
            if (Presenter != null) previousPresenters.Add(Presenter);
            if (OverlayPresenter != null) previousPresenters.Add(OverlayPresenter);
            Presenter = gpu.CreatePresenter(info.Width, info.Height, null);
            OverlayPresenter = gpu.CreatePresenter(info.Width, info.Height, null, false);
        }
    }

    /// <summary>
    /// The same without a render thread's GPU: the surfaces are made on the compositor's context
    /// (null for raster surfaces) and drawn straight in the view's frame.
    /// </summary>
    internal void UpdateSize(GRContext? context, Rectangle rect, int dpi, bool clear)
    {
        if (Gpu != null)
            ReleaseGpu();
        surfaceContext = context;
        Resize(rect, dpi, clear);
        foreach (var key in SpecialLayerKeys)
            if (!SpecialSurfaces.ContainsKey((byte)key))
                CreateSpecialSurface((byte)key);
    }

    private void Resize(Rectangle rect, int dpi, bool clear)
    {
        float scale = dpi / 96f;
        var info = new SKImageInfo(Math.Max(1, (int)Math.Ceiling(rect.Width * scale)),
            Math.Max(1, (int)Math.Ceiling(rect.Height * scale)), SKColorType.Rgba8888, SKAlphaType.Premul);
        Info = info;

        Release(BackSurface);
        Release(MiddleSurface);
        BackSurface = CreateSurface(info);
        MiddleSurface = CreateSurface(info);
        foreach (var key in SpecialSurfaces.Keys.ToArray())
            CreateSpecialSurface(key);

        if (clear)
        {
            BackSurface?.Canvas.Clear(SKColors.Transparent);
            MiddleSurface?.Canvas.Clear(SKColors.Transparent);
        }
    }

    /// <summary>A surface of the frame's size for special layer key, replacing the one it had.</summary>
    internal SKSurface? CreateSpecialSurface(byte key)
    {
        ReleaseSpecialSurface(key);
        if (Info is not { } info || CreateSurface(info) is not { } surface)
            return null;
        SpecialSurfaces[key] = surface;
        return surface;
    }

    internal void ReleaseSpecialSurface(byte key)
    {
        if (SpecialSurfaces.Remove(key, out var surface))
            Release(surface);
    }

    internal void DrawPresenter(ISkiaSharpApiLease lease, int renderDPI) => Presenter?.Draw(lease, renderDPI);
    internal void DrawOverlayPresenter(ISkiaSharpApiLease lease, int renderDPI) => OverlayPresenter?.Draw(lease, renderDPI);

    internal void MarkFramesShown()
    {
        Presenter?.MarkShown();
        OverlayPresenter?.MarkShown();
    }

    /// <summary>Lets a render thread that waits for the shown frame go on.</summary>
    internal void WakeWaitingRenderThread() => frameShown.Set();
    internal bool WaitFrameShown(int millisecondsTimeout) => frameShown.WaitOne(millisecondsTimeout);

    internal void ReleasePreviousPresenters()
    {
        foreach (var presenter in previousPresenters)
            Release(presenter);
        previousPresenters.Clear();
    }

    /// <summary>Drops everything made on the GPU context; the next UpdateSize makes it again.</summary>
    internal void ReleaseGpu()
    {
        ReleasePreviousPresenters();
        Release(Presenter);
        Release(OverlayPresenter);
        Release(BackSurface);
        Release(MiddleSurface);
        foreach (var surface in SpecialSurfaces.Values)
            Release(surface);
        SpecialSurfaces.Clear();
        Presenter = OverlayPresenter = null;
        BackSurface = MiddleSurface = null;
        Gpu?.RemoveOwner(this);
        Gpu = null;
        Info = null;
    }

    public void Dispose()
    {
        ReleaseGpu();
        frameShown.Dispose();
    }

    private SKSurface? CreateSurface(SKImageInfo info)
        => (Gpu?.GrContext ?? surfaceContext) is { } context ? SKSurface.Create(context, false, info) : SKSurface.Create(info);

    // Resources of a GPU context go back to it, to be freed on its render thread.
    private void Release(IDisposable? resource)
    {
        if (resource == null)
            return;
        if (Gpu != null)
            Gpu.Release(resource);
        else
            resource.Dispose();
    }
}
