/*
 * Draws a path through Avalonia points using a DrawPath overload that accepts point collections,
 * either immediately on a CanvasCommandList's canvas or as a queued command. The array overload
 * stores the caller's array by reference. The list overload draws the list directly when a canvas
 * is available and otherwise copies it into a new array for the command.
 */
using Avalonia;
using SkiaSharp;
using System.Collections.Generic;
using TradeApp.Core.Render;

namespace TradeApp.Controls.Render.Commands;

public sealed class DrawPathCommand : IRenderCommand {
    readonly SKPaint paint;
    readonly Point[] points;

    internal DrawPathCommand(Point[] points, SKPaint paint) {
        this.paint = paint;
        this.points = points;
    }

    public void Execute(SKCanvas canvas) => canvas.DrawPath(points, paint);

    internal static void Add(List<IRenderCommand> res, Point[] points, SKPaint paint) {
        if (res is CanvasCommandList cl) {
            if(cl.TryGetCanvas(out SKCanvas? canvas)) {
                canvas.DrawPath(points, paint);
            }
            return;
        }
        res.Add(new DrawPathCommand(points, paint));
    }

    internal static void Add(List<IRenderCommand> res, List<Point> points, SKPaint paint) 
    {
        if (res is CanvasCommandList cl) {
            if(cl.TryGetCanvas(out SKCanvas? canvas)) {
                canvas.DrawPath(points, paint);
            }
            return;
        }
        // The collection expression copies the list, so later edits to it do not reach the queued
        // command.
        res.Add(new DrawPathCommand([.. points], paint));
    }
}
