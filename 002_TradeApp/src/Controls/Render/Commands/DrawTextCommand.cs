/*
 * Draws a string at (x, y) through TextBlobCache, either directly on a CanvasCommandList's canvas
 * or through a queued command. With isCenter, the text is centred regardless of the paint's
 * alignment; otherwise the paint's own TextAlign applies.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace TradeApp.Controls.Render.Commands;

public sealed class DrawTextCommand : IRenderCommand {
    readonly string text;
    readonly SKPaint paint;
    readonly float x, y;
    bool isCenter;

    internal DrawTextCommand(string text, float x, float y, SKPaint paint, bool isCenter = false) {
        this.text = text;
        this.paint = paint;
        this.x = x;
        this.y = y;
        this.isCenter = isCenter;
    }

    public void Execute(SKCanvas canvas) => DrawText(canvas, text, x, y, paint, isCenter);

    internal static void Add(List<IRenderCommand> res, string text, float x, float y, SKPaint paint, bool isCenter = false) {
        if (res is CanvasCommandList cl) {
            if(cl.TryGetCanvas(out SKCanvas? canvas)) {
                DrawText(canvas, text, x, y, paint, isCenter);
            }
            return;
        }
        res.Add(new DrawTextCommand(text, x, y, paint, isCenter));
    }

    /// <summary>
    /// The paint's TextAlign is read at draw time, so a queued command uses whatever alignment the
    /// paint has when it executes.
    /// </summary>
    static void DrawText(SKCanvas canvas, string text, float x, float y, SKPaint paint, bool isCenter)
        => TextBlobCache.DrawText(canvas, text, x, y, paint, isCenter ? SKTextAlign.Center : paint.TextAlign);
}
