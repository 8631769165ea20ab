/*
 * Packs many variable-size regions into one GPU swap chain texture using shelf packing, and moves
 * them to a new texture when a new region does not fit. A new region is first placed into the
 * existing shelves; failing that, every live region plus the new one is repacked, and the
 * resulting layout is applied at once or, while a frame is in flight, held until CompleteFrame.
 * Each frame, callers draw regions between BeginFrame and EndFrame, then call WriteFrame and later
 * CompleteFrame. On replacement, still-valid pixels are copied across, and older swap chains stay
 * drawable while regions still need republishing.
 */
namespace TradeApp.Controls.Render;

using System.Diagnostics;
using Avalonia.Skia;
using SkiaSharp;
using TradeApp.Core;
using TradeApp.Models.Notification;

internal sealed class GpuAtlas : IDisposable
{
    /// <summary>
    /// Upper bound for both atlas sides and for any single region; RoundUp also clamps to it.
    /// </summary>
    private const int MaximumDimension = 8192;
    /// <summary>
    /// Atlas sizes are rounded up to multiples of this, and candidate widths step by it.
    /// </summary>
    private const int Page = 256;
    /// <summary>
    /// Pixels left between neighbouring regions on a shelf and between stacked shelves.
    /// </summary>
    private const int Gap = 2;

    /// <summary>
    /// Src blending overwrites destination pixels, alpha included, when regions are copied into a
    /// new texture.
    /// </summary>
    private static readonly SKPaint AtlasPaint = new() { BlendMode = SKBlendMode.Src };

    private readonly Lock _lock = new();
    private readonly GpuRenderContext _context;
    private readonly RenderStatisticsCollector _metrics;
    /// <summary>
    /// Placement of each region inside the current swap chain, guarded by _lock.
    /// </summary>
    private readonly Dictionary<AtlasRegion, SKRectI> _regions = new();
    private readonly List<Shelf> _shelves = new();
    /// <summary>
    /// Rects drawn since the last WriteFrame, handed to the swap chain as the dirty area.
    /// </summary>
    private readonly List<SKRectI> _writingDirty = new();
    private GpuSwapChain? _swapChain;
    /// <summary>
    /// Replaced swap chains, newest first, that Draw falls back to for regions not yet republished
    /// into the current one.
    /// </summary>
    private GpuSwapChain[] _retired = Array.Empty<GpuSwapChain>();
    /// <summary>
    /// Canvas of the frame being written, set by the first BeginFrame of a frame and cleared by
    /// WriteFrame.
    /// </summary>
    private SKCanvas? _writingTag;
    /// <summary>
    /// Handed from WriteFrame to CompleteFrame, with _writingFrame, to detect whether that frame
    /// was published.
    /// </summary>
    private AtlasLayout? _writingLayout;
    private long _writingFrame;
    private int _swapChainWidth;
    private int _swapChainHeight;
    private bool _disposed;
    /// <summary>
    /// A repacked layout awaiting Apply; while it is set, new regions are placed into it instead of
    /// _regions.
    /// </summary>
    private Layout? _activeLayout;

    internal GpuAtlas(GpuRenderContext context, RenderStatisticsCollector metrics)
    {
        _context = context;
        _metrics = metrics;
    }

    internal long Adapter => _context.Adapter;

    public void Dispose()
    {
        // Only the first call clears state; swap chains are disposed after the lock is released.
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _regions.Clear();
            _shelves.Clear();
        }
        _swapChain?.Dispose(); _swapChain = null;
        DisposeRetired();
    }

    internal AtlasRegion? TryCreateRegion(int width, int height)
    {
        if (width <= 0 || height <= 0 || width > MaximumDimension || height > MaximumDimension) return null;
        var region = new AtlasRegion(this, width, height);
        lock (_lock)
        {
            if (_disposed) return null;

            if (_activeLayout is not null)
            {
                // A pending layout absorbs new regions so they appear when it is applied.
                if (TryPlaceShelf(_activeLayout.Shelves, _activeLayout.Width, _activeLayout.Height,
                        width, height, out var placed))
                {
                    _activeLayout.Rects.Add(region, placed);
                    return region;
                }
            }
            else if (_swapChain is not null
                && TryPlaceShelf(_shelves, _swapChainWidth, _swapChainHeight, width, height, out var rect))
            {
                _regions[region] = rect;
                return region;
            }

            // Neither set of shelves had room, so all live regions plus the new one are packed
            // from scratch; the pending layout's keys already include regions placed since the
            // last Apply.
            var layout = RepackLayout((_activeLayout?.Rects.Keys ?? _regions.Keys), region);
            if (layout is null)
                return null;

            // While a frame is being written or still awaits CompleteFrame, the new layout waits in
            // _activeLayout until CompleteFrame applies it, and later regions are placed into it
            // meanwhile.
            if (_writingTag is null && _activeLayout is null)
                Apply(layout);
            else
                _activeLayout = layout;
            return region;
        }
    }

    internal void Remove(AtlasRegion region)
    {
        lock (_lock)
        {
            // Shelf space is not freed here; it is reclaimed only when a later repack rebuilds the
            // layout without this region.
            _ = _regions.Remove(region);
            _ = _activeLayout?.Rects.Remove(region);
        }
    }

    internal SKCanvas BeginFrame(AtlasRegion region)
    {
        // The swap chain frame is begun once, by the first region drawn, and shared by the rest; a
        // swap chain must already exist.
        var canvas = _writingTag ?? (_writingTag = _swapChain!.BeginFrame());
        canvas.Save();

        bool placed;
        SKRectI rect;
        lock (_lock) placed = _regions.TryGetValue(region, out rect);
        if (!placed)
        {
            // A region absent from the current layout, such as one only in the pending layout,
            // gets an empty clip so its drawing is discarded.
            canvas.ClipRect(SKRect.Empty);
            return canvas;
        }

        // Clip plus translate lets the region draw in its own coordinates starting at the origin.
        canvas.ClipRect(SKRect.Create(rect.Left, rect.Top, rect.Width, rect.Height));
        canvas.Translate(rect.Left, rect.Top);
        _writingDirty.Add(rect);
        return canvas;
    }

    internal void EndFrame() => _writingTag?.Restore();

    internal void WriteFrame()
    {
        if (_swapChain is null) return;
        // With no region drawn, a frame is produced only if the swap chain reports it needs
        // republishing.
        if (_writingTag is null)
        {
            if (!_swapChain.NeedRepublish) return;
            _ = _swapChain.BeginFrame();
        }
        else
            _writingTag.RestoreToCount(1);

        var entries = new Dictionary<AtlasRegion, AtlasLayout.Entry>();
        AtlasLayout layout;
        lock (_lock)
        {
            // Only regions with a drawn frame and no pending republish are recorded as present in
            // this frame.
            foreach (var (region, rect) in _regions)
                if (region.LatestFrame > 0 && !region.NeedRepublish)
                    entries.Add(region, new(rect, region.LatestFrame));
            layout = new(entries);
        }

        _swapChain.WritingTag = layout;
        _swapChain.WritingDirty = [.. _writingDirty];
        _writingDirty.Clear();
        _writingTag = null;
        _writingLayout = layout;
        // Captured before EndFrame so CompleteFrame can see whether publishing advanced it.
        _writingFrame = _swapChain.PublishedFrame;
        _swapChain.EndFrame(false);
    }

    internal void CompleteFrame()
    {
        var layout = _writingLayout;
        var swapChain = _swapChain;
        _writingLayout = null;

        try
        {
            // An unchanged PublishedFrame means nothing was published, so regions are not
            // notified.
            if (layout is null || swapChain is null || swapChain.PublishedFrame == _writingFrame) return;

            var now = Stopwatch.GetTimestamp();
            var available = true;
            foreach (var (region, entry) in layout.Entries)
                region.OnPublished(entry.Frame, now);
            // Retired swap chains are kept while any region still needs republishing, because Draw
            // may fall back to them.
            lock (_lock)
                foreach (var region in _regions.Keys)
                    available &= !region.NeedRepublish;

            if (available)
                DisposeRetired();
        }
        finally
        {
            // Applying in finally keeps the pending layout from being skipped on early return or
            // exception; after Dispose it is dropped.
            lock (_lock)
            {
                if (_activeLayout is not null && !_disposed)
                    Apply(_activeLayout);
                _activeLayout = null;
            }
        }
    }

    internal bool Draw(AtlasRegion region, ISkiaSharpApiLease lease, int renderDPI)
    {
        // Reads without the lock, paired with the Volatile writes in Apply.
        var current = Volatile.Read(ref _swapChain);
        if (current is not null && current.Draw(lease, renderDPI, region))
            return true;

        foreach (var retired in Volatile.Read(ref _retired))
            if (retired.Draw(lease, renderDPI, region))
                return true;

        return false;
    }

    private static bool TryPlaceShelf(List<Shelf> shelves, int atlasWidth, int atlasHeight,
        int width, int height, out SKRectI rect)
    {
        for (var i = 0; i < shelves.Count; i++)
        {
            var shelf = shelves[i];
            // First-fit: a shelf of height 40 accepts heights 21 to 40 but not 20, since 20*2 is
            // not above 40, so short items do not waste tall shelves.
            if (height <= shelf.Height && height * 2 > shelf.Height
                && shelf.Filled + width <= atlasWidth)
            {
                rect = SKRectI.Create(shelf.Filled, shelf.Top, width, height);
                shelves[i] = shelf with { Filled = shelf.Filled + width + Gap };
                return true;
            }
        }

        // A new shelf starts Gap pixels below the last one, or at the top when there are none.
        var top = shelves.Count == 0 ? 0 : shelves[^1].Top + shelves[^1].Height + Gap;
        if (top + height > atlasHeight || width > atlasWidth)
        {
            rect = default;
            return false;
        }
        shelves.Add(new(top, height, width + Gap));
        rect = SKRectI.Create(0, top, width, height);
        return true;
    }

    /// <summary>
    /// Example: 300 becomes 512, and 9000 is clamped to 8192.
    /// </summary>
    private static int RoundUp(int value) => Math.Min(MaximumDimension, (value + Page - 1) / Page * Page);

    private static SKRect ToRect(SKRectI rect) => SKRect.Create(rect.Left, rect.Top, rect.Width, rect.Height);

    private static bool TryPack(List<AtlasRegion> regions, int width, int height,
        List<Shelf> shelves, Dictionary<AtlasRegion, SKRectI> rects)
    {
        // Both outputs are reset; on failure they hold a partial packing.
        shelves.Clear();
        rects.Clear();
        foreach (var region in regions)
        {
            if (!TryPlaceShelf(shelves, width, height, region.Width, region.Height, out var rect))
                return false;
            rects.Add(region, rect);
        }
        return true;
    }

    private static Layout? RepackLayout(IEnumerable<AtlasRegion> existing, AtlasRegion incoming)
    {
        var regions = new List<AtlasRegion>(existing) { incoming };
        // Tallest first, then widest, so each shelf is opened by its tallest item.
        regions.Sort((a, b) => b.Height != a.Height ? b.Height.CompareTo(a.Height) : b.Width.CompareTo(a.Width));

        var maximumWidth = 0;
        foreach (var region in regions)
            maximumWidth = Math.Max(maximumWidth, region.Width);

        var shelves = new List<Shelf>();
        var rects = new Dictionary<AtlasRegion, SKRectI>(regions.Count);
        var bestWidth = 0;
        var bestHeight = 0;

        // Each width is packed against the full height; the packed height plus a quarter is
        // rounded up, and the smallest area wins, ties keeping the narrower width. Example: widest
        // region 300 gives first width 512; packed height 400 becomes 500, then 512.
        for (var width = RoundUp(maximumWidth); width <= MaximumDimension; width += Page)
        {
            if (!TryPack(regions, width, MaximumDimension, shelves, rects)) continue;

            var filledHeight = shelves[^1].Top + shelves[^1].Height;
            var height = RoundUp(filledHeight + (filledHeight / 4));
            if (bestWidth == 0 || (long)width * height < (long)bestWidth * bestHeight)
            {
                bestWidth = width;
                bestHeight = height;
            }
        }

        // The loop left shelves and rects from the last width tried, so the winner is packed again
        // at its final size, whose height is at least the packed height.
        if (bestWidth == 0 || !TryPack(regions, bestWidth, bestHeight, shelves, rects)) return null;

        return new(bestWidth, bestHeight, shelves, rects);
    }

    private void Apply(Layout layout)
    {
        var swapChain = new GpuSwapChain(_context, layout.Width, layout.Height, true) { Metrics = _metrics };
        // Without an old swap chain nothing can be copied, so every region is asked to republish.
        var copied = _swapChain is not null ? CopyCompatibleRegions(_swapChain, swapChain, layout) : null;

        var requiresRepublish = false;
        // Uncopied regions must redraw; if one already had content, the old swap chain is still
        // needed to show it meanwhile.
        foreach (var region in layout.Rects.Keys)
        {
            if (copied?.Contains(region) == true) continue;
            requiresRepublish |= region.LatestFrame > 0;
            region.RequestRepublish();
        }

        var previous = _swapChain;
        Volatile.Write(ref _swapChain, swapChain);
        // Nothing is lost, so the previous and all retired swap chains are released immediately.
        if (previous is not null && !requiresRepublish) { DisposeRetired(); previous.Dispose(); }
        else if (previous is not null)
        {
            // The previous chain becomes the newest retired one, and only the two newest older
            // ones are kept, so at most three remain.
            var retained = Math.Min(_retired.Length, 2);
            for (var i = retained; i < _retired.Length; i++) _retired[i].Dispose();
            var old = new GpuSwapChain[retained + 1];
            old[0] = previous;
            Array.Copy(_retired, 0, old, 1, retained);
            Volatile.Write(ref _retired, old);
        }

        _swapChainWidth = layout.Width;
        _swapChainHeight = layout.Height;
        _shelves.Clear();
        _shelves.AddRange(layout.Shelves);
        _regions.Clear();
        // Occupancy percentage, e.g. 131072 used pixels in a 512×512 atlas logs 50.
        var occupied = 0L;
        foreach (var (region, rect) in layout.Rects)
        {
            _regions.Add(region, rect);
            occupied += (long)rect.Width * rect.Height;
        }
        ProgramCore.LogManager.Logging(AppNotification.RenderAtlasRepacked, new object[]
        {
            Environment.CurrentManagedThreadId,
            layout.Width, layout.Height, layout.Rects.Count, occupied * 100 / ((long)layout.Width * layout.Height)
        }, null);
        _context.RenderRequested?.Invoke();
    }

    private HashSet<AtlasRegion>? CopyCompatibleRegions(GpuSwapChain source, GpuSwapChain target, Layout layout)
    {
        try
        {
            // If the source cannot be locked, returning null makes every region republish.
            if (source.LockSingleBuffer() is not { } surface) return null;
            var copied = new HashSet<AtlasRegion>();
            var entries = new Dictionary<AtlasRegion, AtlasLayout.Entry>();
            try
            {
                var canvas = target.BeginFrame();
                try
                {
                    using var snapshot = surface.Snapshot();
                    foreach (var (region, newRect) in layout.Rects)
                    {
                        // 現在フレームで未確定の領域はソース状態に含まれない可能性があるため、
                        // 対応していた既存フレームの内容だけをコピーする。
                        if (region.LatestFrame == 0 || region.NeedRepublish) continue;
                        // _regions still holds the old placement, since Apply replaces it only
                        // after copying; regions placed only in the pending layout have no old
                        // rect and are skipped.
                        if (!_regions.TryGetValue(region, out var oldRect)) continue;
                        canvas.DrawImage(snapshot, ToRect(oldRect), ToRect(newRect), AtlasPaint);
                        copied.Add(region);
                        entries.Add(region, new(newRect, region.LatestFrame));
                    }
                }
                finally
                {
                    // The target frame is always ended and tagged with the copied entries, even if
                    // drawing throws.
                    target.WritingTag = new AtlasLayout(entries);
                    target.EndFrame(true);
                }
                return copied;
            }
            finally
            {
                source.UnlockSingleBuffer();
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged and null returned, so every region republishes.
            ProgramCore.LogManager.Logging(AppNotification.RenderError, ex);
            return null;
        }
    }

    private void DisposeRetired()
    {
        // Exchange empties the array atomically, so each retired chain is taken and disposed once.
        foreach (var retired in Interlocked.Exchange(ref _retired, Array.Empty<GpuSwapChain>()))
            retired.Dispose();
    }

    /// <summary>
    /// Top and Height locate the shelf vertically; Filled is the next free x position.
    /// </summary>
    private readonly record struct Shelf(int Top, int Height, int Filled);

    /// <summary>
    /// A complete placement: atlas size, its shelves, and each region's rect.
    /// </summary>
    private sealed record Layout(int Width, int Height, List<Shelf> Shelves, Dictionary<AtlasRegion, SKRectI> Rects);
}
