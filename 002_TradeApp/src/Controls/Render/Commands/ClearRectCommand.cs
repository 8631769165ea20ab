/*
 * Clears a rectangle to a color, either right away on an attached canvas or later as a queued
 * command.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace TradeApp.Controls.Render.Commands;

internal sealed class ClearRectCommand : IRenderCommand {
   private readonly SKRect _bounds;
   private readonly SKColor _clearColor;

   public ClearRectCommand(SKRect bounds, SKColor clearColor) {
      _bounds = bounds;
      _clearColor = clearColor;
   }

   public void Execute(SKCanvas canvas) {
      ExecuteOnCanvas(canvas, _bounds, _clearColor);
   }

   /// <summary>
   /// With a CanvasCommandList the clear runs at once and counts as a draw call but not a content
   /// call, while any other list gets a command to run later.
   /// </summary>
   internal static void Add(List<IRenderCommand> res, SKRect bounds, SKColor clearColor) {
      if (res is CanvasCommandList list) {
         if (list.TryGetStateCanvas(out var canvas)) ExecuteOnCanvas(canvas, bounds, clearColor);
      } else {
         res.Add(new ClearRectCommand(bounds, clearColor));
      }
   }

   /// <summary>
   /// Save and RestoreToCount limit the clip to this clear, so later drawing is not confined to
   /// bounds.
   /// </summary>
   private static void ExecuteOnCanvas(SKCanvas canvas, SKRect bounds, SKColor clearColor) {
      int count = canvas.Save();
      canvas.ClipRect(bounds);
      canvas.Clear(clearColor);
      canvas.RestoreToCount(count);
   }
}
