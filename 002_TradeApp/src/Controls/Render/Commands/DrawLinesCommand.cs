/*
 * Draws separate line segments from a point array, directly on a CanvasCommandList's canvas or as
 * a queued command. SKPointMode.Lines takes the points in pairs, so four points give the segments
 * 0–1 and 2–3. Antialiasing is disabled only for the call when useSmooth is false, and the paint's
 * flag is restored afterwards.
 */
using SkiaSharp;
using System.Collections.Generic;

namespace TradeApp.Controls.Render.Commands;

public sealed class DrawLinesCommand : IRenderCommand {
    readonly SKPoint[] points;
    readonly SKPaint paint;
    readonly bool useSmooth;

    internal DrawLinesCommand(SKPoint[] points, SKPaint paint, bool useSmooth) {
        // The array is kept by reference, not copied, so changes made to it before Execute runs
        // are drawn.
        this.points = points;
        this.paint = paint;
        this.useSmooth = useSmooth;
    }

    public void Execute(SKCanvas canvas) => DrawLines(canvas, points, paint, useSmooth);

    internal static void Add(List<IRenderCommand> res, SKPoint[] points, SKPaint paint, bool useSmooth) 
    {
        if (res is CanvasCommandList cl) {
            if(cl.TryGetCanvas(out SKCanvas? canvas)) {
                DrawLines(canvas, points, paint, useSmooth);
            }
            return;
        }
        res.Add(new DrawLinesCommand(points, paint, useSmooth));
    }

    /// <summary>
    /// When drawing directly, this overload copies the list into a caller-owned buffer. The buffer
    /// is reallocated only when it is null or its length differs from the list count. When queuing,
    /// it takes a separate snapshot with ToArray.
    /// </summary>
    internal static void Add(List<IRenderCommand> res, List<SKPoint> points, ref SKPoint[] buffer, SKPaint paint, bool useSmooth) {
        if (res is CanvasCommandList cl) {
            if(cl.TryGetCanvas(out SKCanvas? canvas)) {
                if (buffer == null || buffer.Length != points.Count) {
                    buffer = new SKPoint[points.Count];
                }
                points.CopyTo(buffer);
                DrawLines(canvas, buffer, paint, useSmooth);
            }
            return;
        }
        res.Add(new DrawLinesCommand(points.ToArray(), paint, useSmooth));
    }

    static void DrawLines(SKCanvas canvas, SKPoint[] points, SKPaint paint, bool useSmooth) {
        // Empty input draws nothing and leaves the paint untouched.
        if (points.Length == 0) {
            return;
        }

        bool isAntialias = paint.IsAntialias;
        if (!useSmooth) {
            paint.IsAntialias = false;
        }

        canvas.DrawPoints(SKPointMode.Lines, points, paint);
        paint.IsAntialias = isAntialias;
    }
}
