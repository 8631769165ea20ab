/*
 * Hosts the trade settings view: it builds a view model over the shared trade configuration, fills
 * the combo boxes from it, and saves the SL/TP PnL modes whenever the user changes that selection.
 * It listens for language changes, which re-localize the combo box text, and for trade
 * configuration changes, which mark the configuration as changed. Every subscription made in the
 * constructor is removed on detach.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App.Enums.DOM;
using TradeApp.ViewModels.Controls.Settings;

namespace TradeApp.Controls.Settings;

public partial class TradeSettingsControl : UserControl
{
    /// <summary>
    /// Set to true on any trade configuration property change while attached, and never reset in
    /// this class.
    /// </summary>
    public bool IsConfigChanged { get; private set; }

    private TradeSettingsViewModel ViewModel => (TradeSettingsViewModel)DataContext!;

    public TradeSettingsControl()
    {
        InitializeComponent();

        // ViewModel casts DataContext, so InitializeControls must run after this assignment.
        DataContext = new TradeSettingsViewModel(this, ProgramCore.ConfigManager.Trade);
        InitializeControls();

        SlTpPnlComboBox.UserSelectionChanged += OnSlTpPnlUserSelectionChanged;
        ProgramCore.Localizer.OnLanguageChanged += Localizer_OnLanguageChanged;
        ProgramCore.ConfigManager.Trade.OnPropertyChanged += TradeSettings_OnPropertyChanged;
    }

    protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        // Runs before the handler is removed and DataContext is cleared.
        SlTpPnlComboBox.CommitPendingSelection();
        SlTpPnlComboBox.UserSelectionChanged -= OnSlTpPnlUserSelectionChanged;
        // After this, the type check in OnSlTpPnlUserSelectionChanged returns early.
        DataContext = null;

        ProgramCore.Localizer.OnLanguageChanged -= Localizer_OnLanguageChanged;
        ProgramCore.ConfigManager.Trade.OnPropertyChanged -= TradeSettings_OnPropertyChanged;
        base.OnDetachedFromLogicalTree(e);
    }

    private void InitializeControls()
    {
        AveragePriceComboBox.SelectedItem = ViewModel.CalculateAveragePrice;

        SlTpPnlComboBox.ExclusiveItem = SlTpPnLDisplayMode.None;
        SlTpPnlComboBox.EmptySelectionText = ProgramCore.Localizer["SlTpPnlNotDisplayed"];
        SlTpPnlComboBox.Items = new[] { SlTpPnLDisplayMode.Usdt, SlTpPnLDisplayMode.Percent };
        SlTpPnlComboBox.SelectedItems = ViewModel.SlTpPnlModes;
    }

    private void Localizer_OnLanguageChanged(object? sender, string _)
    {
        SlTpPnlComboBox.EmptySelectionText = ProgramCore.Localizer["SlTpPnlNotDisplayed"];
        UserControlUtility.RefreshComboBoxes(this);
    }

    private void OnSlTpPnlUserSelectionChanged(object? sender, EventArgs e)
    {
        // DataContext is null once the control is detached, so nothing is saved then.
        if (DataContext is not TradeSettingsViewModel vm)
            return;

        vm.SaveSlTpPnlModes(SlTpPnlComboBox.CurrentSelection);
        SlTpPnlComboBox.RefreshText();
    }

    private void TradeSettings_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        IsConfigChanged = true;
        // Changing the configuration from elsewhere updates the combo box text as well.
        SlTpPnlComboBox.RefreshText();
    }

}
