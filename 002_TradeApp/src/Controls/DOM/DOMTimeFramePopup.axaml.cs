/*
 * Keeps a popup's time-frame toggle buttons in step with a DomViewModel. Each button's Tag is
 * parsed into a TimeFrame. Checking a button sends that value to the view model through
 * ChangeTimeFrame. Opening the popup or changing the data context queues a refresh that checks
 * only the button matching the view model's current time frame. A flag held during that refresh
 * keeps the resulting check events from calling back into the view model.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using TradeApp.Core.Enums;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Utils;

namespace TradeApp.Controls.DOM;

public partial class DOMTimeFramePopup : UserControl
{
    /// <summary>
    /// Filled once in the constructor after InitializeComponent, so the named buttons already
    /// exist.
    /// </summary>
    private readonly List<ToggleButton> _timeFrameButtons;
    private DomViewModel? _viewModel;
    /// <summary>
    /// True only while UpdateSelection assigns IsChecked, so those programmatic changes are ignored
    /// by the checked handler.
    /// </summary>
    private bool _isUpdating;

    public DOMTimeFramePopup()
    {
        InitializeComponent();
        _timeFrameButtons =
        [
            ToggleButtonFiveSeconds,
            ToggleButtonFifteenSeconds,
            ToggleButtonThirtySeconds,
            ToggleButtonMinute,
            ToggleButtonFiveMinutes,
            ToggleButtonFifteenMinutes,
            ToggleButtonThirtyMinutes,
            ToggleButtonHour,
            ToggleButtonFourHours,
        ];
    }

    internal void OnPopupOpen()
    {
        RefreshSelection();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        _viewModel = DataContext as DomViewModel;
        RefreshSelection();
    }

    private void OnTimeFrameCheckedChanged(object? sender, RoutedEventArgs a)
    {
        if (_isUpdating)
        {
            return;
        }

        // Unchecking does nothing, so only a newly checked, tagged button with a view model
        // present changes the time frame.
        if (_viewModel is not { } viewModel
            || sender is not ToggleButton { Tag: not null } toggle
            || toggle.IsChecked == false)
        {
            return;
        }

        // A Tag that does not parse falls back to FiveSeconds.
        var timeFrame = EnumExtension.FromString(toggle.Tag!.ToString()!, TimeFrame.FiveSeconds);
        viewModel.ChangeTimeFrame(timeFrame);
    }

    private void RefreshSelection()
    {
        // Queued on the UI thread rather than run inline.
        Avalonia.Threading.Dispatcher.UIThread.Post(UpdateSelection);
    }

    private void UpdateSelection()
    {
        // With no view model, FiveSeconds counts as current.
        var currentTimeFrame = _viewModel?.TimeFrame ?? TimeFrame.FiveSeconds;
        _isUpdating = true;

        foreach (var button in _timeFrameButtons)
        {
            if (button?.Tag is null)
            {
                continue;
            }

            button.IsChecked = EnumExtension.FromString(button.Tag.ToString()!, TimeFrame.FiveSeconds) == currentTimeFrame;
        }

        _isUpdating = false;
    }
}
