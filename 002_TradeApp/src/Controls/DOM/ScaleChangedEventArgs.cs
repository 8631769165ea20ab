/*
 * Event arguments that carry one settable integer, the new scale, to handlers.
 */
namespace TradeApp.Controls.DOM;

internal sealed class ScaleChangedEventArgs : EventArgs
{
   public ScaleChangedEventArgs(int newScale)
   {
      NewScale = newScale;
   }


   internal int NewScale { get; set; }
}
