/*
 * Draws one line segment with a given paint, either directly on a CanvasCommandList's canvas or as
 * a queued command that Execute replays. Both routes go through DrawLine. DrawLine may switch
 * antialiasing off for the single call and then restores the paint's original flag, so a shared
 * paint is left unchanged.
 */
using SkiaSharp;

namespace TradeApp.Controls.Render.Commands;

public sealed class DrawLineCommand : IRenderCommand {
    readonly SKPoint Point1, Point2;
    readonly SKPaint paint;
    readonly bool useSmooth;

    internal DrawLineCommand(SKPoint point1, SKPoint point2, SKPaint paint, bool useSmooth = true) {
        Point1 = point1;
        Point2 = point2;
        this.paint = paint;
        this.useSmooth = useSmooth;
    }

    public void Execute(SKCanvas canvas) => DrawLine(canvas, Point1, Point2, paint, useSmooth);

    internal static void Add(System.Collections.Generic.List<IRenderCommand> res, SKPoint point1, SKPoint point2, SKPaint paint, bool useSmooth = true) {
        if (res is CanvasCommandList cl) {
            if (cl.TryGetCanvas(out SKCanvas? canvas)) {
                DrawLine(canvas, point1, point2, paint, useSmooth);
            }
            return;
        }
        res.Add(new DrawLineCommand(point1, point2, paint, useSmooth));
    }

    static void DrawLine(SKCanvas canvas, SKPoint point1, SKPoint point2, SKPaint paint, bool useSmooth) {
        bool isAntialias = paint.IsAntialias;
        // Horizontal or vertical segments, or any segment when useSmooth is false, are drawn
        // without antialiasing. A diagonal with useSmooth keeps the paint's own setting.
        if (point1.X == point2.X || point1.Y == point2.Y || !useSmooth) {
            paint.IsAntialias = false;
        }
        canvas.DrawLine(point1, point2, paint);
        // The paint is held by reference and may be used elsewhere, so its flag must be put back
        // after drawing.
        paint.IsAntialias = isAntialias;
    }
}
