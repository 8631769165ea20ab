/*
 * Builds the chart theme editor window in code: a borderless, fixed-width window with a header
 * that differs on macOS, a name box, a scrolling stack of section grids of colour pickers, and
 * Save/Cancel buttons. Every picker and text box binds by path to the data context, and localized
 * text goes through SetMarkupValue. Named grids and buttons are registered in one NameScope, which
 * is attached to the window and completed only after all controls exist.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using TradeApp.Controls;
using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Core.Localization;

namespace TradeApp.Windows.ChartNew;

internal sealed partial class VChartThemeWindow : Window
{
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        SetMarkupValue(this, TitleProperty, new LocalizeExtension("DOMThemeWindowCaption").ProvideValue(null!));
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://TradeApp/Assets/VelraRen.ico")));
        Width = 365;
        WindowDecorations = WindowDecorations.None;
        this.Bind(HeightProperty, new Binding("WindowHeight"));
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaTitleBarHeightHint = -1;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetMarkupValue(this, TopmostProperty, new ConfigExtension("DisplayOnTop") { ConfigName = "General" }.ProvideValue(null!));
        // The colour pickers' template, as the DOM theme window loads it: without it they draw nothing.
        Styles.Add(new StyleInclude(new Uri("avares://TradeApp/")) { Source = new Uri("avares://TradeApp/Styles/ColorPickerStyled.axaml") });

        var outerBorder = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6)
        };
        outerBorder.Bind(Border.BorderBrushProperty, outerBorder.GetResourceObservable("dropdown_border_brush"));
        Content = outerBorder;

        var rootPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        outerBorder.Child = rootPanel;

        // Window header
        var macButtonPanel = new HeaderMacButtonPanel { Margin = new Thickness(0, 10, 0, 0) };
        macButtonPanel.IsVisible = ProgramCore.IsMacOS;
        macButtonPanel.Bind(HeaderMacButtonPanel.BackgroundProperty, macButtonPanel.GetResourceObservable("main_bg_brush"));
        macButtonPanel.Bind(DataContextProperty, new Binding("HeaderViewModel"));
        macButtonPanel.PointerPressed += Window_OnPointerPressed;
        rootPanel.Children.Add(macButtonPanel);

        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        rootPanel.Children.Add(headerGrid);

        var captionPanel = new Panel
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetColumn(captionPanel, 0);
        captionPanel.PointerPressed += Window_OnPointerPressed;
        headerGrid.Children.Add(captionPanel);

        var captionText = new TextBlock
        {
            Padding = new Thickness(12),
            VerticalAlignment = VerticalAlignment.Center
        };
        captionText.Classes.Add("H5");
        SetMarkupValue(captionText, TextBlock.TextProperty, new LocalizeExtension("DOMThemeSettingsCaption").ProvideValue(null!));
        captionPanel.Children.Add(captionText);

        var winButtonPanel = new HeaderWinButtonPanel { CloseButtonAutomationId = "DOMThemeWindow_Button_CloseButton" };
        Grid.SetColumn(winButtonPanel, 1);
        winButtonPanel.Bind(HeaderWinButtonPanel.BackgroundProperty, winButtonPanel.GetResourceObservable("main_bg_brush"));
        winButtonPanel.Bind(DataContextProperty, new Binding("HeaderViewModel"));
        winButtonPanel.IsVisible = !ProgramCore.IsMacOS;
        headerGrid.Children.Add(winButtonPanel);

        // Body
        var bodyPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        rootPanel.Children.Add(bodyPanel);

        var titleText = new TextBlock { Margin = new Thickness(24, 0, 0, 6) };
        SetMarkupValue(titleText, TextBlock.TextProperty, new LocalizeExtension("DOMThemeTitleCaption").ProvideValue(null!));
        bodyPanel.Children.Add(titleText);

        var namePanel = new StackPanel { Orientation = Orientation.Horizontal };
        bodyPanel.Children.Add(namePanel);

        var nameTextBox = new TextBox
        {
            Height = 28,
            Margin = new Thickness(20, 0, 12, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            Width = 328
        };
        nameTextBox.Bind(TextBox.TextProperty, new Binding("Title"));
        nameTextBox.Classes.Add("singleLine");
        nameTextBox.Classes.Add("clearButton");
        namePanel.Children.Add(nameTextBox);

        bodyPanel.Children.Add(CreateSeparator(new Thickness(0, 12, 0, 4)));

        var scrollViewer = new ScrollViewer { Height = 630 };
        bodyPanel.Children.Add(scrollViewer);

        var settingsPanel = new StackPanel();
        scrollViewer.Content = settingsPanel;

        // General
        var generalSettings = CreateSettingsGrid("GeneralSettings", "32,32,32,32,32,Auto,32", nameScope);
        generalSettings.Children.Add(CreateHeader("VChartThemeGeneralHeader"));
        generalSettings.Children.Add(CreateCaption(1, "VChartThemeGeneralBackCaption"));
        generalSettings.Children.Add(CreateColorCell(4, 1, "BackColor"));
        generalSettings.Children.Add(CreateCaption(2, "VChartThemeGeneralInterfaceCaption"));
        generalSettings.Children.Add(CreateColorCell(3, 2, "BackMenuColor"));
        generalSettings.Children.Add(CreateColorCell(4, 2, "IconsColor"));
        generalSettings.Children.Add(CreateCaption(3, "VChartThemeGeneralForeCaption"));
        generalSettings.Children.Add(CreateColorCell(2, 3, "Fore01Color"));
        generalSettings.Children.Add(CreateColorCell(3, 3, "ForeSecondaryColor"));
        generalSettings.Children.Add(CreateColorCell(4, 3, "ForeTertiaryColor"));
        generalSettings.Children.Add(CreateCaption(4, "VChartThemeGeneralGridCaption"));
        generalSettings.Children.Add(CreateColorCell(4, 4, "GridColor"));

        var sessionStartLineSettings = new Grid
        {
            Name = "SessionStartLineSettings",
            Height = 32,
            ColumnDefinitions = new ColumnDefinitions("*,30,30,30,30")
        };
        nameScope.Register("SessionStartLineSettings", sessionStartLineSettings);
        Grid.SetRow(sessionStartLineSettings, 5);
        Grid.SetColumnSpan(sessionStartLineSettings, 5);
        sessionStartLineSettings.Bind(IsVisibleProperty, new Binding("IsSessionStartLineVisible"));
        generalSettings.Children.Add(sessionStartLineSettings);

        var sessionLineCaption = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(sessionLineCaption, 0);
        SetMarkupValue(sessionLineCaption, TextBlock.TextProperty, new LocalizeExtension("SessionLineCaption").ProvideValue(null!));
        sessionStartLineSettings.Children.Add(sessionLineCaption);

        var sessionStartLineColorPicker = new ColorPicker { Name = "SessionStartLineColorPicker" };
        nameScope.Register("SessionStartLineColorPicker", sessionStartLineColorPicker);
        sessionStartLineColorPicker.Classes.Add("Styled");
        sessionStartLineColorPicker.Bind(ColorView.ColorProperty, new Binding("SessionStartLineColor"));
        var sessionStartLineCell = new Border { Child = sessionStartLineColorPicker };
        sessionStartLineCell.Classes.Add("ColorPickerStyled");
        Grid.SetColumn(sessionStartLineCell, 4);
        sessionStartLineSettings.Children.Add(sessionStartLineCell);

        generalSettings.Children.Add(CreateCaption(6, "VChartThemeGeneralRulerCaption"));
        generalSettings.Children.Add(CreateColorCell(3, 6, "RulerColor"));
        generalSettings.Children.Add(CreateColorCell(4, 6, "RulerTextColor"));
        settingsPanel.Children.Add(generalSettings);

        settingsPanel.Children.Add(CreateSeparator(new Thickness(24, 12, 24, 4)));

        // Axis
        var axisSettings = CreateSettingsGrid("AxisSettings", "32,32,32,32,32", nameScope);
        axisSettings.Children.Add(CreateHeader("VChartThemeAxisHeader"));
        axisSettings.Children.Add(CreateCaption(1, "VChartThemeAxisBackTextCaption"));
        axisSettings.Children.Add(CreateColorCell(3, 1, "AxisBack"));
        axisSettings.Children.Add(CreateColorCell(4, 1, "AxisText"));
        axisSettings.Children.Add(CreateCaption(2, "VChartThemeAxisUpBackTextCaption"));
        axisSettings.Children.Add(CreateColorCell(3, 2, "UpBackColor"));
        axisSettings.Children.Add(CreateColorCell(4, 2, "UpTextColor"));
        axisSettings.Children.Add(CreateCaption(3, "VChartThemeAxisDownBackTextCaption"));
        axisSettings.Children.Add(CreateColorCell(3, 3, "DownBackColor"));
        axisSettings.Children.Add(CreateColorCell(4, 3, "DownTextColor"));
        axisSettings.Children.Add(CreateCaption(4, "VChartThemeAxisCrossScaleTextCaption"));
        axisSettings.Children.Add(CreateColorCell(2, 4, "CrossColor"));
        axisSettings.Children.Add(CreateColorCell(3, 4, "ScaleColor"));
        axisSettings.Children.Add(CreateColorCell(4, 4, "CrossTextColor"));
        settingsPanel.Children.Add(axisSettings);

        settingsPanel.Children.Add(CreateSeparator(new Thickness(24, 12, 24, 4)));

        // Candles
        var candleSettings = CreateSettingsGrid("CandleSettings", "32,32,32", nameScope);
        candleSettings.Children.Add(CreateHeader("VChartThemeCandleHeader"));
        candleSettings.Children.Add(CreateCaption(1, "VChartThemeCandleLongFillBorderCaption"));
        candleSettings.Children.Add(CreateColorCell(2, 1, "UpFill"));
        candleSettings.Children.Add(CreateColorCell(3, 1, "UpBorder"));
        candleSettings.Children.Add(CreateColorCell(4, 1, "UpWick"));
        candleSettings.Children.Add(CreateCaption(2, "VChartThemeCandleShortFillBorderCaption"));
        candleSettings.Children.Add(CreateColorCell(2, 2, "DownFill"));
        candleSettings.Children.Add(CreateColorCell(3, 2, "DownBorder"));
        candleSettings.Children.Add(CreateColorCell(4, 2, "DownWick"));
        settingsPanel.Children.Add(candleSettings);

        settingsPanel.Children.Add(CreateSeparator(new Thickness(24, 12, 24, 4)));

        // Trading
        var tradingSettings = CreateSettingsGrid("TradingSettings", "32,32,32,32,32", nameScope);
        tradingSettings.Children.Add(CreateHeader("VChartThemeTradingHeader"));
        tradingSettings.Children.Add(CreateCaption(1, "VChartThemeLimitOrdersCaption"));
        tradingSettings.Children.Add(CreateColorCell(2, 1, "LongLimitOrderColor"));
        tradingSettings.Children.Add(CreateColorCell(3, 1, "ShortLimitOrderColor"));
        tradingSettings.Children.Add(CreateColorCell(4, 1, "TextLimitOrderColor"));
        tradingSettings.Children.Add(CreateCaption(2, "VChartThemeStrategicOrdersCaption"));
        tradingSettings.Children.Add(CreateColorCell(1, 2, "SLOrderColor"));
        tradingSettings.Children.Add(CreateColorCell(2, 2, "TPOrderColor"));
        tradingSettings.Children.Add(CreateColorCell(3, 2, "StopOrderColor"));
        tradingSettings.Children.Add(CreateColorCell(4, 2, "TextStrategicOrderColor"));
        tradingSettings.Children.Add(CreateCaption(3, "VChartThemePositionCaption"));
        tradingSettings.Children.Add(CreateColorCell(2, 3, "PositionPositiveBackColor"));
        tradingSettings.Children.Add(CreateColorCell(3, 3, "PositionNegativeBackColor"));
        tradingSettings.Children.Add(CreateColorCell(4, 3, "PositionTextColor"));
        tradingSettings.Children.Add(CreateCaption(4, "VChartThemePnlCaption"));
        tradingSettings.Children.Add(CreateColorCell(2, 4, "PnlPositiveBackColor"));
        tradingSettings.Children.Add(CreateColorCell(3, 4, "PnlNegativeBackColor"));
        tradingSettings.Children.Add(CreateColorCell(4, 4, "DealTextColor"));
        settingsPanel.Children.Add(tradingSettings);

        settingsPanel.Children.Add(CreateSeparator(new Thickness(24, 12, 24, 4)));

        // Indicators
        var indicatorSettings = CreateSettingsGrid("IndicatorSettings", "32,32", nameScope);
        indicatorSettings.Children.Add(CreateHeader("VChartThemeIndicatorsHeader"));
        indicatorSettings.Children.Add(CreateCaption(1, "VChartThemeIndicatorsBackCaption"));
        indicatorSettings.Children.Add(CreateColorCell(4, 1, "IndicatorsBackColor"));
        settingsPanel.Children.Add(indicatorSettings);

        settingsPanel.Children.Add(CreateSeparator(new Thickness(24, 14, 24, 14)));

        // Buttons
        var buttonPanel = new StackPanel
        {
            Margin = new Thickness(24, 14, 12, 0),
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        bodyPanel.Children.Add(buttonPanel);

        var saveBtn = new Button
        {
            Name = "SaveBtn",
            Width = 75,
            Height = 26,
            Padding = new Thickness(4),
            BorderThickness = new Thickness(0),
            IsTabStop = false,
            Focusable = false,
            Margin = new Thickness(0, 0, 12, 0)
        };
        nameScope.Register("SaveBtn", saveBtn);
        saveBtn.Bind(IsEnabledProperty, new Binding("CanBeSaved"));
        saveBtn.Classes.Add("Primary");
        SetMarkupValue(saveBtn, ContentControl.ContentProperty, new LocalizeExtension("Save").ProvideValue(null!));
        saveBtn.Click += SaveBtn_OnClick;
        buttonPanel.Children.Add(saveBtn);

        var cancelBtn = new Button
        {
            Name = "CancelBtn",
            Width = 58,
            Height = 26,
            Padding = new Thickness(4),
            BorderThickness = new Thickness(0),
            IsTabStop = false,
            Focusable = false
        };
        nameScope.Register("CancelBtn", cancelBtn);
        SetMarkupValue(cancelBtn, ContentControl.ContentProperty, new LocalizeExtension("Cancel").ProvideValue(null!));
        cancelBtn.Click += CancelBtn_OnClick;
        buttonPanel.Children.Add(cancelBtn);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private static void SetMarkupValue(AvaloniaObject target, AvaloniaProperty property, object value)
    {
        // A markup value may be a binding, which is attached so the property can keep updating, or
        // a plain value, which is set once.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    private static Grid CreateSettingsGrid(string name, string rowDefinitions, NameScope nameScope)
    {
        var grid = new Grid
        {
            Name = name,
            Margin = new Thickness(24, 0, 12, 0),
            RowDefinitions = new RowDefinitions(rowDefinitions),
            ColumnDefinitions = new ColumnDefinitions("*,30,30,30,30")
        };
        nameScope.Register(name, grid);
        return grid;
    }

    private static TextBlock CreateHeader(string key)
    {
        // The header is a caption placed in row 0, so each section grid keeps its first row for
        // the title.
        var header = CreateCaption(0, key);
        header.Classes.Add("H6");
        return header;
    }

    private static TextBlock CreateCaption(int row, string key)
    {
        var caption = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(caption, 0);
        Grid.SetRow(caption, row);
        SetMarkupValue(caption, TextBlock.TextProperty, new LocalizeExtension(key).ProvideValue(null!));
        return caption;
    }

    /// <summary>
    /// Column 0 holds the caption and columns 1 to 4 are 30-pixel cells, so (4, 1) puts the picker
    /// in the rightmost cell of row 1.
    /// </summary>
    private static Border CreateColorCell(int column, int row, string colorPath)
    {
        var picker = new ColorPicker { IsAlphaEnabled = false };
        picker.Bind(ColorView.ColorProperty, new Binding(colorPath));
        picker.Classes.Add("Styled");

        var cell = new Border { Child = picker };
        cell.Classes.Add("ColorPickerStyled");
        Grid.SetColumn(cell, column);
        Grid.SetRow(cell, row);
        return cell;
    }

    private static Separator CreateSeparator(Thickness margin)
    {
        return new Separator { Height = 3, Margin = margin };
    }
}
