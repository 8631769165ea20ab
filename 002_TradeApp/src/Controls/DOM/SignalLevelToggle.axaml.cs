using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using TradeApp.ViewModels.Controls.DOM;
using Braroro.Enums;

namespace TradeApp.Controls.DOM;

public partial class SignalLevelToggle : UserControl
{
    public SignalLevelToggle()
    {
        InitializeComponent();
    }

    private async void OnClick(object? sender, RoutedEventArgs _)
    {
        // Returns without a change when the context is not a price level.
        if (DataContext is not PriceLevelViewModel level)
            return;

        if (sender is not ToggleButton toggle)
            return;

        // The click has already flipped IsChecked, so reset it to the level's current state; the
        // view model's IsSignal, not the click, decides what is shown. The level is asked for the
        // other type (a signal becomes simple, any other a signal); asking for its own type
        // would change nothing.
        toggle.SetCurrentValue(ToggleButton.IsCheckedProperty, level.IsSignal);
        await level.ChangeTypeAsync(level.IsSignal ? PriceLevelType.Simple : PriceLevelType.Signal);
    }
}
