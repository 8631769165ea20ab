/*
 * Hands all drawing to a caller-supplied callback on a SkiaSharp canvas. Each Render pass captures
 * the control's current size and callback in a custom draw operation. When that operation runs, it
 * leases the Skia canvas and calls the callback with a rectangle at the origin that is the size of
 * the control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;
using System;

namespace TradeApp.Windows.TradeTape
{
    /// <summary>
    /// Custom Avalonia control for rendering Trade Tape data
    /// </summary>
    public class TradeTapeCanvasHost : Control
    {
        public Action<SKCanvas, SKRect> RenderCallback { get; set; }

        public override void Render(DrawingContext context)
        {
            base.Render(context);

            // Nothing is drawn until a callback is set and layout has given the control a non-zero
            // width and height.
            if (RenderCallback != null && Bounds.Width > 0 && Bounds.Height > 0)
            {
                // Bounds.Size without its offset puts the drawing in local coordinates.
                context.Custom(new TradeTapeCanvasRenderOperation(new Rect(Bounds.Size), RenderCallback));
            }
        }

        private sealed class TradeTapeCanvasRenderOperation : ICustomDrawOperation
        {
            private readonly Action<SKCanvas, SKRect> _renderCallback;
            private readonly Rect _bounds;

            public TradeTapeCanvasRenderOperation(Rect bounds, Action<SKCanvas, SKRect> renderCallback)
            {
                _bounds = bounds;
                _renderCallback = renderCallback;
            }

            public Rect Bounds => _bounds;

            public bool HitTest(Point p) => _bounds.Contains(p);

            /// <summary>
            /// Because two operations never compare equal, each frame redraws.
            /// </summary>
            public bool Equals(ICustomDrawOperation? other) => false;

            public void Dispose() { }

            public void Render(ImmediateDrawingContext context)
            {
                // If the renderer offers no Skia lease, this frame draws nothing.
                if (context.TryGetFeature<ISkiaSharpApiLeaseFeature>() is not { } feature)
                    return;

                using var lease = feature.Lease();
                var canvas = lease.SkCanvas;
                var drawBounds = new SKRect(0, 0, (float)Bounds.Width, (float)Bounds.Height);

                // Save and Restore undo any transform or clip that the callback leaves on the
                // shared canvas.
                canvas.Save();
                _renderCallback(canvas, drawBounds);
                canvas.Restore();
            }
        }

        /// <summary>
        /// Calling this schedules a new Render pass, which reads the current callback and size
        /// again.
        /// </summary>
        public void InvalidateVisual()
        {
            base.InvalidateVisual();
        }
    }
}
