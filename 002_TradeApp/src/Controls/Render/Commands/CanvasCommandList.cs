/*
 * Holds render commands, but when a canvas is attached, the commands' Add helpers draw on it at
 * once instead of queuing. TryGetStateCanvas counts each successful call in DrawCalls, and
 * TryGetCanvas also counts ContentCalls.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using SkiaSharp;

namespace TradeApp.Controls.Render.Commands;

internal sealed class CanvasCommandList : List<IRenderCommand> {
   internal CanvasCommandList(SKCanvas canvas) {
      Canvas = canvas;
   }

   internal SKCanvas? Canvas { get; private set; }
   internal int DrawCalls { get; private set; }
   internal int ContentCalls { get; private set; }

   /// <summary>
   /// Keeps one instance across passes: it is created on first use, and otherwise gets the new
   /// canvas and has both counters reset to zero.
   /// </summary>
   internal static CanvasCommandList Reuse(ref CanvasCommandList? list, SKCanvas canvas) {
      if (list == null) {
         list = new(canvas);
      } else {
         list.Canvas = canvas;
         list.DrawCalls = list.ContentCalls = 0;
      }
      return list;
   }

   internal bool TryGetCanvas([NotNullWhen(true)] out SKCanvas? canvas) {
      if (!TryGetStateCanvas(out canvas)) return false;
      ++ContentCalls;
      return true;
   }

   internal bool TryGetStateCanvas([NotNullWhen(true)] out SKCanvas? canvas) {
      canvas = Canvas;
      if (canvas == null) return false;
      ++DrawCalls;
      return true;
   }
}
