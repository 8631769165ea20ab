/*
 * Shows and edits the general application settings: font, language, time zone, interface theme and
 * chart theme, plus popups for DOM and chart themes. The constructor binds the control to the
 * shared general configuration, fills the combo boxes, and subscribes to language and
 * configuration events. Detaching from the logical tree removes those subscriptions. Edits go
 * straight into the shared configuration object, and IsConfigChanged records that any of its
 * properties changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using EnumsNET;
using TradeApp.Controls.Settings.DOM;
using TradeApp.Controls.Settings.VChart;
using TradeApp.Core;
using TradeApp.Core.Localization;
using TradeApp.Core.Product;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.ViewModels.Controls.Settings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Braroro.Utils;
using DataGridSelectionChangedEventArgs = Avalonia.Controls.SelectionChangedEventArgs;

namespace TradeApp.Controls.Settings;

public partial class GeneralSettingsControl : UserControl
{
    internal const string LanguageComboBoxName = nameof(LanguageComboBox);

    /// <summary>
    /// Static, so every instance of this control sees the same in-progress state of the account
    /// switch.
    /// </summary>
    private static readonly Core.Configuration.CryptoAccountSwitch switchToRealOrDemo = new();
    
    /// <summary>
    /// Set by OnPropertyChanged. Nothing in this control sets it back to false, so once true it
    /// stays true for the control's lifetime.
    /// </summary>
    public bool IsConfigChanged { get; private set; }
    
    public GeneralSettingsControl()
    {
        InitializeComponent();

        // The button is enabled only when the product is crypto, user data is loaded and no switch
        // is running. This is checked once, at construction.
        SwitchAccountButton.IsEnabled = ProductContext.Current.IsCrypto && ProgramCore.IsUserDataLoaded && !switchToRealOrDemo.IsInProgress; 
        
        // DataContext must be set before ConfigureUI, because ConfigureUI reads the current values
        // through ViewModel.
        DataContext = ProgramCore.ConfigManager.General;
        ConfigureUI();
        
        ProgramCore.Localizer.OnLanguageChanged += OnLanguageChanged;
        ProgramCore.ConfigManager.General.PropertyChanged += OnPropertyChanged;
        ProgramCore.ConfigManager.Chart.PropertyChanged += ChartOnPropertyChanged;
    }

    /// <summary>
    /// Casts DataContext on every access. After detach DataContext is null, so any member access
    /// through ViewModel would throw.
    /// </summary>
    private GeneralConfig ViewModel => ((GeneralConfig)DataContext!);

    protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        // Clearing DataContext first detaches the bindings from the shared configuration object,
        // which outlives this control.
        DataContext = null; 
        
        // Unsubscribing keeps the long-lived localizer and configuration objects from holding this
        // control and calling into it after detach.
        ProgramCore.Localizer.OnLanguageChanged -= OnLanguageChanged;
        ProgramCore.ConfigManager.General.PropertyChanged -= OnPropertyChanged;
        ProgramCore.ConfigManager.Chart.PropertyChanged -= ChartOnPropertyChanged;
        
        base.OnDetachedFromLogicalTree(e);
    }

    private static List<FontInfoViewModel> GetFonts()
    {
        List<FontInfoViewModel> result = new();
        // Each dictionary entry becomes one list item: its display title, its font name and its
        // key.
        foreach (var font in FontsUtility.AvailableDOMFonts)
        {
            result.Add(new FontInfoViewModel(font.Value.UserTitle, font.Value.FontName,
                font.Key));
        }
        return result;
    }

    private void ConfigureUI()
    {
        var fontsList = GetFonts();
        var savedFont = ViewModel.Font;
        FontComboBox.ItemsSource = fontsList;

        // Matches the saved value against the key with an ordinal comparison. If nothing matches,
        // Find returns null and the combo box shows no selection.
        var lastFont = fontsList.Find(x => string.Equals(x.DirName, savedFont, StringComparison.Ordinal));
        FontComboBox.SelectedItem = lastFont;

        LanguageComboBox.ItemsSource = Localizer.AvailableLanguages;
        LanguageComboBox.SelectedItem = ProgramCore.Localizer.Language;

        TimeZoneComboBox.ItemsSource = Enums.GetValues<TimeZoneType>();
        TimeZoneComboBox.SelectedItem = ViewModel.TimeZone;

        InterfaceThemeComboBox.ItemsSource = EnumsNET.Enums.GetValues<ThemeType>();
        InterfaceThemeComboBox.SelectedItem = ViewModel.Theme;

        ChartThemeComboBox.ItemsSource = EnumsNET.Enums.GetValues<ChartThemeType>();
        ChartThemeComboBox.SelectedItem = ViewModel.ChartTheme;
    }

    private void OnFontChanged(object? sender, DataGridSelectionChangedEventArgs e)
    {
        if(!(sender is ComboBox comboBox)) return;

        // When nothing is selected, the font falls back to "Verdana" rather than being cleared.
        ViewModel.Font = (comboBox.SelectedItem as FontInfoViewModel)?.DirName ?? "Verdana";
    }

    private void DOMThemePopup_OnClosed(object? sender, EventArgs e)
    {
        ProgramCore.ConfigManager.General.IsDOMThemesOpened = false;
    }
    
    private void DOMThemes_OnClick(object? sender, RoutedEventArgs e)
    {
        ProgramCore.ConfigManager.General.IsDOMThemesOpened = true;
    }

    private void OnRevertDOMTheme_OnClick(object? sender, EventArgs e)
    {
        DOMThemesPopup.Close();
    }

    private void Popup_OnOpened(object? sender, EventArgs e)
    {
        DOMThemesFlyout.OnOpen();
    }

    private void OnLanguageChanged(object? sender, string language)
    {
        DOMThemeTextBlock.Text = ProgramCore.Localizer[GeneralConfig.DOMThemeTitle];
        VChartThemeTextBlock.Text = ProgramCore.Localizer[GeneralConfig.VChartThemeTitle];
        // Rebuilds every item source and selection so the lists match the new language.
        // RefreshComboBoxes then redraws the boxes.
        ConfigureUI();
        UserControlUtility.RefreshComboBoxes(this);
    }

    private void OnOpenTradingViewProfile_OnClick(object? sender, PointerPressedEventArgs e)
    {
        HttpUtility.OpenUrl("https://app.trading-platform.example/profile/cloud-config/");
    }
    
    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any property change counts, including the flags that only open or close the theme
        // popups.
        IsConfigChanged = true;
    }

    private void ChartOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the TradingViewCharts change on the chart configuration is forwarded, so bindings
        // on the general configuration are told to refresh the values that depend on it.
        if (string.Equals(e.PropertyName,
                "TradingViewCharts", StringComparison.Ordinal))
        {
            (DataContext as GeneralConfig)?.RaiseTVChanged();
        }
    }

    #region Chart Theme Popup
    
    private void VChartThemePopup_OnClosed(object? sender, EventArgs e)
    => ProgramCore.ConfigManager.General.IsVChartThemesOpened = false;
    
    private void VChartThemes_OnClick(object? sender, RoutedEventArgs e)
    => ProgramCore.ConfigManager.General.IsVChartThemesOpened = true;
    
    private void OnRevertVChartTheme_OnClick(object? sender, EventArgs e)
    => VChartThemesPopup.Close();
    
    private void VChartPopup_OnOpened(object? sender, EventArgs e)
    => VChartThemesFlyout.OnOpen();
    
    #endregion
    
    /// <summary>
    /// The account switch runs through the switch button's own click handler.
    /// </summary>
    private void SwitchAccount_OnClick(object? sender, RoutedEventArgs e)
        => SwitchAccountButton_Click(sender!, e);
}
