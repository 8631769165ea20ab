/*
 * Builds the exchange settings view for the order book entirely in code and exposes a few named
 * parts to the rest of the class. InitializeComponent first calls AddDepthConverterResources, then
 * BuildLayout, which stacks a title and three grids (volumes, density lifetime, exchange settings)
 * in a vertical panel, registering named controls in a fresh NameScope that is attached to the
 * control and completed at the end. InitializeComponent then looks those names up, stores them in
 * the internal fields and assigns the depth combo box item templates. Most values bind by
 * reflection to the DataContext, while some visibility flags bind to properties of the nearest
 * UserControl ancestor, and all text comes from localization keys.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Metadata;
using Avalonia.Styling;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using TradeApp.Core.Localization;
using Path = Avalonia.Controls.Shapes.Path;

namespace TradeApp.Controls.Settings.DOM;

public partial class DOMExchangeSettingsControl : UserControl
{
    /// <summary>
    /// Assigned only at the end of InitializeComponent, from the name scope filled by BuildLayout;
    /// until then they hold null despite the null-forgiving initializer.
    /// </summary>
    internal Grid ExchangeSettingsGrid = null!;
    /// <summary>
    /// Both multiplier boxes are created by CreateMultiplierNumeric, which registers them under
    /// these same names so the lookups in InitializeComponent succeed.
    /// </summary>
    internal NumericUpDown Multiplier1Numeric = null!, Multiplier2Numeric = null!;
    /// <summary>
    /// Each is the inner numeric box from CreateDensityLifetimeNumeric, not the host grid around
    /// it.
    /// </summary>
    internal NumericUpDown DensityLifetimeMinFullPriceSpotNumeric = null!, DensityLifetimeMinFullPriceFuturesNumeric = null!;

    /// <summary>
    /// The view has no markup: it is built in code (the depth lists with their item templates),
    /// then the named parts the code-behind uses are taken from its name scope.
    /// </summary>
    private void InitializeComponent()
    {
        AddDepthConverterResources();
        BuildLayout(new Connections.ConnectionSettingsControl.LocalizationTarget(this, ContentProperty), this);
        var nameScope = this.FindNameScope()!;
        nameScope.Find<ComboBox>("SpotDepthComboBox")!.ItemTemplate = SpotDepthItemTemplate;
        nameScope.Find<ComboBox>("FuturesDepthComboBox")!.ItemTemplate = FuturesDepthItemTemplate;
        ExchangeSettingsGrid = nameScope.Find<Grid>("ExchangeSettingsGrid")!;
        Multiplier1Numeric = nameScope.Find<NumericUpDown>("Multiplier1Numeric")!;
        Multiplier2Numeric = nameScope.Find<NumericUpDown>("Multiplier2Numeric")!;
        DensityLifetimeMinFullPriceSpotNumeric = nameScope.Find<NumericUpDown>("DensityLifetimeMinFullPriceSpotNumeric")!;
        DensityLifetimeMinFullPriceFuturesNumeric = nameScope.Find<NumericUpDown>("DensityLifetimeMinFullPriceFuturesNumeric")!;
    }

    /// <summary>
    /// The service provider is passed unchanged to every SetLocalized call, where
    /// LocalizeExtension.ProvideValue uses it. Every builder registers its named controls in the
    /// same nameScope, so the scope is attached and completed only after all three grids exist.
    /// </summary>
    private static void BuildLayout(IServiceProvider serviceProvider, DOMExchangeSettingsControl control)
    {
        // A dedicated scope, so names such as ExchangeSettingsGrid resolve through FindNameScope
        // on this control.
        var nameScope = new NameScope();

        // Paints the inner PART_TextBox border of a NumericUpDown red while it carries the
        // densityLifetimeInvalid class; CreateDensityLifetimeNumeric toggles that class from the
        // invalid flags in the DataContext. The brush is a dynamic resource, so it follows
        // resource changes.
        control.Styles.Add(new Style(x => x.OfType<NumericUpDown>().Class("densityLifetimeInvalid").Template().OfType<TextBox>().Name("PART_TextBox"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("red"))
            }
        });
        // Selects the :error pseudo-class, which Avalonia sets on a control whose binding reports
        // a validation error, and gives the combo box template border a one-pixel red outline.
        control.Styles.Add(new Style(x => x.OfType<ComboBox>().Class(":error").Template().OfType<Border>().Name("border"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("red")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1))
            }
        });

        var root = new StackPanel { Orientation = Orientation.Vertical };
        // Setting Content replaces whatever the UserControl held before, so the root panel is the
        // only content.
        control.Content = root;

        var title = new TextBlock();
        SetLocalized(serviceProvider, title, TextBlock.TextProperty, "GeneralSettingsCaption");
        title.Classes.Add("H6");
        root.Children.Add(title);

        // The order of these three calls is the vertical order on screen, since the root is a
        // vertical StackPanel.
        root.Children.Add(BuildVolumesGrid(serviceProvider, control, nameScope));
        root.Children.Add(BuildDensityLifetimeGrid(serviceProvider, control, nameScope));
        root.Children.Add(BuildExchangeSettingsGrid(serviceProvider, control, nameScope));

        // Attached and completed only after every Register call in the builders;
        // InitializeComponent relies on this scope when it calls FindNameScope.
        NameScope.SetNameScope(control, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Rows are a 16-pixel market header row and three 44-pixel setting rows. Columns are caption
    /// (star), info icon (Auto), multiplier box (Auto), spot (125) and futures (125);
    /// BuildDensityLifetimeGrid uses the same five columns so their values line up.
    /// </summary>
    private static Grid BuildVolumesGrid(IServiceProvider serviceProvider, DOMExchangeSettingsControl control, NameScope nameScope)
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("16,44,44,44"),
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,125,125"),
            Margin = new Thickness(0, 4, 0, 0)
        };
        // Negated parent binding: when the parent reports IsGlobalAutoPopulateVolumesEnabled as
        // true, the whole volumes grid is hidden, and when false it shows.
        grid.Bind(Visual.IsVisibleProperty, CreateParentBinding("IsGlobalAutoPopulateVolumesEnabled", true));

        grid.Children.Add(CreateMarketHeader(serviceProvider, "Spot", CreateBinding("HasSpot"), 0, 3));
        grid.Children.Add(CreateMarketHeader(serviceProvider, "Futures", CreateBinding("HasFutures"), 0, 4));

        grid.Children.Add(CreateCaption(serviceProvider, "FullScaleVolumeCaption", "FullScaleVolumeHint", 1, true));
        // The format shows thousands separators and at most one decimal digit; NumberStyles.None
        // limits parsing to plain digits.
        grid.Children.Add(CreateUsdNumeric("FullScaleVolumeSpot", CreateBinding("HasSpot"), "#,0.#", NumberStyles.None, 1, 3));
        grid.Children.Add(CreateUsdNumeric("FullScaleVolumeFutures", CreateBinding("HasFutures"), "#,0.#", NumberStyles.None, 1, 4));

        grid.Children.Add(CreateCaption(serviceProvider, "BigVolume1Caption", "BigVolumeHint", 2, true));
        grid.Children.Add(CreateMultiplierInfo(serviceProvider, "VolumeMultiplier1Hint", 2));
        // The lost-focus handler is a method of this control instance, so the static builder needs
        // the control passed in. The box lands in column 2, between the info icon and the spot
        // value.
        grid.Children.Add(CreateMultiplierNumeric("Multiplier1Numeric", "BigVolume1Multiplier", 2, control.OnMultiplier1LostFocus, nameScope));
        grid.Children.Add(CreateUsdNumeric("BigVolume1Spot", CreateBinding("HasSpot"), "#,0.#", NumberStyles.None, 2, 3));
        grid.Children.Add(CreateUsdNumeric("BigVolume1Futures", CreateBinding("HasFutures"), "#,0.#", NumberStyles.None, 2, 4));

        grid.Children.Add(CreateCaption(serviceProvider, "BigVolume2Caption", "BigVolumeHint", 3, true));
        grid.Children.Add(CreateMultiplierInfo(serviceProvider, "VolumeMultiplier2Hint", 3));
        // Same layout as row 2, but with the second multiplier and its own hint and handler.
        grid.Children.Add(CreateMultiplierNumeric("Multiplier2Numeric", "BigVolume2Multiplier", 3, control.OnMultiplier2LostFocus, nameScope));
        grid.Children.Add(CreateUsdNumeric("BigVolume2Spot", CreateBinding("HasSpot"), "#,0.#", NumberStyles.None, 3, 3));
        grid.Children.Add(CreateUsdNumeric("BigVolume2Futures", CreateBinding("HasFutures"), "#,0.#", NumberStyles.None, 3, 4));

        return grid;
    }

    /// <summary>
    /// Two rows: an Auto header row and one 44-pixel row holding the caption, both value boxes and
    /// the warning icon. The grid is visible only when the DataContext reports
    /// IsDensityLifetimeSupported.
    /// </summary>
    private static Grid BuildDensityLifetimeGrid(IServiceProvider serviceProvider, DOMExchangeSettingsControl control, NameScope nameScope)
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,44"),
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,125,125"),
            Margin = new Thickness(0, 0, 0, 0)
        };
        grid.Bind(Visual.IsVisibleProperty, CreateBinding("IsDensityLifetimeSupported"));

        // Unlike the volumes headers, these take visibility from parent properties without
        // negation, and the fixed 16-pixel height matches the header row height used in the
        // volumes grid.
        var spotHeader = CreateMarketHeader(serviceProvider, "Spot", CreateParentBinding("SFTitlesDensitySpot", false), 0, 3);
        spotHeader.Height = 16;
        grid.Children.Add(spotHeader);
        var futuresHeader = CreateMarketHeader(serviceProvider, "Futures", CreateParentBinding("SFTitlesDensityFutures", false), 0, 4);
        futuresHeader.Height = 16;
        grid.Children.Add(futuresHeader);

        // The two spacers fill the Auto columns exactly when the volumes grid above is shown,
        // using the same negated flag. Their widths equal the widths taken there: info icon 16
        // plus right margin 4 gives 20, multiplier box 45 plus right margin 4 gives 49. When the
        // volumes grid is hidden, both spacers hide and the Auto columns shrink to zero.
        var spacer1 = new Border { Width = 20 };
        Grid.SetRow(spacer1, 1);
        Grid.SetColumn(spacer1, 1);
        spacer1.Bind(Visual.IsVisibleProperty, CreateParentBinding("IsGlobalAutoPopulateVolumesEnabled", true));
        grid.Children.Add(spacer1);

        var spacer2 = new Border { Width = 49 };
        Grid.SetRow(spacer2, 1);
        Grid.SetColumn(spacer2, 2);
        spacer2.Bind(Visual.IsVisibleProperty, CreateParentBinding("IsGlobalAutoPopulateVolumesEnabled", true));
        grid.Children.Add(spacer2);

        var captionPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Orientation = Orientation.Horizontal
        };
        Grid.SetRow(captionPanel, 1);
        Grid.SetColumn(captionPanel, 0);

        // Named and registered so code elsewhere in the class can find the icon that carries the
        // flyout.
        var infoIcon = new Border
        {
            Name = "DensityLifetimeMinFullPriceInfoIcon",
            BorderBrush = null
        };
        nameScope.Register("DensityLifetimeMinFullPriceInfoIcon", infoIcon);
        // With a background, the whole border area receives pointer events, not only the painted
        // icon path.
        BindResource(infoIcon, Border.BackgroundProperty, "main_bg_brush");
        // Attaching a flyout does not open it on pointer hover by itself; the flyout opens when
        // code calls FlyoutBase.ShowAttachedFlyout, and this pointer-entered handler is the hook
        // wired to the icon here.
        infoIcon.PointerEntered += control.OnInfoIconPointerEntered;

        var hintText = new TextBlock
        {
            MaxWidth = 320,
            Margin = new Thickness(0, 0, 0, 12),
            TextWrapping = TextWrapping.Wrap
        };
        SetLocalized(serviceProvider, hintText, TextBlock.TextProperty, "DensityLifetimeMinFullPriceHintShort");

        var knowledgeBaseLink = new TextBlock
        {
            MaxWidth = 320,
            TextWrapping = TextWrapping.Wrap
        };
        knowledgeBaseLink.Classes.Add("Hyperlink");
        knowledgeBaseLink.Classes.Add("T3");
        SetLocalized(serviceProvider, knowledgeBaseLink, TextBlock.TextProperty, "DensityLifetimeMinFullPriceKnowledgeBaseLinkHint");
        // The link text is a TextBlock styled as a hyperlink, so the click is handled through
        // PointerPressed instead of a command.
        knowledgeBaseLink.PointerPressed += control.OnDensityLifetimeInfoPointerPressed;

        var flyoutPanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            MaxWidth = 320,
            ClipToBounds = true
        };
        flyoutPanel.Children.Add(hintText);
        flyoutPanel.Children.Add(knowledgeBaseLink);

        // This show mode closes the flyout once the pointer moves away from it, and the
        // TooltipLike class lets styles target its presenter.
        var flyout = new Flyout
        {
            ShowMode = FlyoutShowMode.TransientWithDismissOnPointerMoveAway,
            Content = flyoutPanel
        };
        flyout.FlyoutPresenterClasses.Add("TooltipLike");
        FlyoutBase.SetAttachedFlyout(infoIcon, flyout);
        infoIcon.Child = CreateInfoIcon();
        captionPanel.Children.Add(infoIcon);

        var captionText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        SetLocalized(serviceProvider, captionText, TextBlock.TextProperty, "DensityLifetimeMinFullPriceCaption");
        var captionBorder = new Border
        {
            Margin = new Thickness(6, 4, 0, 0),
            BorderBrush = null,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = captionText
        };
        captionPanel.Children.Add(captionBorder);
        grid.Children.Add(captionPanel);

        // Spot and futures boxes go to columns 3 and 4, the same columns as the market headers
        // above them, and share one lost-focus handler.
        grid.Children.Add(CreateDensityLifetimeNumeric("DensityLifetimeMinFullPriceSpotNumeric", "IsDensityLifetimeMinFullPriceSpotInvalid", "DensityLifetimeMinFullPriceSpot", 3, control, nameScope));
        grid.Children.Add(CreateDensityLifetimeNumeric("DensityLifetimeMinFullPriceFuturesNumeric", "IsDensityLifetimeMinFullPriceFuturesInvalid", "DensityLifetimeMinFullPriceFutures", 4, control, nameScope));

        // The warning glyph reuses the info-circle geometry, but filled with the red brush
        // resource.
        var warningPath = new Path
        {
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform
        };
        BindResource(warningPath, Shape.FillProperty, "red_brush");
        BindResource(warningPath, Path.DataProperty, "info-circle");

        // The negative left margin pulls the icon 22 pixels left of column 3, in front of the spot
        // box, which leaves a 6-pixel gap for the 16-pixel icon. The fully transparent background
        // makes the whole border hit-testable so its tooltip can appear.
        var warning = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(-22, 0, 0, 0),
            BorderBrush = null,
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Child = warningPath
        };
        Grid.SetRow(warning, 1);
        Grid.SetColumn(warning, 3);
        Grid.SetColumnSpan(warning, 2);
        // Tooltip text and visibility both come from the DataContext, so the icon appears only
        // while IsDensityLifetimeMinFullPriceInvalid is true.
        warning.Bind(ToolTip.TipProperty, CreateBinding("DensityLifetimeMinFullPriceHint"));
        warning.Bind(Visual.IsVisibleProperty, CreateBinding("IsDensityLifetimeMinFullPriceInvalid"));
        grid.Children.Add(warning);

        return grid;
    }

    /// <summary>
    /// Three columns: caption (star), spot (125) and futures (125). Nineteen rows, indices 0 to 18,
    /// are each used once: settings, market headers, depth, experimental switch, the deals section
    /// from row 5 and the clusters section from row 13. Rows holding parts that can be hidden are
    /// Auto, so they collapse when their content hides.
    /// </summary>
    private static Grid BuildExchangeSettingsGrid(IServiceProvider serviceProvider, DOMExchangeSettingsControl control, NameScope nameScope)
    {
        var grid = new Grid
        {
            Name = "ExchangeSettingsGrid",
            RowDefinitions = new RowDefinitions("44,44,Auto,Auto,Auto,44,Auto,44,44,44,44,44,44,Auto,44,44,44,44,44"),
            ColumnDefinitions = new ColumnDefinitions("*,125,125"),
            Margin = new Thickness(0, 0, 0, 4)
        };
        // Registered so InitializeComponent can store this grid in the ExchangeSettingsGrid field.
        nameScope.Register("ExchangeSettingsGrid", grid);

        grid.Children.Add(CreateCaption(serviceProvider, "MinimizeVolumeCaption", "MinimizeVolumeHint", 0, true));
        grid.Children.Add(CreateSwitch("MinimizeVolume", 0, true));

        grid.Children.Add(CreateCaption(serviceProvider, "AccuracyCaption", "AccuracyDOMHint", 1, true));
        // Accepts 0 to 6 and clamps out-of-range input to those bounds; it spans both market
        // columns because this setting has one value for both markets.
        var accuracy = new NumericUpDownExtended
        {
            VerticalAlignment = VerticalAlignment.Center,
            ParsingNumberStyle = NumberStyles.None,
            Minimum = 0m,
            Maximum = 6m,
            ClipValueToMinMax = true,
            FormatString = "#,0.#",
            Width = 245,
            Height = 28
        };
        Grid.SetRow(accuracy, 1);
        Grid.SetColumn(accuracy, 1);
        Grid.SetColumnSpan(accuracy, 2);
        accuracy.Bind(NumericUpDown.ValueProperty, CreateBinding("Accuracy"));
        grid.Children.Add(accuracy);

        // Row 2 is Auto, so when both parent flags hide these headers the row takes no height.
        var line2Spot = CreateMarketHeader(serviceProvider, "Spot", CreateParentBinding("SFTitlesLine2Spot", false), 2, 1);
        line2Spot.Height = 16;
        grid.Children.Add(line2Spot);
        var line2Futures = CreateMarketHeader(serviceProvider, "Futures", CreateParentBinding("SFTitlesLine2Futures", false), 2, 2);
        line2Futures.Height = 16;
        grid.Children.Add(line2Futures);

        // The fixed 44-pixel height keeps the Auto row 3 as tall as the fixed rows when the
        // caption is visible; hiding it collapses the row.
        var depthCaption = new TextBlockInfo
        {
            VerticalAlignment = VerticalAlignment.Center,
            Height = 44
        };
        SetLocalized(serviceProvider, depthCaption, TextBlockInfo.TextProperty, "OrderbookDepthCaption");
        // The tooltip comes from the DataContext, not from a localization key as other captions
        // do.
        depthCaption.Bind(TextBlockInfo.ToolTipProperty, CreateBinding("OrderbookDepthHint"));
        depthCaption.Bind(Visual.IsVisibleProperty, CreateBinding("HasDepthUpdateVisible", BindingMode.OneWay));
        Grid.SetRow(depthCaption, 3);
        Grid.SetColumn(depthCaption, 0);
        grid.Children.Add(depthCaption);

        // Both combo boxes sit in row 3, in the spot and futures columns. Their item templates are
        // set later in InitializeComponent, once they can be found by name.
        grid.Children.Add(CreateDepthComboBox("SpotDepthComboBox", "SpotDepthsSource", "SpotDepthUpdate", "IsSpotDepthUpdateVisible", 1, control.OnSpotDepthSelectionChanged, nameScope));
        grid.Children.Add(CreateDepthComboBox("FuturesDepthComboBox", "FuturesDepthsSource", "FuturesDepthUpdate", "IsFuturesDepthUpdateVisible", 2, control.OnFuturesDepthSelectionChanged, nameScope));

        // Explicit height again, because row 4 is Auto and the caption and switch hide when the
        // DataContext reports no support for the experimental order book.
        var experimentalCaption = CreateCaption(serviceProvider, "ExperimentalMarketOrderBookCaption", "ExperimentalMarketOrderBookHint", 4, true);
        experimentalCaption.Height = 44;
        experimentalCaption.Bind(Visual.IsVisibleProperty, CreateBinding("IsSupportExperimentalMarketOrderBook"));
        grid.Children.Add(experimentalCaption);
        var experimentalSwitch = CreateSwitch("IsExperimentalMarketOrderBook", 4, true);
        experimentalSwitch.Bind(Visual.IsVisibleProperty, CreateBinding("IsSupportExperimentalMarketOrderBook"));
        grid.Children.Add(experimentalSwitch);

        grid.Children.Add(CreateSectionHeader(serviceProvider, "DealsDOMSettingsCaption", 5, new Thickness(0, 20, 0, 0)));

        var line3Spot = CreateMarketHeader(serviceProvider, "Spot", CreateParentBinding("SFTitlesLine3Spot", false), 6, 1);
        line3Spot.Height = 16;
        grid.Children.Add(line3Spot);
        var line3Futures = CreateMarketHeader(serviceProvider, "Futures", CreateParentBinding("SFTitlesLine3Futures", false), 6, 2);
        line3Futures.Height = 16;
        grid.Children.Add(line3Futures);

        var hideDealsCaption = CreateCaption(serviceProvider, "MinVolumeToHideDealsCaption", "MinVolumeToHideDealsHint", 7, true);
        hideDealsCaption.WordWrap = TextWrapping.Wrap;
        grid.Children.Add(hideDealsCaption);
        // No parsing style is passed, so the control keeps its own default. The format allows up
        // to six decimal places.
        grid.Children.Add(CreateUsdNumeric("MinVolumeToHideDealsSpot", CreateBinding("HasSpot"), "#,0.######", null, 7, 1));
        grid.Children.Add(CreateUsdNumeric("MinVolumeToHideDealsFutures", CreateBinding("HasFutures"), "#,0.######", null, 7, 2));

        grid.Children.Add(CreateCaption(serviceProvider, "MinVolumeToHideVolumesCaption", "MinVolumeToHideVolumesHint", 8, true));
        grid.Children.Add(CreateUsdNumeric("MinVolumeToHideVolumesSpot", CreateBinding("HasSpot"), "#,0.######", null, 8, 1));
        grid.Children.Add(CreateUsdNumeric("MinVolumeToHideVolumesFutures", CreateBinding("HasFutures"), "#,0.######", null, 8, 2));

        grid.Children.Add(CreateCaption(serviceProvider, "MinVolumeToRemoveDealsCaption", "MinVolumeToRemoveDealsHint", 9, true));
        grid.Children.Add(CreateUsdNumeric("MinVolumeToRemoveDealsSpot", CreateBinding("HasSpot"), "#,0.######", null, 9, 1));
        grid.Children.Add(CreateUsdNumeric("MinVolumeToRemoveDealsFutures", CreateBinding("HasFutures"), "#,0.######", null, 9, 2));

        grid.Children.Add(CreateCaption(serviceProvider, "AggregateDealsCaption", "AggregateDealsHint", 10, true));
        grid.Children.Add(CreateSwitch("AggregateDeals", 10, true));

        grid.Children.Add(CreateCaption(serviceProvider, "AggregateDealsRangeCaption", "AggregateDealsRangeHint", 11, true));
        var aggregateRange = new NumericUpDownExtended
        {
            ShowButtonSpinner = false,
            ParsingNumberStyle = NumberStyles.None,
            Increment = 1m,
            Minimum = 0m,
            FormatString = "#,0",
            Maximum = 10000m,
            Width = 245,
            Height = 28,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(aggregateRange, 11);
        Grid.SetColumn(aggregateRange, 1);
        Grid.SetColumnSpan(aggregateRange, 2);
        aggregateRange.Bind(NumericUpDown.ValueProperty, CreateBinding("AggregateDealsRange"));
        // One-way binding: the range box is editable only while the AggregateDeals switch is on.
        aggregateRange.Bind(InputElement.IsEnabledProperty, CreateBinding("AggregateDeals", BindingMode.OneWay));
        grid.Children.Add(aggregateRange);

        grid.Children.Add(CreateCaption(serviceProvider, "ShowDealsLineCaption", "ShowDealsLineHint", 12, true));
        grid.Children.Add(CreateSwitch("ShowDealsLine", 12, true));

        grid.Children.Add(CreateSectionHeader(serviceProvider, "DOMThemeClustersHeader", 13, new Thickness(0, 20, 0, 20)));

        // These clusters rows pass false for centered, so caption and switch keep their default
        // vertical alignment.
        grid.Children.Add(CreateCaption(serviceProvider, "IsDeltaColorizingCaption", "IsDeltaColorizingHint", 14, false));
        grid.Children.Add(CreateSwitch("IsDeltaColorizing", 14, false));

        grid.Children.Add(CreateCaption(serviceProvider, "IsClustersGradientEnabledCaption", "IsClustersGradientEnabledHint", 15, false));
        var gradientSwitch = CreateSwitch("IsClustersGradientEnabled", 15, false);
        // The gradient switch is enabled only while delta colorizing is on.
        gradientSwitch.Bind(InputElement.IsEnabledProperty, CreateBinding("IsDeltaColorizing"));
        grid.Children.Add(gradientSwitch);

        // Rows 16 to 18 share one pattern, so a helper adds caption and both value boxes for each.
        AddFullScaleRow(serviceProvider, grid, "FullScaleVolumeByVolumeCaption", "FullScaleVolumeByVolumeSpot", "FullScaleVolumeByVolumeFutures", 16);
        AddFullScaleRow(serviceProvider, grid, "FullScaleVolumeByDeltaCaption", "FullScaleVolumeByDeltaSpot", "FullScaleVolumeByDeltaFutures", 17);
        AddFullScaleRow(serviceProvider, grid, "FullScaleVolumeByBidAskCaption", "FullScaleVolumeByBidAskSpot", "FullScaleVolumeByBidAskFutures", 18);

        return grid;
    }

    /// <summary>
    /// The caption follows the negated global auto-populate flag, while the two value boxes follow
    /// separate parent flags per market. All three rows reuse the same hint key.
    /// </summary>
    private static void AddFullScaleRow(IServiceProvider serviceProvider, Grid grid, string captionKey, string spotPath, string futuresPath, int row)
    {
        var caption = CreateCaption(serviceProvider, captionKey, "FullScaleVolumeHint", row, false);
        caption.Bind(Visual.IsVisibleProperty, CreateParentBinding("IsGlobalAutoPopulateVolumesEnabled", true));
        grid.Children.Add(caption);
        grid.Children.Add(CreateUsdNumeric(spotPath, CreateParentBinding("IsClustersFullScaleVisibleSpot", false), "#,0.#", NumberStyles.None, row, 1));
        grid.Children.Add(CreateUsdNumeric(futuresPath, CreateParentBinding("IsClustersFullScaleVisibleFutures", false), "#,0.#", NumberStyles.None, row, 2));
    }

    /// <summary>
    /// Places a centered H6 label in the given cell. Visibility comes from the caller's binding, so
    /// a header can follow either the DataContext or the parent control.
    /// </summary>
    private static TextBlock CreateMarketHeader(IServiceProvider serviceProvider, string textKey, BindingBase isVisible, int row, int column)
    {
        var header = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        header.Classes.Add("H6");
        SetLocalized(serviceProvider, header, TextBlock.TextProperty, textKey);
        header.Bind(Visual.IsVisibleProperty, isVisible);
        Grid.SetRow(header, row);
        Grid.SetColumn(header, column);
        return header;
    }

    /// <summary>
    /// Always placed in column 0; the caller's margin adds the vertical space that separates
    /// sections.
    /// </summary>
    private static TextBlock CreateSectionHeader(IServiceProvider serviceProvider, string textKey, int row, Thickness margin)
    {
        var header = new TextBlock();
        Grid.SetRow(header, row);
        Grid.SetColumn(header, 0);
        SetLocalized(serviceProvider, header, TextBlock.TextProperty, textKey);
        header.Classes.Add("H6");
        header.Margin = margin;
        return header;
    }

    /// <summary>
    /// When centered is false, VerticalAlignment is left at its default. Both the visible text and
    /// the tooltip are localized, so a key change updates both.
    /// </summary>
    private static TextBlockInfo CreateCaption(IServiceProvider serviceProvider, string textKey, string hintKey, int row, bool centered)
    {
        var caption = new TextBlockInfo();
        if (centered)
            caption.VerticalAlignment = VerticalAlignment.Center;
        SetLocalized(serviceProvider, caption, TextBlockInfo.TextProperty, textKey);
        SetLocalized(serviceProvider, caption, TextBlockInfo.ToolTipProperty, hintKey);
        Grid.SetRow(caption, row);
        Grid.SetColumn(caption, 0);
        return caption;
    }

    /// <summary>
    /// A null parsingNumberStyle leaves the control's default parsing in place, and the USD class
    /// lets styles mark the box as a dollar amount. Spinner buttons are hidden, so values are
    /// typed.
    /// </summary>
    private static NumericUpDownExtended CreateUsdNumeric(string valuePath, BindingBase isVisible, string formatString, NumberStyles? parsingNumberStyle, int row, int column)
    {
        var numeric = new NumericUpDownExtended
        {
            VerticalAlignment = VerticalAlignment.Center,
            ShowButtonSpinner = false,
            FormatString = formatString,
            Width = 120,
            Height = 28
        };
        if (parsingNumberStyle.HasValue)
            numeric.ParsingNumberStyle = parsingNumberStyle.Value;
        Grid.SetRow(numeric, row);
        Grid.SetColumn(numeric, column);
        numeric.Classes.Add("USD");
        numeric.Bind(NumericUpDown.ValueProperty, CreateBinding(valuePath));
        numeric.Bind(Visual.IsVisibleProperty, isVisible);
        return numeric;
    }

    /// <summary>
    /// Values start at 0.1 and step by 0.1, and parsing allows a decimal point but no sign or group
    /// separators. The box is registered by name so InitializeComponent can fill the multiplier
    /// fields.
    /// </summary>
    private static NumericUpDownExtended CreateMultiplierNumeric(string name, string valuePath, int row, EventHandler<RoutedEventArgs> lostFocus, NameScope nameScope)
    {
        var numeric = new NumericUpDownExtended
        {
            Name = name,
            VerticalAlignment = VerticalAlignment.Center,
            Minimum = 0.1m,
            Increment = 0.1m,
            ShowButtonSpinner = false,
            FormatString = "#,0.#",
            UsePlaceholderForEmptyValue = true,
            Margin = new Thickness(0, 0, 4, 0),
            Width = 45,
            ParsingNumberStyle = NumberStyles.AllowDecimalPoint,
            Height = 28
        };
        nameScope.Register(name, numeric);
        Grid.SetRow(numeric, row);
        Grid.SetColumn(numeric, 2);
        numeric.Bind(NumericUpDown.ValueProperty, CreateBinding(valuePath));
        // AddHandler subscribes the caller's handler to the routed LostFocus event of this box.
        numeric.AddHandler(InputElement.LostFocusEvent, lostFocus);
        return numeric;
    }

    /// <summary>
    /// An icon-only cell in column 1 whose localized tooltip explains the multiplier in the same
    /// row; the background makes the whole cell respond to the pointer.
    /// </summary>
    private static Border CreateMultiplierInfo(IServiceProvider serviceProvider, string hintKey, int row)
    {
        var border = new Border
        {
            BorderBrush = null,
            Margin = new Thickness(0, 0, 4, 0)
        };
        Grid.SetRow(border, row);
        Grid.SetColumn(border, 1);
        BindResource(border, Border.BackgroundProperty, "main_bg_brush");
        SetLocalized(serviceProvider, border, ToolTip.TipProperty, hintKey);
        border.Child = CreateInfoIcon();
        return border;
    }

    /// <summary>
    /// Builds a new icon on every call, because a visual can have only one parent. The Viewbox
    /// scales the info-circle geometry uniformly into 16 by 16 pixels.
    /// </summary>
    private static Viewbox CreateInfoIcon()
    {
        var path = new Path();
        BindResource(path, Shape.FillProperty, "icon_2_brush");
        BindResource(path, Path.DataProperty, "info-circle");
        return new Viewbox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.Uniform,
            Height = 16,
            Width = 16,
            Child = path
        };
    }

    /// <summary>
    /// Wraps the box in a right-aligned 120-pixel grid fixed to row 1 of the density grid. Only the
    /// inner box is registered, so the name lookups return the numeric control and not the host.
    /// </summary>
    private static Grid CreateDensityLifetimeNumeric(string name, string invalidPath, string valuePath, int column, DOMExchangeSettingsControl control, NameScope nameScope)
    {
        var host = new Grid
        {
            Width = 120,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 2, 0)
        };
        Grid.SetRow(host, 1);
        Grid.SetColumn(host, column);

        var numeric = new NumericUpDownExtended
        {
            Name = name,
            VerticalAlignment = VerticalAlignment.Center,
            ShowButtonSpinner = false,
            FormatString = "#,0.######",
            Width = 120,
            Height = 28
        };
        nameScope.Register(name, numeric);
        numeric.Classes.Add("USD");
        // Adds or removes the densityLifetimeInvalid class as the bound flag changes, which
        // switches on the red border style added in BuildLayout.
        numeric.BindClass("densityLifetimeInvalid", CreateBinding(invalidPath), null);
        numeric.Bind(NumericUpDown.ValueProperty, CreateBinding(valuePath));
        // The same handler serves both markets; it receives the box that lost focus as sender.
        numeric.AddHandler(InputElement.LostFocusEvent, new EventHandler<RoutedEventArgs>(control.OnDensityLifetimeMinFullPriceLostFocus));
        host.Children.Add(numeric);
        return host;
    }

    /// <summary>
    /// Every depth combo box goes to row 3; only the column varies. The selection handler is
    /// subscribed before the bindings are applied, so selection changes pushed from the bound
    /// source also reach it.
    /// </summary>
    private static ComboBox CreateDepthComboBox(string name, string itemsSourcePath, string selectedItemPath, string isVisiblePath, int column, EventHandler<SelectionChangedEventArgs> selectionChanged, NameScope nameScope)
    {
        var comboBox = new ComboBox
        {
            Name = name,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 120,
            Height = 28,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        nameScope.Register(name, comboBox);
        Grid.SetRow(comboBox, 3);
        comboBox.SelectionChanged += selectionChanged;
        comboBox.Bind(ItemsControl.ItemsSourceProperty, CreateBinding(itemsSourcePath));
        // Two-way with PropertyChanged, so a new selection is written to the DataContext at once.
        var selectedItem = CreateBinding(selectedItemPath, BindingMode.TwoWay);
        selectedItem.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
        comboBox.Bind(SelectingItemsControl.SelectedItemProperty, selectedItem);
        comboBox.Bind(Visual.IsVisibleProperty, CreateBinding(isVisiblePath, BindingMode.OneWay));
        Grid.SetColumn(comboBox, column);
        return comboBox;
    }

    /// <summary>
    /// Switches always sit in column 2 and are right-aligned, with an 81-pixel left margin inside
    /// that column.
    /// </summary>
    private static ToggleSwitch CreateSwitch(string isCheckedPath, int row, bool centered)
    {
        var toggle = new ToggleSwitch();
        if (centered)
            toggle.VerticalAlignment = VerticalAlignment.Center;
        toggle.Classes.Add("Switch");
        Grid.SetRow(toggle, row);
        Grid.SetColumn(toggle, 2);
        toggle.Bind(ToggleButton.IsCheckedProperty, CreateBinding(isCheckedPath));
        toggle.HorizontalAlignment = HorizontalAlignment.Right;
        toggle.Margin = new Thickness(81, 0, 0, 0);
        return toggle;
    }

    /// <summary>
    /// ReflectionBinding resolves the path by reflection against the DataContext at runtime.
    /// Default mode leaves the direction to the target property's own default.
    /// </summary>
    private static ReflectionBinding CreateBinding(string path, BindingMode mode = BindingMode.Default)
    {
        return new ReflectionBinding(path) { Mode = mode };
    }

    /// <summary>
    /// Binds to the nearest UserControl ancestor, which for the children built here is this control
    /// itself, one-way. With negate true, BoolConverters.Not inverts the value, so true hides and
    /// false shows.
    /// </summary>
    private static ReflectionBinding CreateParentBinding(string path, bool negate)
    {
        return new ReflectionBinding(path)
        {
            Mode = BindingMode.OneWay,
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
            Converter = negate ? BoolConverters.Not : null
        };
    }

    /// <summary>
    /// Binds to the resource observable, so the value updates whenever the resource under that key
    /// changes in the tree, for example after a theme switch.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// The localize extension may return either a binding or a plain value: a binding is attached
    /// so the text follows later changes, while any other value is set once.
    /// </summary>
    private static void SetLocalized(IServiceProvider serviceProvider, AvaloniaObject target, AvaloniaProperty property, string key)
    {
        object value = new LocalizeExtension(key).ProvideValue(serviceProvider);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
