/*
 * Keeps ten time-frame toggle buttons in step with a chart view model. A button being checked
 * parses its Tag into an interval and asks the view model to change time frame. Refreshes enable
 * only supported intervals and check the current one, under a flag so those changes aren't taken
 * as user picks.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TradeApp.Core.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Controls.Chart;

public partial class ChartTimeFramePopup : UserControl
{
    private IChartViewModel? _viewModel;
    private bool _isUpdating;
    private readonly ToggleButton[] _toggleButtons;
    
    public ChartTimeFramePopup()
    {
        InitializeComponent();
        // Built after InitializeComponent, because the named buttons exist only once the markup is
        // loaded.
        _toggleButtons = [ToggleButtonMinute, ToggleButtonFiveMinutes, ToggleButtonFifteenMinutes, ToggleButtonThirtyMinutes, ToggleButtonHour, ToggleButtonTwoHours, ToggleButtonFourHours, ToggleButtonDay, ToggleButtonWeek, ToggleButtonMonth];
    }
    
    internal void OnPopupOpen()
    {
        UpdateSelectedIndicator();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        _viewModel = DataContext as IChartViewModel;
        UpdateSelectedIndicator();
    }

    private void OnTimeFrameChanged(object? sender, RoutedEventArgs e)
    {
        // Skips the events raised while UpdateSelectedIndicator sets IsChecked, which would
        // otherwise call ChangeTimeFrame again.
        if (_isUpdating) return;
        if (_viewModel == null) return;
        // Unchecking also raises this handler, but only a button becoming checked selects a time
        // frame.
        if (sender is not ToggleButton { Tag: not null } toggleButton || toggleButton.IsChecked == false) return;
        var timeFrame = EnumExtension.FromString(toggleButton.Tag.ToString(), KlineIntervalType.OneMinute);
        _viewModel.ChangeTimeFrame(timeFrame);
    }

    private void UpdateSelectedIndicator()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // With no view model, OneMinute counts as selected and the supported list is empty, so
            // every button is disabled.
            var selectedInterval = _viewModel?.TimeFrame ?? KlineIntervalType.OneMinute;
            _isUpdating = true;
            var supportedIntervals = _viewModel?.SupportedIntervalTypes ?? [];
            foreach (var toggleButton in _toggleButtons)
            {
                if (toggleButton is null || toggleButton.Tag is null) continue;

                var buttonValue = EnumExtension.FromString(toggleButton.Tag.ToString(), KlineIntervalType.OneMinute);
                toggleButton.IsEnabled = supportedIntervals.Contains(buttonValue);
                toggleButton.IsChecked = buttonValue == selectedInterval;
            }
            _isUpdating = false;
        });
    }
}
