using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using TradeApp.Controls.Render.Recording;
using TradeApp.Core;
using TradeApp.Models.Notification;

namespace TradeApp.Controls.Render;

/// <summary>
/// Drives a retained visual from the compositor's animation frame loop, throttled by a minimum
/// interval and the optional frame-rate limit, and lets the loop sleep while there is no work.
/// </summary>
internal sealed class CustomVisualHandler : CompositionCustomVisualHandler
{
    /// <summary>
    /// Messages are compared by reference, so these sentinel objects serve as identities.
    /// </summary>
    internal static readonly object StopMessage = new();

    internal static readonly object StartMessage = new();

    internal static readonly object ReleaseMessage = new();

    internal static readonly object WakeMessage = new();

    private readonly Action InvalidateOnUI;

    private readonly Func<bool> HasWork;

    private readonly CompositorSleepState Sleep = new();

    private IRenderObject? RenderObject;

    private double LastFrame;

    private Stopwatch Watch = Stopwatch.StartNew();

    private bool IsStarted;

    private long LastTick;

    public CustomVisualHandler(IRenderObject renderParent)
    {
        RenderObject = renderParent;
        // Delegates are cached once so posting a wake does not allocate one each time.
        InvalidateOnUI = OnWakeOnUI;
        HasWork = NeedInvalidate;
    }

    internal CompositionCustomVisual? Visual { get; set; }

    /// <summary>
    /// Sends a message (Start, Stop, Release, Wake) to this handler through its visual, on the
    /// compositor's thread; nothing is sent before the visual is set.
    /// </summary>
    internal void SendHandlerMessage(object message) => Visual?.SendHandlerMessage(message);

    internal bool IsSleeping => Sleep.IsSleeping;

    public override void OnRender(ImmediateDrawingContext drawingContext)
    {
        var start = Stopwatch.GetTimestamp();
        var metrics = RenderObject!.RenderThread?.Metrics;

        try
        {
            RenderObject.Info?.MarkFramesShown();
            GpuRenderContext.OfferCompositorVulkan(drawingContext);
            GpuSwapChain.CopyPendingFrames(drawingContext, CompositionNow);
            GpuSwapChain.TrimCompositorCache(drawingContext);
            // Pending frames are copied and the cache trimmed before the object draws, so it draws
            // the latest copies.
            RenderObject!.RenderCustom(drawingContext, EffectiveSize);

            RenderRecording.Capture(RenderObject, drawingContext, EffectiveSize, CompositionNow);

            RenderObject.Info?.WakeWaitingRenderThread();
        }
        catch (Exception e)
        {
            // Clears the in-progress flag so the throttle does not keep deferring after a failed
            // draw.
            RenderObject.IsInvalidate = false;
            ProgramCore.LogManager.Logging(AppNotification.RenderError, e);
        }
        finally
        {
            // Timing is recorded even when rendering threw.
            metrics?.Record(RenderTimingStage.Compositor, Stopwatch.GetTimestamp() - start);
        }
    }

    public override void OnMessage(object message)
    {
        // Runs on the render thread: release pending compositor resources first.
        GpuSwapChain.ReleaseCompositorResources();

        if (message == StartMessage)
        {
            if (RenderObject!.IsDisposing)
            {
                return;
            }

            IsStarted = true;
            Restart();

            // Frames published while the handler was stopped never woke the loop; force a pass.
            RenderObject.NeedCalculateForeground = true;

            return;
        }

        if (message == StopMessage)
        {
            IsStarted = false;
            Sleep.Stop();

            return;
        }

        // Stale wake messages queue up behind a stop and must not revive a dead frame loop.
        if (message == WakeMessage && IsStarted && !RenderObject!.IsDisposing)
        {
            var metrics = RenderObject.RenderThread?.Metrics;

            metrics?.CompositorWoken();

            Restart();
        }
    }

    public override void OnAnimationFrameUpdate()
    {
        if (!IsStarted || RenderObject!.IsDisposing)
        {
            // Clearing LastTick keeps the gap while stopped out of the cadence estimate.
            LastTick = 0;

            return;
        }

        var metrics = RenderObject.RenderThread?.Metrics;
        var now = Stopwatch.GetTimestamp();

        if (LastTick != 0)
        {
            metrics?.Record(RenderTimingStage.CompositorTick, now - LastTick);
            CompositorRate.Record(now - LastTick);
        }

        RenderObject.RenderThread?.OnCompositorTick(now);

        // Nothing to draw: keep ticking until the idle budget runs out, then sleep.
        if (!NeedInvalidate())
        {
            // When sleeping, LastTick is 0 so the interval spanning the sleep is not recorded on
            // wake.
            LastTick = Sleep.OnIdleFrame(RenderObject.KeepCompositorActive, HasWork) ? now : 0;

            if (LastTick != 0)
            {
                RegisterForNextAnimationFrameUpdate();
            }

            return;
        }

        // Work is pending: keep the frame loop armed.
        Sleep.OnWork();
        // The loop is re-armed before the throttle checks, so a delayed frame is retried next
        // tick.
        RegisterForNextAnimationFrameUpdate();
        LastTick = now;

        var watch = Watch.ElapsedMilliseconds;

        // Never invalidate more often than the frame period measured from the compositor's
        // ticks (4-10 ms).
        if (watch - LastFrame < CompositorRate.FramePeriodMs)
        {
            metrics?.CompositorDelayed(CompositorDelayReason.MinInterval);

            return;
        }

        if (ProgramCore.ConfigManager.DOM.UseFrameRateLimit
            && watch - LastFrame < RenderThread.DelayPerFrame)
        {
            metrics?.CompositorDelayed(CompositorDelayReason.FrameRateLimit);

            return;
        }

        // Unless at full rate, a draw still in progress defers the next invalidation.
        if (!RenderObject.FullFPS && RenderObject.IsInvalidate)
        {
            metrics?.CompositorDelayed(CompositorDelayReason.Drawing);

            return;
        }

        var publishedAt = RenderObject.Info?.NewFramePublishedAt ?? 0;
        if (publishedAt != 0)
        {
            metrics?.Record(RenderTimingStage.PublicationToInvalidate, now - publishedAt);
        }

        // The forced pass is consumed only when an invalidation is actually issued.
        RenderObject.NeedCalculateForeground = false;
        LastFrame = watch;
        Invalidate();
    }

    internal void RequestWake()
    {
        if (!Sleep.TryBeginWake())
        {
            return;
        }

        // On the UI thread the wake runs inline; otherwise it is posted at render priority.
        if (Dispatcher.UIThread.CheckAccess())
        {
            OnWakeOnUI();

            return;
        }

        Dispatcher.UIThread.Post(InvalidateOnUI, DispatcherPriority.Render);
    }

    private bool NeedInvalidate()
        => RenderObject!.FullFPS
           || RenderObject.NeedCalculateForeground
           || RenderObject.IsWaitUpdate
           || RenderObject.Info?.HasNewFrame == true;

    private void Restart()
    {
        Sleep.Resume();
        RegisterForNextAnimationFrameUpdate();
    }

    private void OnWakeOnUI()
    {
        Sleep.EndWake();
        Visual?.SendHandlerMessage(WakeMessage);
    }
}
