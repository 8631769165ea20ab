/*
 * Bundles a pointer event's type and arguments with the pointer point measured against the chart
 * window.
 */
using Avalonia.Input;

namespace TradeApp.Windows.ChartNew
{
  public sealed class PointerMessage
  {
    internal PointerMessage(
      PointerEventType tp,
      PointerEventArgs a,
      ChartWindowNew window)
    {
      Type = tp;
      Args = a;
      // The point is taken once, relative to the window.
      CurrentPoint = a.GetCurrentPoint((Avalonia.Visual) window);
    }

    internal PointerEventType Type { get; set; }

    internal PointerPoint CurrentPoint { get; set; }

    internal PointerEventArgs Args { get; set; }
  }
}
