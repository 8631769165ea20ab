/*
 * Code-behind for a settings panel whose rows act as toggles: each of the four pointer-press
 * handlers flips one notification flag on the ListingsTableViewModel set as DataContext. Nothing
 * in this code keeps state; the flags live on the view model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TradeApp.ViewModels.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Listings;

public partial class ListingNotificationSettingsControl : UserControl
{
    public ListingNotificationSettingsControl()
    {
        // The texts are Localize bindings on the localizer, so they follow language changes.
        InitializeComponent();
    }
    
    /// <summary>
    /// Each press inverts the 60-minute flag, so pressing twice restores the starting value.
    /// </summary>
    private void Row60m_OnPointerPressed(object sender, PointerPressedEventArgs pointerPressedEventArgs)
    {
        // A null DataContext or one of another type makes the press do nothing.
        if (DataContext is ListingsTableViewModel viewModel)
            viewModel.ShowNotificationsMinutes60 = !viewModel.ShowNotificationsMinutes60;
    }

    private void Row15m_OnPointerPressed(object sender, PointerPressedEventArgs pointerPressedEventArgs)
    {
        if (DataContext is ListingsTableViewModel viewModel)
            viewModel.ShowNotificationsMinutes15 = !viewModel.ShowNotificationsMinutes15;
    }

    private void Row5m_OnPointerPressed(object sender, PointerPressedEventArgs pointerPressedEventArgs)
    {
        if (DataContext is ListingsTableViewModel viewModel)
            viewModel.ShowNotificationsMinutes5 = !viewModel.ShowNotificationsMinutes5;
    }

    /// <summary>
    /// This row flips the flag for notifying at the listing itself, apart from the three timed
    /// rows.
    /// </summary>
    private void RowOnListing_OnPointerPressed(object sender, PointerPressedEventArgs pointerPressedEventArgs)
    {
        if (DataContext is ListingsTableViewModel viewModel)
            viewModel.ShowNotificationsOnListing = !viewModel.ShowNotificationsOnListing;
    }
}
