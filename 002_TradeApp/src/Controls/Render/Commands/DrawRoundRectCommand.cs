/*
 * Draws a rounded rectangle either directly on a CanvasCommandList's canvas or through a queued
 * command. The value -1 in round2 means "use round1 for both corner radii." For example, a radius
 * of 4 with round2 = -1 draws 4×4 corners, while 4 and 2 draw 4×2 corners.
 */
using SkiaSharp;
using System.Collections.Generic;

namespace TradeApp.Controls.Render.Commands;

public sealed class DrawRoundRectCommand : IRenderCommand {
    readonly SKRect rect;
    readonly SKPaint paint;
    readonly float round1, round2;

    internal DrawRoundRectCommand(SKRect rect, float round, SKPaint paint) {
        // The single-radius form marks round2 as -1, so Execute reuses round1 for the vertical
        // radius.
        round2 = -1;
        this.rect = rect;
        this.paint = paint;
        this.round1 = round;
    }

    internal DrawRoundRectCommand(SKRect rect, float round1, float round2, SKPaint paint) {
        this.round2 = -1;
        this.rect = rect;
        this.paint = paint;
        this.round1 = round1;
        this.round2 = round2;
    }

    /// <summary>
    /// The same -1 test is applied in the direct-drawing Add below, so queued and immediate drawing
    /// give identical corners.
    /// </summary>
    public void Execute(SKCanvas canvas) => canvas.DrawRoundRect(rect, round1, round2 == -1 ? round1 : round2, paint);

    internal static void Add(List<IRenderCommand> res, SKRect rect, float round, SKPaint paint) {
        if (res is CanvasCommandList cl) {
            if(cl.TryGetCanvas(out SKCanvas? canvas)) {
                canvas.DrawRoundRect(rect, round, round, paint);
            }
            return;
        }
        res.Add(new DrawRoundRectCommand(rect, round, paint));
    }

    internal static void Add(List<IRenderCommand> res, SKRect rect, float round1, float round2, SKPaint paint) {
        if (res is CanvasCommandList cl) {
            if(cl.TryGetCanvas(out SKCanvas? canvas)) {
                canvas.DrawRoundRect(rect, round1, round2 == -1 ? round1 : round2, paint);
            }
            return;
        }
        res.Add(new DrawRoundRectCommand(rect, round1, round2, paint));
    }
}
