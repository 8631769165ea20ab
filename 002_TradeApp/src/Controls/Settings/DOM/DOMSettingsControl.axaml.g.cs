using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using TradeApp.Core.Localization;
using TradeApp.ViewModels.Controls.Settings;
using Path = Avalonia.Controls.Shapes.Path;

namespace TradeApp.Controls.Settings.DOM
{
    public partial class DOMSettingsControl : UserControl
    {
        internal ComboBox GridPriceModeComboBox = null!, ScaleModeComboBox = null!, TimeToFundingComboBox = null!;
        internal MultiSelectCombobox RulerTypesComboBox = null!;
        internal NumericUpDownExtended AutoCenteringDistancePercentUpDown = null!;
        internal DOMExchangeSettingsControl ExchangeSettingsControl = null!;
        internal ScrollViewer ScrollViewer = null!;

        /// <summary>
        /// The view has no markup: it is built in code, then the named parts the code-behind uses
        /// are taken from its name scope.
        /// </summary>
        private void InitializeComponent()
        {
            PopulateLayout(new Connections.ConnectionSettingsControl.LocalizationTarget(this, ContentProperty), this);
            var nameScope = this.FindNameScope()!;
            GridPriceModeComboBox = nameScope.Find<ComboBox>("GridPriceModeComboBox")!;
            ScaleModeComboBox = nameScope.Find<ComboBox>("ScaleModeComboBox")!;
            TimeToFundingComboBox = nameScope.Find<ComboBox>("TimeToFundingComboBox")!;
            RulerTypesComboBox = nameScope.Find<MultiSelectCombobox>("RulerTypesComboBox")!;
            AutoCenteringDistancePercentUpDown = nameScope.Find<NumericUpDownExtended>("AutoCenteringDistancePercentUpDown")!;
            ExchangeSettingsControl = nameScope.Find<DOMExchangeSettingsControl>("ExchangeSettingsControl")!;
            ScrollViewer = nameScope.Find<ScrollViewer>("ScrollViewer")!;
        }

        private static void PopulateLayout(IServiceProvider serviceProvider, DOMSettingsControl control)
        {
            var nameScope = new NameScope();

            // The shared settings styles come from the application's theme.
            control.RegisterEnumConverter();

            var scrollViewer = Register(nameScope, new ScrollViewer(), "ScrollViewer");
            scrollViewer.Padding = new Thickness(0, 0, 6, 0);
            control.Content = scrollViewer;

            var contentPanel = new StackPanel();
            contentPanel.Classes.Add("ContentPanel");
            scrollViewer.Content = contentPanel;

            var volumeInDollars = CreateToggle(serviceProvider, "VolumeInDollarsCaption", "VolumeInDollarsHint", "VolumeInDollars", new Thickness(0, 0, 6, 0));
            volumeInDollars.IsEnabled = true;
            contentPanel.Children.Add(volumeInDollars);

            var ordersInDollars = CreateToggle(serviceProvider, "OrdersInDollarsCaption", "OrdersInDollarsHint", "OrdersInDollars", new Thickness(0, 24, 6, 0));
            BindPath(ordersInDollars, ToggleSwitchExtended.IsToggleEnabledProperty, "VolumeInDollars", serviceProvider, BindingMode.OneWay);
            contentPanel.Children.Add(ordersInDollars);

            contentPanel.Children.Add(CreateToggle(serviceProvider, "AdvancedLinkingCaption", "AdvancedLinkingHint", "IsAdvancedLinkingEnabled", new Thickness(0, 24, 6, 0)));

            var displayBottomTradeStats = CreateToggle(serviceProvider, "DisplayBottomTradeStatsCaption", "DisplayBottomTradeStatsHint", "DisplayBottomTradeStats", new Thickness(0, 24, 6, 0));
            Register(nameScope, displayBottomTradeStats, "DisplayBottomTradeStatsToggle");
            contentPanel.Children.Add(displayBottomTradeStats);

            contentPanel.Children.Add(CreateToggle(serviceProvider, "SizeByVolumeDealsFeedCaption", "SizeByVolumeDealsFeedHint", "SizeByVolumeDealsFeed", new Thickness(0, 24, 6, 0)));
            contentPanel.Children.Add(CreateToggle(serviceProvider, "ShowOvalPrintsCaption", "ShowOvalPrintsHint", "ShowOvalPrints", new Thickness(0, 24, 6, 0)));
            contentPanel.Children.Add(CreateToggle(serviceProvider, "ShowPriceChangesCommand", "ShowPriceChangesCommandHint", "ShowPriceChangesInTab", new Thickness(0, 24, 6, 0)));
            contentPanel.Children.Add(CreateToggle(serviceProvider, "ShowExchangeIconInTab", "ShowExchangeIconInTabHint", "ShowExchangeIconInTab", new Thickness(0, 24, 6, 0)));
            contentPanel.Children.Add(CreateToggle(serviceProvider, "EnableDoubleClickClustersHideCaption", "EnableDoubleClickClustersHideHint", "EnableDoubleClickClustersHide", new Thickness(0, 24, 6, 0)));
            contentPanel.Children.Add(CreateToggle(serviceProvider, "ShowGridCaption", "ShowGridHint", "ShowGrid", new Thickness(0, 24, 6, 0)));

            var generalGrid = Register(nameScope, new Grid(), "GeneralDOMSettingsGrid");
            generalGrid.RowDefinitions = new RowDefinitions("16,30,16,16,30,16,16,30,16,16,36,30,36");
            generalGrid.Margin = new Thickness(0, 8, 0, 0);
            generalGrid.ColumnDefinitions = new ColumnDefinitions("*,*");
            contentPanel.Children.Add(generalGrid);

            generalGrid.Children.Add(CreateCaptionPanel(serviceProvider, "MinimalShortSymbolsCountCaption", "MinimalShortSymbolsCountHint", 0, 0, VerticalAlignment.Center, new Thickness(4, 0, 0, 0)));

            var gridPriceModePanel = CreateCaptionPanel(serviceProvider, "GridPriceModeCaption", "GridPriceModeHint", 1, 0, VerticalAlignment.Center, new Thickness(4, 0, 0, 0));
            Register(nameScope, gridPriceModePanel, "GridPriceModePanel");
            generalGrid.Children.Add(gridPriceModePanel);

            var minimalCountFormat = Register(nameScope, new NumericUpDownExtended(), "MinimalCountFormat");
            Grid.SetRow(minimalCountFormat, 1);
            Grid.SetColumn(minimalCountFormat, 0);
            minimalCountFormat.Margin = new Thickness(0, 0, 14, 0);
            BindPath(minimalCountFormat, NumericUpDown.ValueProperty, "MinimalShortSymbolsCount", serviceProvider);
            minimalCountFormat.Minimum = 0m;
            minimalCountFormat.Maximum = 20m;
            minimalCountFormat.ClipValueToMinMax = true;
            minimalCountFormat.Height = 28;
            minimalCountFormat.VerticalAlignment = VerticalAlignment.Center;
            minimalCountFormat.FormatString = "#,0.#";
            minimalCountFormat.ParsingNumberStyle = NumberStyles.None;
            generalGrid.Children.Add(minimalCountFormat);

            var gridPriceModeComboBox = Register(nameScope, new ComboBox(), "GridPriceModeComboBox");
            gridPriceModeComboBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            gridPriceModeComboBox.Height = 28;
            Grid.SetRow(gridPriceModeComboBox, 1);
            Grid.SetColumn(gridPriceModeComboBox, 1);
            gridPriceModeComboBox.Margin = new Thickness(0, 0, 15, 0);
            gridPriceModeComboBox.VerticalAlignment = VerticalAlignment.Center;
            BindPath(gridPriceModeComboBox, SelectingItemsControl.SelectedItemProperty, "GridPriceMode", serviceProvider);
            gridPriceModeComboBox.ItemTemplate = control.CreateEnumDescriptionTemplate();
            generalGrid.Children.Add(gridPriceModeComboBox);

            generalGrid.Children.Add(CreateCaptionPanel(serviceProvider, "ZoomStepCaption", "ZoomStepHint", 0, 3, VerticalAlignment.Center, new Thickness(4, 0, 0, 0)));
            generalGrid.Children.Add(CreateCaptionPanel(serviceProvider, "ZoomStepMouseCaption", "ZoomStepMouseHint", 1, 3, VerticalAlignment.Center, new Thickness(4, 0, 0, 0)));

            generalGrid.Children.Add(CreateStepUpDown(serviceProvider, nameScope, "ZoomStepComboBox", "ZoomStep", 4, 0, 5000m, true));
            generalGrid.Children.Add(CreateStepUpDown(serviceProvider, nameScope, "ZoomStepMouseComboBox", "ZoomStepMouse", 4, 1, 5000m, true));

            generalGrid.Children.Add(CreateCaptionPanel(serviceProvider, "OrderSpaceWidthCaption", "OrderSpaceWidthHint", 0, 6, VerticalAlignment.Center, new Thickness(6, 1, 0, 0)));
            generalGrid.Children.Add(CreateStepUpDown(serviceProvider, nameScope, "OrderSpaceWidthComboBox", "OrderSpaceWidth", 7, 0, 50m, false));

            generalGrid.Children.Add(CreateCaptionPanel(serviceProvider, "DomPaddingCaption", "DomPaddingHint", 1, 6, VerticalAlignment.Center, new Thickness(4, 0, 0, 0)));
            generalGrid.Children.Add(CreateStepUpDown(serviceProvider, nameScope, "DomRowHeightComboBox", "RowPadding", 7, 1, 8m, true));

            generalGrid.Children.Add(CreateCaptionPanel(serviceProvider, "RouletteDisplayCaption", "RouletteDisplayHint", 0, 9, VerticalAlignment.Center, new Thickness(4, 0, 0, 0)));

            var rulerTypesComboBox = Register(nameScope, new MultiSelectCombobox(), "RulerTypesComboBox");
            Grid.SetRow(rulerTypesComboBox, 10);
            Grid.SetColumn(rulerTypesComboBox, 0);
            rulerTypesComboBox.Height = 28;
            rulerTypesComboBox.Margin = new Thickness(0, 0, 15, 0);
            rulerTypesComboBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            rulerTypesComboBox.VerticalAlignment = VerticalAlignment.Center;
            BindPath(rulerTypesComboBox, MultiSelectCombobox.SelectedItemsProperty, "RulerTypes", serviceProvider);
            generalGrid.Children.Add(rulerTypesComboBox);

            generalGrid.Children.Add(CreateCaptionPanel(serviceProvider, "DefaultScaleCaption", "DefaultScaleHint", 1, 9, VerticalAlignment.Center, new Thickness(4, 0, 0, 0)));

            var scaleGrid = new Grid();
            Grid.SetRow(scaleGrid, 10);
            Grid.SetColumn(scaleGrid, 1);
            scaleGrid.Margin = new Thickness(0, 0, 15, 0);
            scaleGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");
            generalGrid.Children.Add(scaleGrid);

            var scaleModeComboBox = Register(nameScope, new ComboBox(), "ScaleModeComboBox");
            Grid.SetColumn(scaleModeComboBox, 0);
            scaleModeComboBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            scaleModeComboBox.Height = 28;
            scaleModeComboBox.Margin = new Thickness(0, 0, 8, 0);
            scaleModeComboBox.VerticalAlignment = VerticalAlignment.Center;
            BindPath(scaleModeComboBox, SelectingItemsControl.SelectedItemProperty, "ScaleViewModeByDefault", serviceProvider);
            scaleModeComboBox.ItemTemplate = control.CreateEnumDescriptionTemplate();
            scaleGrid.Children.Add(scaleModeComboBox);

            var scaleValue = new NumericUpDownExtended();
            Grid.SetColumn(scaleValue, 1);
            scaleValue.Margin = new Thickness(0);
            scaleValue.Height = 24;
            scaleValue.Width = 50;
            scaleValue.HorizontalAlignment = HorizontalAlignment.Stretch;
            scaleValue.ShowButtonSpinner = false;
            BindPath(scaleValue, NumericUpDown.ParsingNumberStyleProperty, "ScaleByDefaultParsingNumberStyle", serviceProvider);
            BindPath(scaleValue, NumericUpDown.IncrementProperty, "ScaleByDefaultIncrement", serviceProvider);
            BindPath(scaleValue, NumericUpDown.FormatStringProperty, "ScaleByDefaultFormatString", serviceProvider);
            BindPath(scaleValue, NumericUpDown.MinimumProperty, "ScaleByDefaultMinValue", serviceProvider);
            BindPath(scaleValue, NumericUpDown.MaximumProperty, "ScaleByDefaultMaxValue", serviceProvider);
            BindPath(scaleValue, NumericUpDown.ValueProperty, "ScaleByDefault", serviceProvider);
            scaleGrid.Children.Add(scaleValue);

            generalGrid.Children.Add(CreateCaptionPanel(serviceProvider, "FundingCaption", "FundingHint", 0, 11, VerticalAlignment.Bottom, new Thickness(4, 0, 0, 0)));

            var fundingGrid = new Grid();
            fundingGrid.VerticalAlignment = VerticalAlignment.Center;
            fundingGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");
            Grid.SetRow(fundingGrid, 12);
            Grid.SetColumn(fundingGrid, 0);
            generalGrid.Children.Add(fundingGrid);

            var timeToFundingComboBox = Register(nameScope, new ComboBox(), "TimeToFundingComboBox");
            timeToFundingComboBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            timeToFundingComboBox.Height = 28;
            timeToFundingComboBox.Margin = new Thickness(0, 0, 8, 0);
            timeToFundingComboBox.VerticalAlignment = VerticalAlignment.Center;
            BindPath(timeToFundingComboBox, SelectingItemsControl.SelectedItemProperty, "TimeToFunding", serviceProvider);
            Grid.SetColumn(timeToFundingComboBox, 0);
            timeToFundingComboBox.ItemTemplate = control.CreateEnumDescriptionTemplate();
            fundingGrid.Children.Add(timeToFundingComboBox);

            var fundingPercent = Register(nameScope, new NumericUpDownExtended(), "FundingPercentComboBox");
            fundingPercent.Margin = new Thickness(0, 0, 15, 0);
            fundingPercent.Height = 28;
            fundingPercent.ClipValueToMinMax = true;
            BindPath(fundingPercent, NumericUpDown.ValueProperty, "FundingPercent", serviceProvider, BindingMode.TwoWay);
            fundingPercent.VerticalAlignment = VerticalAlignment.Center;
            fundingPercent.Minimum = 0.1m;
            fundingPercent.Increment = 0.1m;
            fundingPercent.Maximum = 25m;
            fundingPercent.Width = 60;
            fundingPercent.ShowButtonSpinner = false;
            fundingPercent.Suffix = "%";
            fundingPercent.FormatString = "0.##";
            fundingPercent.ParsingNumberStyle = NumberStyles.Float;
            Grid.SetColumn(fundingPercent, 1);
            fundingGrid.Children.Add(fundingPercent);

            var autocenteringPanel = CreateCaptionPanel(serviceProvider, "AutocenteringCaption", "AutocenteringHint", 1, 11, VerticalAlignment.Bottom, new Thickness(4, 0, 0, 0));
            Register(nameScope, autocenteringPanel, "AutocenteringPanel");
            generalGrid.Children.Add(autocenteringPanel);

            var autocenteringGrid = Register(nameScope, new Grid(), "AutocenteringControlGrid");
            autocenteringGrid.VerticalAlignment = VerticalAlignment.Center;
            autocenteringGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");
            Grid.SetRow(autocenteringGrid, 12);
            Grid.SetColumn(autocenteringGrid, 1);
            generalGrid.Children.Add(autocenteringGrid);

            var autoCenteringDistance = Register(nameScope, new NumericUpDownExtended(), "AutoCenteringDistancePercentUpDown");
            Grid.SetColumn(autoCenteringDistance, 0);
            autoCenteringDistance.Margin = new Thickness(0, 0, 8, 0);
            BindPath(autoCenteringDistance, NumericUpDown.ValueProperty, "AutoCenteringDistancePercent", serviceProvider);
            BindPath(autoCenteringDistance, InputElement.IsEnabledProperty, "IsAutoCenteringEnabled", serviceProvider);
            autoCenteringDistance.Minimum = 50m;
            autoCenteringDistance.Maximum = 100m;
            autoCenteringDistance.Increment = 5m;
            autoCenteringDistance.ClipValueToMinMax = true;
            autoCenteringDistance.Height = 28;
            autoCenteringDistance.ShowButtonSpinner = true;
            autoCenteringDistance.AllowSpin = true;
            autoCenteringDistance.HorizontalAlignment = HorizontalAlignment.Stretch;
            autoCenteringDistance.VerticalAlignment = VerticalAlignment.Center;
            autoCenteringDistance.FormatString = "#,0.#";
            autoCenteringDistance.ParsingNumberStyle = NumberStyles.None;

            var readOnlyTextBoxStyle = new Style(x => x.OfType<NumericUpDown>().Template().OfType<TextBox>().Name("PART_TextBox"));
            readOnlyTextBoxStyle.Add(new Setter(TextBox.IsReadOnlyProperty, true));
            readOnlyTextBoxStyle.Add(new Setter(InputElement.FocusableProperty, false));
            readOnlyTextBoxStyle.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow)));
            readOnlyTextBoxStyle.Add(new Setter(InputElement.IsHitTestVisibleProperty, false));
            readOnlyTextBoxStyle.Add(new Setter(TextBox.SelectionBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
            readOnlyTextBoxStyle.Add(new Setter(TextBox.SelectionForegroundBrushProperty, new DynamicResourceExtension("text_01").ProvideValue(serviceProvider)));
            autoCenteringDistance.Styles.Add(readOnlyTextBoxStyle);
            autocenteringGrid.Children.Add(autoCenteringDistance);

            var autoCenteringSwitch = new ToggleSwitch();
            Grid.SetColumn(autoCenteringSwitch, 1);
            autoCenteringSwitch.HorizontalAlignment = HorizontalAlignment.Right;
            autoCenteringSwitch.Width = 40;
            autoCenteringSwitch.Margin = new Thickness(0, 0, 15, 0);
            autoCenteringSwitch.Padding = new Thickness(0);
            autoCenteringSwitch.OffContent = "";
            autoCenteringSwitch.OnContent = "";
            BindPath(autoCenteringSwitch, ToggleButton.IsCheckedProperty, "IsAutoCenteringEnabled", serviceProvider);
            autocenteringGrid.Children.Add(autoCenteringSwitch);

            var settingsSeparator = new Separator();
            settingsSeparator.Classes.Add("Settings");
            contentPanel.Children.Add(settingsSeparator);

            var experimentalTitle = new TextBlock();
            SetLocalized(experimentalTitle, TextBlock.TextProperty, "ExperimentalSettingsTitle", serviceProvider);
            BindPath(experimentalTitle, Visual.IsVisibleProperty, "DebugView", serviceProvider);
            contentPanel.Children.Add(experimentalTitle);

            var limitFps = CreateToggle(serviceProvider, "LimitFPSTitle", "LimitFPSHint", "UseFrameRateLimit", new Thickness(0, 24, 6, 0));
            BindPath(limitFps, Visual.IsVisibleProperty, "DebugView", serviceProvider);
            limitFps.IsEnabled = true;
            contentPanel.Children.Add(limitFps);

            var useRetinaScaling = CreateToggle(serviceProvider, "UseRetinaScalingTitle", "UseRetinaScalingHint", "UseRetinaScaling", new Thickness(0, 24, 6, 0));
            BindPath(useRetinaScaling, Visual.IsVisibleProperty, "DebugView", serviceProvider);
            useRetinaScaling.IsEnabled = true;
            contentPanel.Children.Add(useRetinaScaling);

            var debugSeparator = new Separator();
            BindPath(debugSeparator, Visual.IsVisibleProperty, "DebugView", serviceProvider);
            debugSeparator.Classes.Add("Settings");
            contentPanel.Children.Add(debugSeparator);

            var globalTitle = new TextBlock();
            SetLocalized(globalTitle, TextBlock.TextProperty, "GlobalDOMSettingsCaption", serviceProvider);
            globalTitle.Classes.Add("H5");
            contentPanel.Children.Add(globalTitle);

            var autoPopulateVolumes = CreateToggle(serviceProvider, "AutoPopulateVolumes", "AutoPopulateVolumesHint", "AutoPopulateVolumes", new Thickness(0, 20, 6, 0));
            autoPopulateVolumes.IsEnabled = true;
            contentPanel.Children.Add(autoPopulateVolumes);

            var exchangesList = new ItemsControl();
            BindPath(exchangesList, ItemsControl.ItemsSourceProperty, "Exchanges", serviceProvider);
            exchangesList.HorizontalAlignment = HorizontalAlignment.Stretch;
            exchangesList.Margin = new Thickness(0, 20, 8, 22);
            exchangesList.Padding = new Thickness(0);
            exchangesList.Height = 36;
            exchangesList.ItemsPanel = CreateExchangesPanelTemplate();
            exchangesList.ItemTemplate = CreateExchangePillTemplate();
            contentPanel.Children.Add(exchangesList);

            var exchangeSettingsControl = Register(nameScope, new DOMExchangeSettingsControl(), "ExchangeSettingsControl");
            exchangeSettingsControl.Margin = new Thickness(0, 0, 14, 0);
            contentPanel.Children.Add(exchangeSettingsControl);

            NameScope.SetNameScope(control, nameScope);
            nameScope.Complete();
        }

        private static ToggleSwitchExtended CreateToggle(IServiceProvider serviceProvider, string captionKey, string hintKey, string checkedPath, Thickness margin)
        {
            var toggle = new ToggleSwitchExtended();
            SetLocalized(toggle, ToggleSwitchExtended.TextProperty, captionKey, serviceProvider);
            BindPath(toggle, ToggleSwitchExtended.IsCheckedProperty, checkedPath, serviceProvider);
            SetLocalized(toggle, ToggleSwitchExtended.ToolTipProperty, hintKey, serviceProvider);
            toggle.Margin = margin;
            return toggle;
        }

        private static StackPanel CreateCaptionPanel(IServiceProvider serviceProvider, string captionKey, string hintKey, int column, int row, VerticalAlignment verticalAlignment, Thickness iconMargin)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = verticalAlignment
            };
            Grid.SetColumn(panel, column);
            Grid.SetRow(panel, row);

            var caption = new TextBlock();
            SetLocalized(caption, TextBlock.TextProperty, captionKey, serviceProvider);
            caption.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(caption);

            var hintBorder = new Border { BorderBrush = null };
            hintBorder.Bind(Border.BackgroundProperty, hintBorder.GetResourceObservable("main_bg_brush"));
            hintBorder.Bind(Layoutable.HeightProperty, panel.GetObservable(Layoutable.HeightProperty));
            SetLocalized(hintBorder, ToolTip.TipProperty, hintKey, serviceProvider);
            panel.Children.Add(hintBorder);

            var icon = new Path { Margin = iconMargin };
            icon.Bind(Path.DataProperty, icon.GetResourceObservable("info-circle"));
            icon.Bind(Shape.FillProperty, icon.GetResourceObservable("icon_2_brush"));
            hintBorder.Child = icon;

            return panel;
        }

        private static NumericUpDownExtended CreateStepUpDown(IServiceProvider serviceProvider, INameScope nameScope, string name, string valuePath, int row, int column, decimal maximum, bool clipValueToMinMax)
        {
            var upDown = Register(nameScope, new NumericUpDownExtended(), name);
            Grid.SetRow(upDown, row);
            Grid.SetColumn(upDown, column);
            upDown.Margin = new Thickness(0, 0, 15, 0);
            upDown.Height = 28;
            BindPath(upDown, NumericUpDown.ValueProperty, valuePath, serviceProvider);
            upDown.Minimum = 0m;
            upDown.Maximum = maximum;
            if (clipValueToMinMax)
                upDown.ClipValueToMinMax = true;
            upDown.VerticalAlignment = VerticalAlignment.Bottom;
            upDown.FormatString = "#,0.#";
            upDown.ParsingNumberStyle = NumberStyles.None;
            return upDown;
        }

        private static T Register<T>(INameScope nameScope, T element, string name) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
            => ApplyValue(target, property, new LocalizeExtension(key).ProvideValue(serviceProvider));

        private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path, IServiceProvider serviceProvider, BindingMode mode = BindingMode.Default)
            => ApplyValue(target, property, new ReflectionBindingExtension(path) { Mode = mode }.ProvideValue(serviceProvider));

        private static void ApplyValue(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
