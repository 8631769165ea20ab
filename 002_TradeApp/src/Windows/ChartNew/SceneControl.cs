/*
 * Declares an Avalonia control with no behavior beyond the base Control.
 */
using Avalonia;
using Avalonia.Controls;

namespace TradeApp.Windows.ChartNew
{
  public sealed class SceneControl : Control
  {
    public SceneControl()
    {
    }
  }
}
