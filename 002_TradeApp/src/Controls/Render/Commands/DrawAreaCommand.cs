/*
 * Fills the area under a polyline with a vertical gradient and then draws the polyline on top,
 * either at once or as a queued command. Add builds the command first. If the target list is a
 * CanvasCommandList, it draws onto that list's canvas when one is available and records nothing.
 * Otherwise it appends the command, and Execute draws it later.
 */
using SkiaSharp;
using System.Collections.Generic;

namespace TradeApp.Controls.Render.Commands;

public sealed partial class DrawAreaCommand : IRenderCommand {
    readonly SKPoint[] Points;
    readonly float TopY;
    readonly float BottomY;
    readonly SKColor StartColor;
    readonly SKColor EndColor;
    readonly float LineWidth;

    internal DrawAreaCommand(IReadOnlyList<SKPoint> points, float topY, float bottomY, SKColor startColor, SKColor endColor, float lineWidth)
    {
        // The points are copied into the command's own array, so later changes to the caller's
        // list do not alter a queued command.
        Points = new SKPoint[points.Count];
        for (int i = 0; i < points.Count; i++) {
            Points[i] = points[i];
        }
        TopY = topY;
        BottomY = bottomY;
        StartColor = startColor;
        EndColor = endColor;
        LineWidth = lineWidth;
    }

    /// <summary>
    /// Fills the area between the line through the points and BottomY with a vertical gradient
    /// (StartColor at TopY, EndColor at BottomY), then draws the line itself in StartColor.
    /// </summary>
    public void Execute(SKCanvas canvas) {
        // An area needs at least two points, so empty or single-point input draws nothing.
        if (Points.Length < 2) {
            return;
        }
        using var path = new SKPath();
        // The outline starts at BottomY under the first point, runs through each point and drops
        // back to BottomY under the last. For example, points (0,5) and (10,2) with BottomY 20
        // give the closed shape (0,20), (0,5), (10,2), (10,20).
        path.MoveTo(Points[0].X, BottomY);
        foreach (var point in Points) {
            path.LineTo(point);
        }
        path.LineTo(Points[^1].X, BottomY);
        path.Close();
        // Both gradient ends have x = 0, so colour varies only with y. Clamp keeps StartColor
        // above TopY and EndColor below BottomY.
        using var shader = SKShader.CreateLinearGradient(new SKPoint(0, TopY), new SKPoint(0, BottomY),
            [StartColor, EndColor], SKShaderTileMode.Clamp);
        using var fill = new SKPaint { Shader = shader, IsAntialias = true, Style = SKPaintStyle.Fill };
        canvas.DrawPath(path, fill);
        using var stroke = new SKPaint { Color = StartColor, StrokeWidth = LineWidth, IsAntialias = true, Style = SKPaintStyle.Stroke };
        // Polygon mode joins each point to the next. The stroke is drawn after the fill so the
        // line stays visible on top of it.
        canvas.DrawPoints(SKPointMode.Polygon, Points, stroke);
    }

    internal static void Add(List<IRenderCommand> res, IReadOnlyList<SKPoint> points, float topY, float bottomY, SKColor startColor, SKColor endColor, float lineWidth) {
        DrawAreaCommand newDrawCommand = new DrawAreaCommand(points, topY, bottomY, startColor, endColor, lineWidth);
        if (res is CanvasCommandList cl) {
            if (cl.TryGetCanvas(out SKCanvas? canvas)) {
                newDrawCommand.Execute(canvas);
            }
            return;
        }
        res.Add(newDrawCommand);
    }
}
