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
        // Copies the points into a private array, so later changes to the caller's list don't
        // alter a recorded command.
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

    internal static void Add(List<IRenderCommand> res, IReadOnlyList<SKPoint> points, float topY, float bottomY, SKColor startColor, SKColor endColor, float lineWidth) {
        DrawAreaCommand newDrawCommand = new DrawAreaCommand(points, topY, bottomY, startColor, endColor, lineWidth);
        // A CanvasCommandList draws the command at once instead of storing it. When no canvas is
        // available, the command is dropped, not queued.
        if (res is CanvasCommandList cl) {
            if (cl.TryGetCanvas(out SKCanvas? canvas)) {
                newDrawCommand.Execute(canvas);
            }
            return;
        }
        res.Add(newDrawCommand);
    }
}
