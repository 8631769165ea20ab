/*
 * Enumerations that label the render loop: why compositor work is delayed, what woke rendering,
 * how frames are paced, and which stage a timing sample belongs to.
 */
using Avalonia.Platform;
using Avalonia.Skia;
using SkiaSharp;
using TradeApp.Controls.Render.Commands;
using System.Threading;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core;
using Braroro.Enums;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using System.Threading.RateLimiting;
using TradeApp.Core.Extensions;

using System.Runtime.CompilerServices;




namespace TradeApp.Controls.Render
{
    internal enum CompositorDelayReason
    {
        MinInterval,
        FrameRateLimit,
        Drawing
    }

    internal enum RenderWakeReason
    {
        Request,
        Timer,
        SafetyCheck
    }

    internal enum RenderPacing
    {
        Timer,
        Compositor,
        Deadline
    }

    /// <summary>
    /// The stages cover one iteration's steps, from lock waits and layer building through
    /// presenting and copying, plus intervals measured from a frame's publication.
    /// </summary>
    internal enum RenderTimingStage
    {
        Iteration,
        LockWait,
        Prepare,
        BeforeRender,
        Background,
        Middle,
        Special,
        Present,
        RenderMutexWait,
        CompositorMutexWait,
        Copy,
        Compositor,
        PublicationToCopy,
        CompositorTick,
        PublicationToInvalidate
    }
}
