/*
 * Intersects the canvas clip with a rectangle, at once on a CanvasCommandList with a canvas, or
 * later as a queued command. Unlike ClearRectCommand, the clip is not restored here.
 */
using System.Collections.Generic;
using SkiaSharp;
namespace TradeApp.Controls.Render.Commands;

public sealed class ClipRectCommand : IRenderCommand {
   private readonly SKRect bounds;

   public ClipRectCommand(SKRect bounds) {
      this.bounds = bounds;
   }

   public void Execute(SKCanvas canvas) {
      canvas.ClipRect(bounds);
   }

   internal static void Add(List<IRenderCommand> res, SKRect bounds) {
      if (res is CanvasCommandList canvasCommandList) {
         if (canvasCommandList.TryGetStateCanvas(out var canvas)) canvas.ClipRect(bounds);
      } else {
         res.Add(new ClipRectCommand(bounds));
      }
   }
}
