/*
 * Settings panel for the Prop exchange's depth-of-market view. The constructor binds a
 * PropDOMConfigViewModel built from the app's DOM config and the exchange's global DOM config,
 * fills the three combo boxes from it, and subscribes to language and DOM config changes. Language
 * changes refill the boxes, and any DOM config property change sets IsConfigChanged. Detaching
 * disposes the view model and removes both subscriptions.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using EnumsNET;
using System.ComponentModel;
using Avalonia.VisualTree;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Localization;
using TradeApp.Core.Product;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges.PropBraroro;
using TradeApp.ViewModels.Controls;
using TradeApp.ViewModels.Controls.Settings;
using Braroro.Enums;

namespace TradeApp.Controls.Settings.DOM;

public partial class PropDOMSettingsControl : UserControl
{
    public PropDOMSettingsControl()
    {
        PropBraroroDOMExchangeConfig config;
        InitializeComponent();
        if (ProductContext.Current.IsCrypto)
        {
            // In the crypto product context the control keeps no DataContext and no subscriptions,
            // so the refresh does nothing and detaching removes handlers that were never added.
            return;
        }

        // The cast throws InvalidCastException if the Prop exchange's GlobalDOMConfig has any
        // other type.
        config = ((PropBraroroDOMExchangeConfig)TradingCore.ExchangeStorage[ExchangeType.Prop].GlobalDOMConfig);

        DataContext = new PropDOMConfigViewModel(this, ProgramCore.ConfigManager.DOM, config);

        RulerTypesComboBox.SetMutuallyExclusiveItems(DOMRulerType.Percent, DOMRulerType.Ticks);

        RefreshDOMSettingsControls();

        ProgramCore.Localizer.OnLanguageChanged += OnLanguageChangeHandler;
        ProgramCore.ConfigManager.DOM.OnPropertyChanged += OnPropertyChangedHandler;
    }

    /// <summary>
    /// Nothing here resets it, so it stays true once any DOM config property has changed after
    /// construction.
    /// </summary>
    public bool IsConfigChanged { get; private set; }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        TextBox? textBox = AutoCenteringDistancePercentUpDown.TextBox;
        // The inner TextBox can be null here, in which case the field stays editable.
        if (textBox == null)
            return;
        textBox.IsReadOnly = true;
    }

    protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        if (DataContext is PropDOMConfigViewModel vm)
            vm?.Dispose();
        // Clearing DataContext after disposal makes any later refresh return early.
        DataContext = null;
        ProgramCore.Localizer.OnLanguageChanged -= OnLanguageChangeHandler;
        ProgramCore.ConfigManager.DOM.OnPropertyChanged -= OnPropertyChangedHandler;
        base.OnDetachedFromLogicalTree(e);
    }

    private void RefreshDOMSettingsControls()
    {
        if (DataContext is not PropDOMConfigViewModel viewModel)
            return;

        // Only Percent and Ticks form the exclusive pair, so Liquidity and PnL can be combined
        // with either one.
        RulerTypesComboBox.Items = new DOMRulerType[] { DOMRulerType.Percent, DOMRulerType.Ticks, DOMRulerType.Liquidity, DOMRulerType.PnL };
        RulerTypesComboBox.SelectedItems = viewModel.RulerTypes;

        GridPriceModeComboBox.ItemsSource = EnumsNET.Enums.GetValues(typeof(DOMGridPriceMode));
        GridPriceModeComboBox.SelectedItem = viewModel.GridPriceMode;

        ScaleModeComboBox.ItemsSource = EnumsNET.Enums.GetValues(typeof(DOMScalesViewMode));
        ScaleModeComboBox.SelectedItem = viewModel.ScaleViewModeByDefault;
    }

    private void OnLanguageChangeHandler(object? sender, string e)
    {
        // Items and selections are rebuilt first, so the text update and the combo box refresh
        // work on the current values.
        RefreshDOMSettingsControls();
        (RulerTypesComboBox.DataContext as MultiSelectComboboxViewModel)?.TextUpdate();
        UserControlUtility.RefreshComboBoxes(this);
    }

    private void OnPropertyChangedHandler(object? sender, PropertyChangedEventArgs e) => IsConfigChanged = true;
}
