/*
 * Shows toggle buttons that switch chart indicators on the ChartViewModelNew taken from the
 * DataContext, and keeps their checked states in step with the indicators in that view model's
 * layout plots. A flag stops the toggle handler from acting while the states are being synced.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.ChartNew.Elements;
using Braroro.Utils;

namespace TradeApp.Controls.VChart;

public partial class VChartIndicatorsPopup : UserControl
{
  private ChartViewModelNew _chart;
  private bool _isUpdatingState;

  public VChartIndicatorsPopup()
  {
    InitializeComponent();
  }

  internal void OnPopupOpen()
  {
    UpdateButtonStates();
  }

  protected override void OnDataContextChanged(EventArgs e)
  {
    base.OnDataContextChanged(e);
    _chart = DataContext as ChartViewModelNew;
    // The LazyScalp toggle is hidden whenever prop mode is on.
    ToggleButtonLazyScalp.IsVisible = !ChartViewModelNew.IsPropMode;
    UpdateButtonStates();
  }

  private void ButtonOnBindingChanged(object? sender, RoutedEventArgs a)
  {
    // Setting IsChecked during a sync raises this handler, so the guard keeps a sync from calling
    // ChangeIndicators again.
    if (_isUpdatingState) return;

    if (_chart is not { } vm) return;
    if (sender is not ToggleButton tb) return;

    // The button's Tag names the indicator type, with Volume passed as the default.
    var type = EnumExtension.FromString(tb.Tag?.ToString() ?? string.Empty,
      IndicatorType.Volume);

    vm.ChangeIndicators(type);
  }

  private void UpdateButtonStates()
  {
    if (_chart is not { } vm) return;

    // This runs later on the UI thread, so the flag covers only the posted work.
    Dispatcher.UIThread.Post(() =>
      {
        _isUpdatingState = true;
        // A button is checked if any plot holds a custom indicator of its type.
        ToggleButtonVolumes.IsChecked = vm.Layout.Plots.Exists(p => p.CustomIndicators.Exists(y => y.Type == IndicatorType.Volume));
        ToggleButtonLazyScalp.IsChecked = vm.Layout.Plots.Exists(p => p.CustomIndicators.Exists(y => y.Type == IndicatorType.LazyScalpBoard));
        _isUpdatingState = false;
      });
  }
}
