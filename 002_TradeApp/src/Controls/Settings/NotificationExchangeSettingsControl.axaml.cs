/*
 * Code-behind for a notification settings panel. It fills two combo boxes with every
 * NotificationVolumeType value and fills them again when the localizer reports a language change.
 * Opening a combo box's dropdown, or focusing the box, records that box's Tag as the view model's
 * active field. Closing a dropdown stops the notification preview. When the interval input loses
 * focus, its value is committed.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using EnumsNET;
using TradeApp.Core;
using TradeApp.Core.Converters.XAML;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Controls.Settings;

namespace TradeApp.Controls.Settings;

public partial class NotificationExchangeSettingsControl : UserControl {
    public NotificationExchangeSettingsControl() {
        InitializeComponent();
        UpdateComboBoxesValues();
        // The localizer keeps a reference to this control for as long as the handler stays
        // subscribed, so OnDetachedFromLogicalTree removes it.
        ProgramCore.Localizer.OnLanguageChanged += OnLanguageChanged;
    }

    private NotificationExchangeSettingsViewModel? ViewModel => DataContext as NotificationExchangeSettingsViewModel;

    protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e) {
        // With DataContext cleared, ViewModel is null, so dropdown and focus events that arrive
        // after detaching return early.
        DataContext = default;
        ProgramCore.Localizer.OnLanguageChanged -= OnLanguageChanged;
        base.OnDetachedFromLogicalTree(e);
    }

    private void OnLanguageChanged(object? sender, string a) {
        UpdateComboBoxesValues();
        // ItemsSource is reassigned first, so the refresh runs over the new values.
        UserControlUtility.RefreshComboBoxes(this);
    }

    private void UpdateComboBoxesValues() {
        // Each box gets its own GetValues call.
        LargePrintRangeModeComboBox.ItemsSource = Enums.GetValues<NotificationVolumeType>();
        LargeVolumeRangeModeComboBox.ItemsSource = Enums.GetValues<NotificationVolumeType>();
    }

    #region Controls
    [SuppressMessage("ReSharper", "ConvertToLocalFunction")]
    [SuppressMessage("ReSharper", "UnusedMember.Local")]
    [SuppressMessage("ReSharper", "RedundantDefaultMemberInitializer")]
    [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
    private void DropDown_OnDropDownOpened(object? sender, EventArgs a) {
        if (sender is not ComboBox element) {
            return;
        }

        if (ViewModel is null) {
            return;
        }

        // Tag must be a string or null; a Tag of any other type makes this cast throw.
        ViewModel.ActiveField = (string?)element.Tag;
    }

    [SuppressMessage("ReSharper", "ConvertToLocalFunction")]
    [SuppressMessage("ReSharper", "UnusedMember.Local")]
    [SuppressMessage("ReSharper", "RedundantDefaultMemberInitializer")]
    [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
    private void DropDown_OnDropDownClosed(object? sender, EventArgs a) {
        // The preview stops whichever box closed, even when there is no view model.
        ProgramCore.NotificationProvider.StopPreview();
    }

    [SuppressMessage("ReSharper", "ConvertToLocalFunction")]
    [SuppressMessage("ReSharper", "UnusedMember.Local")]
    [SuppressMessage("ReSharper", "RedundantDefaultMemberInitializer")]
    [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
    private void DropDown_GotFocus(object? sender, FocusChangedEventArgs a) {
        if (sender is not ComboBox element) {
            return;
        }

        if (ViewModel is null) {
            return;
        }

        // Keyboard focus marks the active field the same way opening the dropdown does.
        ViewModel.ActiveField = (string?)element.Tag;
    }

    /// <summary>
    /// The interval is committed only when DataContext is a NotificationExchangeSettingsViewModel;
    /// otherwise nothing happens.
    /// </summary>
    [SuppressMessage("ReSharper", "ConvertToLocalFunction")]
    [SuppressMessage("ReSharper", "UnusedMember.Local")]
    [SuppressMessage("ReSharper", "RedundantDefaultMemberInitializer")]
    private void LargePrintIntervalInput_OnLostFocus(object? sender, RoutedEventArgs a) {
        (DataContext as NotificationExchangeSettingsViewModel)?.CommitLargePrintInterval();
    }

    #endregion
}
