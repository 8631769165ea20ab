/*
 * Draws an SKPath with a paint, either immediately on a CanvasCommandList's canvas or later
 * through a queued command. Both path and paint are held by reference, so a queued command draws
 * their state at the time Execute runs.
 */
using SkiaSharp;
using System.Collections.Generic;

namespace TradeApp.Controls.Render.Commands;

public sealed class DrawPath2Command : IRenderCommand {
    readonly SKPath path;
    readonly SKPaint paint;

    internal DrawPath2Command(SKPath path, SKPaint paint) {
        this.paint = paint;
        this.path = path;
    }

    public void Execute(SKCanvas canvas) => canvas.DrawPath(path, paint);

    internal static void Add(List<IRenderCommand> res, SKPath path, SKPaint paint) {
        if (res is CanvasCommandList cl) {
            if(cl.TryGetCanvas(out SKCanvas? canvas)) {
                canvas.DrawPath(path, paint);
            }
            return;
        }
        res.Add(new DrawPath2Command(path, paint));
    }
}
