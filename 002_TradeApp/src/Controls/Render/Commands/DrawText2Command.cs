/*
 * Draws a prebuilt SKTextBlob at (x, y), either immediately on a CanvasCommandList's canvas or
 * through a queued command. The blob and paint are kept by reference until Execute runs.
 */
using SkiaSharp;
using System.Collections.Generic;

namespace TradeApp.Controls.Render.Commands;

public sealed class DrawText2Command : IRenderCommand {
    readonly SKTextBlob text;
    readonly SKPaint paint;
    readonly float x, y;

    internal DrawText2Command(SKTextBlob text, float x, float y, SKPaint paint) {
        this.text = text;
        this.paint = paint;
        this.x = x;
        this.y = y;
    }

    public void Execute(SKCanvas canvas) => canvas.DrawText(text, x, y, paint);

    internal static void Add(List<IRenderCommand> res, SKTextBlob text, float x, float y, SKPaint paint) {
        if (res is CanvasCommandList cl) {
            if(cl.TryGetCanvas(out SKCanvas? canvas)) {
                canvas.DrawText(text, x, y, paint);
            }
            return;
        }
        res.Add(new DrawText2Command(text, x, y, paint));
    }
}
