/*
 * Draws a rectangle with a paint, either directly on a CanvasCommandList's canvas when one is
 * available or through a queued command that Execute replays. The paint is held by reference until
 * then.
 */
using SkiaSharp;
using System.Collections.Generic;

namespace TradeApp.Controls.Render.Commands;

public sealed class DrawRectCommand : IRenderCommand {
    readonly SKRect rect;
    readonly SKPaint paint;

    internal DrawRectCommand(SKRect rect, SKPaint paint) {
        this.rect = rect;
        this.paint = paint;
    }

    public void Execute(SKCanvas canvas) => canvas.DrawRect(rect, paint);

    internal static void Add(List<IRenderCommand> res, SKRect rect, SKPaint paint) {
        if (res is CanvasCommandList cl) {
            if(cl.TryGetCanvas(out SKCanvas? canvas)) {
                canvas.DrawRect(rect, paint);
            }
            return;
        }
        res.Add(new DrawRectCommand(rect, paint));
    }
}
