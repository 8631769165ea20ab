/*
 * Draws an oval fitted inside a rectangle. When the list is a CanvasCommandList with a canvas, the
 * oval is drawn at once; when that list has no canvas, nothing is drawn or queued. Otherwise a
 * command is appended for Execute to replay.
 */
using SkiaSharp;
using System.Collections.Generic;

namespace TradeApp.Controls.Render.Commands;

public sealed class DrawOvalCommand : IRenderCommand 
{
    readonly SKRect rect;
    readonly SKPaint paint;

    internal DrawOvalCommand(SKRect rect, SKPaint paint) 
    {
        this.rect = rect;
        this.paint = paint;
    }

    public void Execute(SKCanvas canvas) => canvas.DrawOval(rect, paint);

    internal static void Add(List<IRenderCommand> res, SKRect rect, SKPaint paint) {
        if (res is CanvasCommandList cl) {
            if(cl.TryGetCanvas(out SKCanvas? canvas)) {
                canvas.DrawOval(rect, paint);
            }
            return;
        }
        res.Add(new DrawOvalCommand(rect, paint));
    }
}
