/*
 * Hosts the notification settings of a DOM window, inside a DOMSettingsWindow. ParentWindow must
 * be assigned before Owner, because the Owner setter builds a NotificationDOMSettingsViewModel
 * from the window's view model and ParentWindow, and uses it as DataContext. The two volume-mode
 * combo boxes list NotificationVolumeType values and are refilled whenever the localizer reports a
 * language change. Sound pickers pass their Tag to the view model as the active field.
 */
using System;
using Avalonia.Controls;
using EnumsNET;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Controls.DOM.Settings;
using TradeApp.ViewModels.Controls.Settings;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM;

namespace TradeApp.Controls.DOM.Settings;

using Avalonia;

public partial class NotificationDOMSettingsControl : UserControl
{
    #region Fields

    private DOMWindow _parentWindow;
    private DOMSettingsWindow _ownerWindow;

    #endregion

    #region Constructors

    public NotificationDOMSettingsControl()
    {
        InitializeComponent();
        Styles.Add(TradeApp.Controls.Settings.NotificationSettingsControl.CreateStyles(null!)); // its sound entries' edit/delete
        InitializeComboBoxes();

        ProgramCore.Localizer.OnLanguageChanged += OnLanguageChanged;
    }

    #endregion

    #region Properties

    public DOMSettingsWindow ParentWindow
    {
        // Backed by _ownerWindow, while Owner is backed by _parentWindow.
        get => _ownerWindow;
        set => _ownerWindow = value;
    }
    internal DOMWindow Owner
    {
        get => _parentWindow;
        set
        {
            // Null is ignored, and so is the window already held, so the existing view model is
            // kept. A window without a view model still gets stored, but leaves DataContext null.
            if (value is null || _parentWindow != null && _parentWindow.Equals(value))
                return;
            DataContext = value.ViewModel is { } viewModel ?
                new NotificationDOMSettingsViewModel(viewModel,ParentWindow): null;
            _parentWindow = value;
        }
    }

    private NotificationDOMSettingsViewModel ViewModel => DataContext as NotificationDOMSettingsViewModel;

    #endregion

    protected override void OnDetachedFromLogicalTree(Avalonia.LogicalTree.LogicalTreeAttachmentEventArgs e)
    {
        // Clearing _parentWindow lets a later assignment of the same window build a fresh view
        // model after the control is reattached.
        DataContext = null;
        _parentWindow = null;
        ProgramCore.Localizer.OnLanguageChanged -= OnLanguageChanged;
        base.OnDetachedFromLogicalTree(e);
    }
    protected override void OnAttachedToLogicalTree(Avalonia.LogicalTree.LogicalTreeAttachmentEventArgs e)
    {
        base.OnAttachedToLogicalTree(e);
        // Removing the handler before adding it keeps a single subscription, even though the
        // constructor already subscribed and the control can be attached more than once.
        ProgramCore.Localizer.OnLanguageChanged -= OnLanguageChanged;
        ProgramCore.Localizer.OnLanguageChanged += OnLanguageChanged;
    }
    private void OnLanguageChanged(object sender, string a)
    {
        InitializeComboBoxes();
        UserControlUtility.RefreshComboBoxes(this);
    }

    #region Instance Methods

    private void InitializeComboBoxes()
    {
        // Each combo box gets its own NotificationVolumeType value list.
        LargePrintRangeModeComboBox.ItemsSource = Enums.GetValues(typeof(NotificationVolumeType));
        LargeVolumeRangeModeComboBox.ItemsSource = Enums.GetValues(typeof(NotificationVolumeType));
    }

    private void LargeVolumeSoundPicker_OnDropDownOpened(object sender, EventArgs a)
    {
        if (sender is not ComboBox comboBox)
            return;
        if (ViewModel == null)
            return;
        // Opening a picker makes its Tag the active field, so the view model knows which sound
        // entry is being chosen.
        ViewModel.ActiveField = comboBox.Tag as string;
    }

    private void LargeVolumeSoundPicker_OnDropDownClosed(object sender, EventArgs a)
    {
        // Ends any sound preview started while the list was open.
        ProgramCore.NotificationProvider.StopPreview();
    }


    private void LargeVolumeSoundPicker_OnGotFocus(object sender, Avalonia.Input.FocusChangedEventArgs e)
    {
        if (sender is not ComboBox comboBox)
            return;
        if (ViewModel == null)
            return;
        ViewModel.ActiveField = comboBox.Tag as string;
    }

#endregion

    private void LargePrintIntervalInput_OnLostFocus(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The interval is committed only when DataContext is a
        // NotificationExchangeSettingsViewModel; otherwise leaving the field does nothing.
        if (DataContext as NotificationExchangeSettingsViewModel is not {} viewModel)return;
        viewModel.CommitLargePrintInterval();
    }
}
