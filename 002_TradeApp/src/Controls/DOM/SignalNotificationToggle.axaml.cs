using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using TradeApp.ViewModels.Controls.DOM;

namespace TradeApp.Controls.DOM;

/// <summary>
/// Turns a signal level's push notification on and off: the level becomes a server alert (push)
/// or a local signal again.
/// </summary>
public partial class SignalNotificationToggle : UserControl
{
    public SignalNotificationToggle()
    {
        InitializeComponent();
    }

    private async void OnClick(object? sender, RoutedEventArgs _)
    {
        if (DataContext is not PriceLevelViewModel level || sender is not ToggleButton toggle)
            return;

        // The view model's IsServerAlert, not the click, decides what is shown.
        toggle.SetCurrentValue(ToggleButton.IsCheckedProperty, level.IsServerAlert);
        await level.TogglePushAsync();
    }
}
