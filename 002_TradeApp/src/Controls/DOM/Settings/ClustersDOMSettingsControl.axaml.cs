/*
 * Avalonia user control whose DataContext becomes a ClustersDOMSettingsViewModel built from the
 * DOMWindow assigned to Owner.
 */
using Avalonia.Controls;
using TradeApp.ViewModels.Controls.DOM.Settings;
using TradeApp.Windows.DOM;

namespace TradeApp.Controls.DOM.Settings;
/// <summary>
/// Interaction logic for ClustersDOMSettingsControl.xaml
/// </summary>
public partial class ClustersDOMSettingsControl : UserControl
{
  public ClustersDOMSettingsControl()
  {
    InitializeComponent();
  }

  internal DOMWindow Owner
  {
    get => field;
    set
    {
      // A null or equal owner is ignored, so the existing view model is kept rather than rebuilt.
      if (value is null || Owner is not null && Owner.Equals(value))
        return;

      DataContext = new ClustersDOMSettingsViewModel(value);
      field = value;
    }
  }
}
