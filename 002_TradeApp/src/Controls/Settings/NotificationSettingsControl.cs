/*
 * Notification settings panel that creates its own view model, reloads the voice and sound lists
 * when the localizer's language changes, and records which combo box the user is using.
 * Subscribing in the constructor and unsubscribing on detach must stay paired.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Controls.Settings;

namespace TradeApp.Controls.Settings;

public partial class NotificationSettingsControl : UserControl
{
    public NotificationSettingsControl()
    {
        InitializeComponent();
        DataContext = new NotificationsSettingsViewModel();
        // The localizer is reached statically, so this handler keeps the control referenced until
        // detach removes it.
        ProgramCore.Localizer.OnLanguageChanged += OnLanguageChanged;
    }
    
    internal NotificationsSettingsViewModel? ViewModel => DataContext as NotificationsSettingsViewModel;
    
    protected override void OnDetachedFromLogicalTree(Avalonia.LogicalTree.LogicalTreeAttachmentEventArgs e)
    {
        // With the data context cleared, ViewModel returns null, so later handlers skip their
        // work.
        DataContext = null;

        ProgramCore.Localizer.OnLanguageChanged -= OnLanguageChanged;
        
        base.OnDetachedFromLogicalTree(e);
    }
    
    private void OnLanguageChanged(object? sender, string e)
    {
        ViewModel?.LoadVoices();
        ViewModel?.LoadSounds();
        // Runs after both lists reload, so the combo boxes refresh against the new items.
        UserControlUtility.RefreshComboBoxes(this);
    }
    
    private void OnLoaded(object? sender, RoutedEventArgs routedEventArgs)
    {
        // Runs before the copy, so the spinner gets the value after the view model's range check.
        ViewModel?.EnsureNewChartKlineNotificationTimeoutIsInRange();
        NewChartKlineNotificationTimeoutUpDownExtended.Value = ViewModel?.NewChartKlineNotificationTimeout;
    }

    private void ComboBox_DropDownOpened(object? sender, System.EventArgs e)
    {
        if (sender is not ComboBox comboBox)
            return;
        
        if (ViewModel == null)
            return;
        
        // A non-string Tag throws InvalidCastException here.
        ViewModel.ActiveField = (string)comboBox.Tag!;
    }

    private void ComboBox_DropDownClosed(object? sender, System.EventArgs e)
    {
        // Any dropdown closing stops the preview, whichever box started it.
        ProgramCore.NotificationProvider.StopPreview();
    }

    private void ComboBox_GotFocus(object? sender, Avalonia.Input.FocusChangedEventArgs e)
    {
        if (sender is not ComboBox comboBox)
            return;
        
        if (ViewModel == null)
            return;
        
        ViewModel.ActiveField = (string)comboBox.Tag!;
    }
}
