using System.Threading;
using Avalonia.Skia;
using SkiaSharp;
namespace TradeApp.Controls.Render;

/// <summary>
/// Represents a rectangular region within a larger image atlas, providing
/// frame state tracking and rendering lifecycle management.
/// </summary>
internal sealed class AtlasRegion : IFramePresenter
{
    private readonly GpuAtlas _atlas;
    
    /// <summary>
    /// Lock for concurrent access to the latest frame state.
    /// </summary>
    private readonly Lock _flock = new();
    private long _publishedFrame;
    private long _publishedAt;
    private long _drawnFrame;
    private bool _disposed;
    private bool _needRepublish;
    private readonly int _width;
    private readonly int _height;

    internal AtlasRegion(GpuAtlas atlas,
            int width,
            int height)
    {
        _atlas = atlas;
        _width = width;
        _height = height;
    }
    public int Width => _width;
    public int Height => _height;
    public long Adapter => _atlas.Adapter;
    
    /// <summary>
    /// Whether a published frame is available for rendering.
    /// </summary>
    public bool HasFrame
    {
        get
        {
            using var _ = _flock.EnterScope();
            // Frame numbers start above zero, so zero means nothing has been published yet.
            return !_disposed && _publishedFrame > 0;
        }
    }

    /// <summary>
    /// The frame number most recently published by the renderer.
    /// </summary>
    public long PublishedFrame
    {
        get
        {
            using var _ = _flock.EnterScope();
            return _publishedFrame;
        }
    }

    /// <summary>
    /// Whether a newer published frame is waiting to be shown by the presenter.
    /// </summary>
    public bool HasNewFrame
    {
        get
        {
            using var _ = _flock.EnterScope();
            // For example, published 7 and drawn 5 reports a pending frame; published 7 and drawn
            // 7 does not.
            return !_disposed && _publishedFrame > _drawnFrame;
        }
    }

    /// <summary>
    /// Timestamp of <see cref="PublishedFrame"/> while a newer frame waits to be shown.
    /// 0 while nothing pends.
    /// </summary>
    public long NewFramePublishedAt
    {
        get
        {
            using var _ = _flock.EnterScope();
            // Checks the same pending condition as HasNewFrame under one lock, so the timestamp
            // returned always belongs to a frame that is still waiting.
            return (!_disposed && _publishedFrame > _drawnFrame) ? _publishedAt : 0;
        }
    }

    /// <summary>
    /// Read without the lock; the flag is a single value set by RequestRepublish and cleared by
    /// EndFrame.
    /// </summary>
    public bool NeedRepublish => Volatile.Read(ref _needRepublish);
    
    /// <summary>
    /// The most recently rendered frame, regardless of publication state.
    /// </summary>
    internal long LatestFrame { get; private set; }

    /// <summary>
    /// Removes the region from the atlas provider and marks it as non-drawable.
    /// </summary>
    public void Dispose()
    {
        lock (_flock)
        {
            // Repeated disposal returns here, so the slot is removed from the atlas only once.
            if (_disposed) return;
            _disposed = true;
        }

        // Removal happens outside the lock so the atlas call does not run while the frame state
        // lock is held.
        _atlas.Remove(this);
    }
    
    /// <summary>
    /// Begins a new drawing session by returning a canvas for rendering into the region.
    /// </summary>
    /// <returns>A canvas for rendering frame content.</returns>
    public SKCanvas BeginFrame() => _atlas.BeginFrame(this);

    /// <summary>
    /// Completes the current rendering frame and prepares the state for the next frame.
    /// </summary>
    /// <remarks>
    /// This method must be called after every successful <see cref="BeginFrame"/>.
    /// It increments the frame counter, clears the republish flag, and notifies
    /// the atlas provider that the frame is complete.
    /// </remarks>
    public void EndFrame()
    {
        // Not guarded by the frame lock; only the rendering side that calls BeginFrame and
        // EndFrame updates this counter.
        LatestFrame++;
        // A completed frame carries current content, so any pending republish request is satisfied
        // by it.
        Volatile.Write(ref _needRepublish, false);
        
        _atlas.EndFrame();
    }
    
    /// <summary>
    /// Marks the currently pending published frame as shown by the presenter.
    /// </summary>
    public void MarkShown()
    {
        // Catches the drawn frame up to whatever is published right now, so HasNewFrame stays
        // false until a later OnPublished.
        lock (_flock)
            _drawnFrame = _publishedFrame;
    }

    /// <summary>
    /// Draws the published frame using the given GPU access lease.
    /// </summary>
    /// <param name="lease">The Skia API lease for GPU access.</param>
    /// <param name="renderDPI">The current render DPI for coordinate scaling.</param>
    /// <returns>True if the frame was successfully drawn; false otherwise.</returns>
    public bool Draw(ISkiaSharpApiLease lease, int renderDPI) =>
        _atlas.Draw(this, lease, renderDPI);

    /// <summary>
    /// Attempts to retrieve the layout information for a region from a tag object.
    /// </summary>
    /// <param name="tag">The tag object containing the layout information.</param>
    /// <param name="rect">When this method returns, contains the region's rectangle coordinates if the tag is a valid layout; otherwise, the default rectangle.</param>
    /// <param name="frame">When this method returns, contains the frame number associated with the region layout; zero if the tag is not a valid layout.</param>
    /// <returns>true if the tag contains a valid layout; otherwise, false.</returns>
    internal bool TryGetLayout(object tag, out SKRectI rect, out long frame)
    {
        // Only an AtlasLayout that holds an entry for this region counts; any other tag yields an
        // empty rectangle and frame zero.
        if (tag is AtlasLayout layout &&
            layout.TryGet(this, out var entry))
        {
            rect = entry.Rect;
            frame = entry.Frame;
            return true;
        }
        rect = default;
        frame = 0;
        return false;
    }

    /// <summary>
    /// Flags the region as needing a republish.
    /// </summary>
    internal void RequestRepublish() =>
        Volatile.Write(ref _needRepublish, true);

    /// <summary>
    /// Records the highest frame drawn.
    /// </summary>
    internal void OnDrawn(long frame)
    {
        // Drawn frame only increases, so a late report of an older frame cannot make an already
        // shown frame appear pending again.
        lock (_flock)
            if (frame > _drawnFrame)
                _drawnFrame = frame;
    }

    /// <summary>
    /// Updates the state with the frame number of a newly published frame.
    /// </summary>
    internal void OnPublished(long frame, long publishedAt)
    {
        lock (_flock)
        {
            // Publication only moves forward: a stale or repeated frame number is ignored, so its
            // timestamp never overwrites that of a newer frame.
            if (frame > _publishedFrame)
            {
                _publishedFrame = frame;
                _publishedAt = publishedAt;
            }
        }
    }
}
