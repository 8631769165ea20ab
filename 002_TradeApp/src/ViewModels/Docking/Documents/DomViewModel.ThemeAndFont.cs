/*
 * Keeps the DOM view model's look in step with theme, font and configuration changes, and keeps
 * its symbol and active connection in step with user connections being added or removed. A theme
 * change copies each color and brush from DefaultSettings into RenderSettings, asks the owner
 * window's areas to refresh their colors, and raises change notifications for the brushes this
 * view model binds. A font change rebuilds the typefaces and SkiaSharp measuring paints, then
 * derives digit widths, separator widths and the row height from them before the areas refresh.
 * Configuration changes are matched by property name, and each name gets only the refresh it
 * needs. The time-frame and scale popup handlers turn hotkeys off while a popup is open and set
 * _hotkeysDisabledByPopup.
 */
using Avalonia;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using DynamicData;
using DynamicData.Binding;
using LiveChartsCore.Defaults;
using Microsoft.EntityFrameworkCore;
using ReactiveUI;
using SkiaSharp;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Text.Json;
using TradeApp.Controls;
using TradeApp.Controls.DOM;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.DB;
using TradeApp.Core.Docking;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Render;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Controls;
using TradeApp.Windows.DOM;
using TradeApp.Windows.DOM.Elements.Clusters;
using TradeApp.Windows.DOM.Elements.Deals;
using TradeApp.Windows.DOM.Elements.Quotes;
using Braroro;
using Braroro.Enums;
using Decimal = System.Decimal;
using ProgramCore = TradeApp.Core.ProgramCore;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class DomViewModel : RenderContextBase, IAssetListener, IWindowViewModel, IBusSender, IRenderObjectModel, IHasConnection, IBusListener, IDockTabProvider, ILinkListener, ILinkSender, ISymbolsSelector, ITickListener, IOrderBookListener, IOrderListener, IPositionListener, IBannedStatusListener, IBatchTickersListener, IFundingInfoListener, IMarkPriceListener, IAuctionInfoListener, IPropBraroroPortfolioListener
{
    /// <summary>
    /// Copies the active theme from DefaultSettings into RenderSettings, so DefaultSettings must
    /// already hold the target theme when this is called. The areas draw from RenderSettings, which
    /// is why their OnUpdateSettingsColors calls come after the copies they depend on.
    /// </summary>
    private void SetDOMTheme()
    {
        RenderSettings.MainBgBrush = DefaultSettings.MainBgBrush;
        RenderSettings.ThemeBackground2Brush = DefaultSettings.ThemeBackground2Brush;
        RenderSettings.Background3BgBrush = DefaultSettings.Background3BgBrush;
        RenderSettings.MainHeaderBgBrush = DefaultSettings.MainHeaderBgBrush;
        RenderSettings.Background3Bg = DefaultSettings.Background3Bg;
        RenderSettings.ThemeBackgroundAlpha1Brush = DefaultSettings.ThemeBackgroundAlpha1Brush;
        RenderSettings.ThemeBackgroundAlpha2Brush = DefaultSettings.ThemeBackgroundAlpha2Brush;
        RenderSettings.ThemeBackgroundAlpha3Brush = DefaultSettings.ThemeBackgroundAlpha3Brush;
        RenderSettings.DividerBorderBrush = DefaultSettings.DividerBorderBrush;
        RenderSettings.Text02Brush = DefaultSettings.Text02Brush;
        RenderSettings.Icon1Color = DefaultSettings.Icon1Color;
        RenderSettings.Icon2Color = DefaultSettings.Icon2Color;
        RenderSettings.VolumeButtonFontColor = DefaultSettings.VolumeButtonFontColor;
        RenderSettings.VolumeButtonActiveFontColor = DefaultSettings.VolumeButtonActiveFontColor;
        RenderSettings.VolumeButtonBackgroundColor = DefaultSettings.VolumeButtonBackgroundColor;
        RenderSettings.FocusedVolumeButtonBackgroundColor = DefaultSettings.FocusedVolumeButtonBackgroundColor;
        RenderSettings.HoveredVolumeButtonBackgroundColor = DefaultSettings.HoveredVolumeButtonBackgroundColor;
        RenderSettings.Text03ForeCcolor = DefaultSettings.Text03ForeCcolor;
        RenderSettings.ControlButtonFontColor = DefaultSettings.ControlButtonFontColor;
        RenderSettings.ControlButtonActiveFontColor = DefaultSettings.ControlButtonActiveFontColor;
        RenderSettings.ControlButtonBackgroundColor = DefaultSettings.ControlButtonBackgroundColor;
        RenderSettings.FocusedControlButtonBackgroundColor = DefaultSettings.FocusedControlButtonBackgroundColor;
        RenderSettings.HoveredControlButtonBackgroundColor = DefaultSettings.HoveredControlButtonBackgroundColor;
        RenderSettings.PositivePNLBackground = DefaultSettings.PositivePNLBackground;
        RenderSettings.NegativePNLBackground = DefaultSettings.NegativePNLBackground;
        RenderSettings.PositionsHeaderForegroundColor = DefaultSettings.PositionsHeaderForegroundColor;
        RenderSettings.PositiveBalanceBackground = DefaultSettings.PositiveBalanceBackground;
        RenderSettings.NegativeBalanceBackground = DefaultSettings.NegativeBalanceBackground;
        RenderSettings.BalanceForegroundColor = DefaultSettings.BalanceForegroundColor;
        RenderSettings.AreaBorderColor = DefaultSettings.AreaBorderColor;
        RenderSettings.AreaBackColor = DefaultSettings.AreaBackColor;
        RenderSettings.DensityLifetimeBackColor = DefaultSettings.DensityLifetimeBackColor;
        RenderSettings.ClustersBackground = DefaultSettings.ClustersBackground;
        RenderSettings.QuotesScaleAskBackColor = DefaultSettings.QuotesScaleAskBackColor;
        RenderSettings.QuotesScaleBidBackColor = DefaultSettings.QuotesScaleBidBackColor;
        RenderSettings.QuoteBackColor = DefaultSettings.QuoteBackColor;
        RenderSettings.QuoteBorderColor = DefaultSettings.QuoteBorderColor;
        RenderSettings.QuotesBaseFontColor = DefaultSettings.QuotesBaseFontColor;
        RenderSettings.PriceFontColor = DefaultSettings.PriceFontColor;
        RenderSettings.PriceMaxColor = DefaultSettings.PriceMaxColor;
        RenderSettings.PriceMinColor = DefaultSettings.PriceMinColor;
        RenderSettings.VolumeFontColor = DefaultSettings.VolumeFontColor;
        RenderSettings.OrderVolumeFontColor = DefaultSettings.OrderVolumeFontColor;
        RenderSettings.BuyDealBorderColor = DefaultSettings.BuyDealBorderColor;
        RenderSettings.LineDealColor = DefaultSettings.LineDealColor;
        RenderSettings.SellDealBorderColor = DefaultSettings.SellDealBorderColor;
        RenderSettings.QuotesBestBidBackColor = DefaultSettings.QuotesBestBidBackColor;
        RenderSettings.QuotesBestAskBackColor = DefaultSettings.QuotesBestAskBackColor;
        RenderSettings.QuotesRulerBackColor = DefaultSettings.QuotesRulerBackColor;
        RenderSettings.QuotesRulerForeColor = DefaultSettings.QuotesRulerForeColor;
        RenderSettings.QuotesRulerHoverBackColor = DefaultSettings.QuotesRulerHoverBackColor;
        RenderSettings.QuoteHoverColor = DefaultSettings.QuoteHoverColor;
        RenderSettings.DealsFontColor = DefaultSettings.DealsFontColor;
        RenderSettings.QuotesBidLargeVolumeColor = DefaultSettings.QuotesBidLargeVolumeColor;
        RenderSettings.QuotesBidMediumVolumeColor = DefaultSettings.QuotesBidMediumVolumeColor;
        RenderSettings.QuotesBidVolumeColor = DefaultSettings.QuotesBidVolumeColor;
        RenderSettings.QuoteAskLargeVolumeColor = DefaultSettings.QuoteAskLargeVolumeColor;
        RenderSettings.QuoteAskMediumVolumeColor = DefaultSettings.QuoteAskMediumVolumeColor;
        RenderSettings.QuotesAskVolumeColor = DefaultSettings.QuotesAskVolumeColor;
        RenderSettings.ClusterHighlightColor = DefaultSettings.ClusterHighlightColor;
        RenderSettings.LargeVolume1FontColor = DefaultSettings.LargeVolume1FontColor;
        RenderSettings.LargeVolume2FontColor = DefaultSettings.LargeVolume2FontColor;
        RenderSettings.DensityLifetimeFontColor = DefaultSettings.DensityLifetimeFontColor;
        RenderSettings.ClusterTimeFontColor = DefaultSettings.ClusterTimeFontColor;
        RenderSettings.ClusterFontColor = DefaultSettings.ClusterFontColor;
        RenderSettings.ClusterAreaBorderColor = DefaultSettings.ClusterAreaBorderColor;
        RenderSettings.QuotesPositiveChangesColor = DefaultSettings.QuotesPositiveChangesColor;
        RenderSettings.QuotesNegativeChangesColor = DefaultSettings.QuotesNegativeChangesColor;
        RenderSettings.ClustersSumColor = DefaultSettings.ClustersSumColor;
        RenderSettings.ClusterBidBackColor = DefaultSettings.ClusterBidBackColor;
        RenderSettings.ClusterAskBackColor = DefaultSettings.ClusterAskBackColor;
        RenderSettings.AggressiveSellColor = DefaultSettings.AggressiveSellColor;
        RenderSettings.AggressiveBuyColor = DefaultSettings.AggressiveBuyColor;
        RenderSettings.TradeBackColor = DefaultSettings.TradeBackColor;
        RenderSettings.TradeForegroundColor = DefaultSettings.TradeForegroundColor;
        RenderSettings.QuotesMarkerBackColor = DefaultSettings.QuotesMarkerBackColor;
        RenderSettings.QuotesSLMainBackColor = DefaultSettings.QuotesSLMainBackColor;
        RenderSettings.QuotesLimitOrderBackColor = DefaultSettings.QuotesLimitOrderBackColor;
        RenderSettings.QuotesStopMainBackColor = DefaultSettings.QuotesStopMainBackColor;
        RenderSettings.QuotesBuyStopMainBackColor = DefaultSettings.QuotesBuyStopMainBackColor;
        RenderSettings.QuotesSellStopMainBackColor = DefaultSettings.QuotesSellStopMainBackColor;
        RenderSettings.QuotesBuyTriggerMainBackColor = DefaultSettings.QuotesBuyTriggerMainBackColor;
        RenderSettings.QuotesSellTriggerMainBackColor = DefaultSettings.QuotesSellTriggerMainBackColor;
        RenderSettings.QuotesTPMainBackColor = DefaultSettings.QuotesTPMainBackColor;
        RenderSettings.QuotesSLSecondBackColor = DefaultSettings.QuotesSLSecondBackColor;
        RenderSettings.QuotesStopSecondBackColor = DefaultSettings.QuotesStopSecondBackColor;
        RenderSettings.QuotesTPSecondBackColor = DefaultSettings.QuotesTPSecondBackColor;
        RenderSettings.InterfaceTheme = DefaultSettings.InterfaceTheme;
        RenderSettings.QuotesSLMainForeColor = DefaultSettings.QuotesSLMainForeColor;
        RenderSettings.QuotesTPMainForeColor = DefaultSettings.QuotesTPMainForeColor;
        RenderSettings.GridLinesColor = DefaultSettings.GridLinesColor;
        RenderSettings.AlertsTabBackground = DefaultSettings.AlertsTabBackground;
        RenderSettings.GoodPingColor = DefaultSettings.GoodPingColor;
        RenderSettings.AveragePingColor = DefaultSettings.AveragePingColor;
        RenderSettings.BadPingColor = DefaultSettings.BadPingColor;
        RenderSettings.QuotesAskBackColor = DefaultSettings.QuotesAskBackColor;
        RenderSettings.QuotesBidBackColor = DefaultSettings.QuotesBidBackColor;
        RenderSettings.QuotesSpreadBackColor = DefaultSettings.QuotesSpreadBackColor;
        RenderSettings.LongMoreOrdersBackground = DefaultSettings.LongMoreOrdersBackground;
        RenderSettings.ShortMoreOrdersBackground = DefaultSettings.ShortMoreOrdersBackground;
        RenderSettings.MoreOrdersForeground = DefaultSettings.MoreOrdersForeground;
        // The root area re-reads its colors here, once the copies above are in RenderSettings.
        OwnerWindow?.RootArea?.OnUpdateSettingsColors();

        RenderSettings.MarketDataPingForeground = DefaultSettings.MarketDataPingForeground;
        RenderSettings.MarkPriceDeltaTextColor = DefaultSettings.MarkPriceDeltaTextColor;

        RenderSettings.AdlRisk1Color = DefaultSettings.AdlRisk1Color;
        RenderSettings.AdlRisk2Color = DefaultSettings.AdlRisk2Color;
        RenderSettings.AdlEmptyScaleColor = DefaultSettings.AdlEmptyScaleColor;
        RenderSettings.AuctionPriceBackColor = DefaultSettings.AuctionPriceBackColor;
        RenderSettings.FundingLevelColor = DefaultSettings.FundingLevelColor;
        RenderSettings.FundingTextColor = DefaultSettings.FundingTextColor;
        RenderSettings.AlertSendedIconColor = DefaultSettings.AlertSendedIconColor;

        // These areas refresh only after every color, including the ping, ADL, funding and auction
        // ones just above, has been copied.
        OwnerWindow?.QuotesArea?.OnUpdateSettingsColors();
        OwnerWindow?.DensityLifetimeArea?.OnUpdateSettingsColors();
        OwnerWindow?.DealsArea?.OnUpdateSettingsColors();
        OwnerWindow?.ClustersArea?.OnUpdateSettingsColors();
        OwnerWindow?.ClusterDealsArea?.OnUpdateSettingsColors();

        // These are the view model's own bound brushes, separate from RenderSettings;
        // ThemeText3Brush takes the theme's Text02Brush.
        ThemeBackgroundAlpha1Brush = DefaultSettings.ThemeBackgroundAlpha1Brush;
        ThemeBackgroundAlpha2Brush = DefaultSettings.ThemeBackgroundAlpha2Brush;
        MainHeaderBgBrush = DefaultSettings.MainHeaderBgBrush;
        ThemeText3Brush = DefaultSettings.Text02Brush;

        // Notifications are raised for the four brushes just assigned, so that bindings re-read
        // them.
        this.RaisePropertyChanged(nameof(MainHeaderBgBrush));
        this.RaisePropertyChanged(nameof(ThemeBackgroundAlpha1Brush));
        this.RaisePropertyChanged(nameof(ThemeBackgroundAlpha2Brush));
        this.RaisePropertyChanged(nameof(ThemeText3Brush));
    }

    /// <summary>
    /// These attributes tell the compiler the listed members are non-null once UpdateFont returns
    /// normally; every path that returns normally assigns each of them, including the catch
    /// fallbacks.
    /// </summary>
    [MemberNotNull(nameof(QuotePriceFontMeasure))]
    [MemberNotNull(nameof(QuoteBoldPriceFontMeasure))]
    [MemberNotNull(nameof(QuotePriceFontMeasureFont))]
    [MemberNotNull(nameof(QuoteVolumeFontMeasure))]
    [MemberNotNull(nameof(NormalTypeFace))]
    [MemberNotNull(nameof(SemiBoldTypeFace))]
    [MemberNotNull(nameof(RobotoBoldTypeFace))]
    private void UpdateFont()
    {
        // The quote font size is the scaled font size rounded down, e.g. a scale factor of 1.25
        // and a FontSize of 13 give 16.25, stored as 16.
        RenderSettings.QuoteFontSize = (float)Math.Floor(_scaleFactor * FontSize);

        // The configured font's folder and file names follow the "<Font>-Regular.ttf" and
        // "<Font>-Bold.ttf" pattern, and Roboto is loaded from its own folder whatever font is
        // configured.
        var fontDir = Path.Combine(FontsUtility.FontsDir, ProgramCore.ConfigManager.General.Font);
        var robotoFontDir = Path.Combine(FontsUtility.FontsDir, "Roboto");
        var normalTypeFacePath = new Uri(Path.Combine(fontDir, $"{ProgramCore.ConfigManager.General.Font}-Regular.ttf"));
        var robotoTypeFacePath = new Uri(Path.Combine(robotoFontDir, "Roboto-Regular.ttf"));

        // The regular typeface is loaded outside any try, so a failure here ends UpdateFont and
        // leaves the paints below unbuilt.
        NormalTypeFace = FontsUtility.GetTypeface(normalTypeFacePath);
        // A bold file that fails to load falls back to the regular typeface of the same font, so
        // SemiBoldTypeFace is never left unset.
        try
        {
            SemiBoldTypeFace = FontsUtility.GetTypeface(new Uri(Path.Combine(fontDir, $"{ProgramCore.ConfigManager.General.Font}-Bold.ttf")));
        }
        catch
        {
            SemiBoldTypeFace = FontsUtility.GetTypeface(normalTypeFacePath);
        }

        // Roboto bold falls back to Roboto regular in the same way; a failure in that fallback is
        // not caught.
        try
        {
            RobotoBoldTypeFace = FontsUtility.GetTypeface(new Uri(Path.Combine(robotoFontDir, "Roboto-Bold.ttf")));
        }
        catch
        {
            RobotoBoldTypeFace = FontsUtility.GetTypeface(robotoTypeFacePath);
        }

        // The paints below serve only for measuring text, so their color does not matter. Their
        // size comes from AppFontSize, not QuoteFontSize, and AppFontSize must be set before this
        // runs.
        QuotePriceFontMeasure = new SKPaint
        {
            Color = SKColors.Black,
            IsAntialias = true,
            TextSize = ProgramCore.ConfigManager.General.AppFontSize!.Value,
            Typeface = NormalTypeFace,
        };

        QuoteBoldPriceFontMeasure = new SKPaint
        {
            Color = SKColors.Black,
            IsAntialias = true,
            TextSize = ProgramCore.ConfigManager.General.AppFontSize!.Value,
            Typeface = SemiBoldTypeFace,
        };

        // The SKFont is created from the regular price paint, so it shares that paint's typeface
        // and size.
        QuotePriceFontMeasureFont = QuotePriceFontMeasure.ToFont();

        QuoteVolumeFontMeasure = new SKPaint
        {
            Color = SKColors.Black,
            IsAntialias = true,
            TextSize = ProgramCore.ConfigManager.General.AppFontSize!.Value,
            Typeface = NormalTypeFace,
        };

        // One digit's width is half the width of "00", rounded up; e.g. "00" measuring 15.2 gives
        // 7.6, stored as 8. Bold prices and volumes use the same rule with their own paints.
        var worstWidthPrice = QuotePriceFontMeasure.MeasureText("00");
        _priceDigitWidth = (int)Math.Ceiling(worstWidthPrice / 2);
        _boldPriceDigitWidth = (int)Math.Ceiling(QuoteBoldPriceFontMeasure.MeasureText("00") / 2);
        var worstWidthVolume = QuoteVolumeFontMeasure.MeasureText("00");
        _volumeDigitWidth = (int)Math.Ceiling(worstWidthVolume / 2);

        // The separator width is the width of "0.0" minus the width of "00", plus 2, rounded half
        // to even; e.g. 18.4 - 15.2 + 2 = 5.2 gives 5, and an exact 4.5 gives 4.
        var delimiterWidthPrice = QuotePriceFontMeasure.MeasureText("0.0");
        _priceSeparatorWidth = (int)Math.Round(delimiterWidthPrice - worstWidthPrice + 2, MidpointRounding.ToEven);
        var delimiterWidthVolume = QuoteVolumeFontMeasure.MeasureText("0.0");
        _volumeSeparatorWidth = (int)Math.Round(delimiterWidthVolume - worstWidthVolume + 2, MidpointRounding.ToEven);
        // This runs after the paints are built because the sizes derive from QuoteElementHeight,
        // which is first recomputed from the new font.
        UpdateQuoteElementHeight();
        // The first size is 1.5 times the new row height, truncated; e.g. a row height of 17 gives
        // 25.
        SetSizes((int)(QuoteElementHeight * 1.5), 100);
        // The areas refresh their fonts after SetSizes, so they read both the new measurements and
        // the new sizes.
        OwnerWindow?.QuotesArea?.OnUpdateSettingsFont(true);
        OwnerWindow?.DensityLifetimeArea?.OnUpdateSettingsFont();
        OwnerWindow?.DealsArea?.OnUpdateSettingsFont();
        OwnerWindow?.ClustersArea?.OnUpdateSettingsFont();

        // The flag asks the owner window to recompute its background on its next pass rather than
        // right now.
        if (OwnerWindow is not null)
            OwnerWindow.NeedCalculateBackground = true;
    }

    /// <summary>
    /// The flag is set before UpdateBackground, so the background pass that follows sees the
    /// request.
    /// </summary>
    private void RequestRenderOnUpdateSettings()
    {
        IsRenderOnUpdateSettingsRequested = true;
        UpdateBackground();
    }

    /// <summary>
    /// The default theme is resolved before this runs (by ThemesManager, or by OnChangeTheme), so
    /// SetDOMTheme copies from the matching defaults.
    /// Clearing AlertsTabBackground drops the brush cached from the old theme.
    /// </summary>
    private void OnDOMThemeChanged(object? sender, DOMThemeChangedEventArgs a)
    {
        SetDOMTheme();
        this.RaisePropertyChanged(nameof(DOMTheme));
        RequestRenderOnUpdateSettings();
        // UpdateBackground runs once more after the brush is cleared, so the background is rebuilt
        // without it.
        AlertsTabBackground = null;
        UpdateBackground();
    }

    /// <summary>
    /// With no DOM theme configured, the Obsidian defaults are loaded. The theme is applied from
    /// those defaults, and the tab's price-change brush is then picked again from the application
    /// brushes.
    /// </summary>
    private void OnChangeTheme(object sender, EventArgs a)
    {
        UpdateDefaultTheme(ProgramCore.ConfigManager.General.DOMTheme ?? DOMThemeType.Obsidian);
        OnDOMThemeChanged(sender, new DOMThemeChangedEventArgs());
        UpdatePriceChangesTabColor();
    }

    /// <summary>
    /// Each branch handles one configuration property or a small group of them and returns after
    /// its own refresh; properties not listed here are ignored.
    /// </summary>
    private void ConfigurationPropertyChanged(object? sender, PropertyChangedEventArgs a)
    {
        // The short-symbol count changes how quotes and deals are formatted, so the view model
        // sends itself a quotes refresh over the bus and marks the deals elements for rebuilding.
        if (a.PropertyName == nameof(TradeApp.Models.Configuration.App.DOMConfig.MinimalShortSymbolsCount))
        {
            ProgramCore.BusService.SendMessage(this, this, new RefreshQuotesMessage());
            NeedUpdateDealsElements = true;

            OwnerWindow?.UpdateBackground();
            return;
        }

        // Showing volume in dollars changes the volume text in quotes and deals, so it takes the
        // same refresh path as the branch above.
        if (a.PropertyName == nameof(TradeApp.Models.Configuration.App.DOMConfig.VolumeInDollars))
        {
            ProgramCore.BusService.SendMessage(this, this, new RefreshQuotesMessage());
            NeedUpdateDealsElements = true;
            OwnerWindow?.UpdateBackground();
            return;
        }

        // Toggling the grid or its price mode only rebuilds the grid prices and then redraws the
        // background.
        if (a.PropertyName is
            nameof(TradeApp.Models.Configuration.App.DOMConfig.GridPriceMode) or
            nameof(TradeApp.Models.Configuration.App.DOMConfig.ShowGrid))
        {
            // The grid prices are rebuilt under the lock the visible quotes are read under.
            lock (_visibleQuotesLock)
                UpdateMinorAndMajorGridPrices();
            OwnerWindow?.UpdateBackground();
            return;
        }

        // All three properties renew the watchlist subscription for the current symbol; the second
        // argument is true only when ShowMarkPriceDelta changed.
        if (a.PropertyName is nameof(TradeApp.Models.Configuration.App.DOMConfig.ShowPriceChangesInTab) or nameof(TradeApp.Models.Configuration.App.DOMConfig.TimeToFunding)
            or nameof(TradeApp.Models.Configuration.App.DOMConfig.ShowMarkPriceDelta))
        {
            if (a.PropertyName is nameof(TradeApp.Models.Configuration.App.DOMConfig.ShowPriceChangesInTab))
                this.RaisePropertyChanged(nameof(ShowPriceChangesInTab));

            SubscribeToWatchlist(Symbol, a.PropertyName is nameof(TradeApp.Models.Configuration.App.DOMConfig.ShowMarkPriceDelta));
            OwnerWindow?.UpdateBackground();
            return;
        }

        // Row padding changes the row height, so the height is recomputed first, and the quotes,
        // the deals buttons, the cluster height, the background and the foreground are then
        // rebuilt from it.
        if (a.PropertyName == nameof(TradeApp.Models.Configuration.App.DOMConfig.RowPadding))
        {
            UpdateQuoteElementHeight();
            ProgramCore.BusService.SendMessage(this, this, new RefreshQuotesMessage());
            NeedUpdateDealsElements = true;

            var da = OwnerWindow?.DealsArea;
            da?.UpdateVolumeButtons();
            da?.UpdateControlButtons();
            OwnerWindow?.ClustersArea?.UpdateClusterHeight();
            OwnerWindow?.UpdateBackground();
            OwnerWindow?.UpdateForeground(false);
            return;
        }

        // The exchange icon changes only the tab, so only its binding and title are refreshed.
        if (a.PropertyName == nameof(TradeApp.Models.Configuration.App.DOMConfig.ShowExchangeIconInTab))
        {
            this.RaisePropertyChanged(nameof(ShowExchangeIconInTab));
            UpdateTabTitle();
            return;
        }

        // Order amounts in dollars affect only the quote rows, so this branch sends just the
        // quotes refresh.
        if (a.PropertyName == nameof(TradeApp.Models.Configuration.App.DOMConfig.OrdersInDollars))
        {
            ProgramCore.BusService.SendMessage(this, this, new RefreshQuotesMessage());
            return;
        }

        if (a.PropertyName == nameof(TradeApp.Models.Configuration.App.DOMConfig.ShowLeverages))
        {
            UpdateMiddle();
            return;
        }

        // The market-data ping is drawn among the control buttons, so those are rebuilt and the
        // foreground is redrawn without a background pass.
        if (a.PropertyName == nameof(TradeApp.Models.Configuration.App.DOMConfig.ShowMarketDataPing))
        {
            OwnerWindow?.DealsArea?.UpdateControlButtons();
            OwnerWindow?.UpdateForeground(false);
            return;
        }

        // The ADL indicator is handled only for futures symbols; for other symbol types this
        // change falls through and does nothing.
        if (a.PropertyName == nameof(TradeApp.Models.Configuration.App.DOMConfig.ShowAdlIndicator) && Symbol?.Type == SymbolType.Future)
        {
            UpdateMiddle();
            return;
        }
    }

    /// <summary>
    /// The row height is the price font's cap height plus the row padding above and below, with a
    /// floor of 2, rounded half to even; e.g. a cap height of 9.3 with a padding of 4 gives 17.3,
    /// stored as 17. QuotePriceFontMeasure must already exist, so UpdateFont has to run first.
    /// </summary>
    private void UpdateQuoteElementHeight()
    {
        QuoteElementHeight = (int)Math.Round(Math.Max(2, QuotePriceFontMeasure.FontMetrics.CapHeight + 2 * ProgramCore.ConfigManager.DOM.RowPadding), MidpointRounding.ToEven);
        OwnerWindow?.QuotesArea?.OnUpdateSettingsFont(true);
        OwnerWindow?.DensityLifetimeArea?.OnUpdateSettingsFont();
        OwnerWindow?.DealsArea?.OnUpdateSettingsFont();
        OwnerWindow?.ClustersArea?.OnUpdateSettingsFont();
    }

    private void ExchangeOnUserConnectionsUpdated(object? sender, UserConnectionsUpdatedEventArgs a)
    {
        // Only added and removed connections are acted on; any other change type is ignored.
        switch (a.ChangingType)
        {
            case CollectionChangesType.Added:
                AssetOrConnectionOnAdded(a);
                break;

            case CollectionChangesType.Removed:
                AssetOrConnectionOnRemoved(a);
                break;
        }
    }

    /// <summary>
    /// Ignored when a connection is already active or no symbol is set. A connection on the
    /// symbol's own exchange becomes active directly. A connection on a Braroro exchange built on
    /// the symbol's root exchange moves the symbol to the Braroro instance of the same name and
    /// type. This happens only if the root exchange has connections.
    /// </summary>
    private void AssetOrConnectionOnAdded(UserConnectionsUpdatedEventArgs a)
    {
        if (ActiveConnection is not null)
            return;

        // Symbol is read once into a local, so the checks below all work on the same value.
        var symbol = Symbol;
        if (symbol is null)
            return;

        if (a.Sender.Type == symbol.Exchange)
        {
            ActiveConnection = a.Sender;
            OnActiveConnectionOrSymbolChanged();
            return;
        }

        var braroroExchange = TradingCore.ExchangeStorage[a.Sender.Type];
        if (braroroExchange.IsBraroro && braroroExchange.RootType == symbol.Exchange && TradingCore.ExchangeStorage[symbol.Exchange].UserConnections.HasConnections)
            Symbol = braroroExchange.SymbolStorage[symbol.Name, symbol.Type];
    }

    /// <summary>
    /// Reacts to a removed connection on the current symbol's exchange by moving to a default
    /// connection or, for a Braroro exchange left with no connections, back to the root exchange's
    /// symbol.
    /// </summary>
    private void AssetOrConnectionOnRemoved(UserConnectionsUpdatedEventArgs a)
    {
        // Removals on other exchanges are ignored, and so is every removal while no symbol is set,
        // because the comparison with a null exchange never matches.
        if (a.Sender.Type != Symbol?.Exchange)
            return;

        var symbol = Symbol;
        if (symbol is null)
            return;

        // While a connection is active, only the removal of that same connection is acted on; with
        // none active, any removal on the symbol's exchange goes on.
        if (ActiveConnection is not null && a.Sender != ActiveConnection)
            return;

        var exchange = TradingCore.ExchangeStorage[a.Sender.Type];

        // A Braroro exchange left without connections sends the symbol back to its root exchange's
        // symbol and default connection. No explicit change notification is sent on this path.
        if (exchange.IsBraroro && !exchange.UserConnections.HasConnections)
        {
            exchange = TradingCore.ExchangeStorage[exchange.RootType];
            Symbol = exchange.SymbolStorage[symbol.Name, symbol.Type];
            ActiveConnection = exchange.DefaultExchangeUserConnection;
        }
        else
        {
            // Otherwise the exchange's default connection takes over, and the connection-or-symbol
            // handling runs again.
            ActiveConnection = exchange.DefaultExchangeUserConnection;
            OnActiveConnectionOrSymbolChanged();
        }
    }

    /// <summary>
    /// The number of decimals shown is the symbol's tick decimals minus the trailing zeros of
    /// RenderScalePrice, and never below zero. For example, 4 tick decimals with a scale of 100
    /// give 2, and a scale of 25 gives 4.
    /// </summary>
    private void UpdateRenderScaleAccuracy()
    {
        if (Symbol is null)
        {
            RenderScaleAccuracy = 0;
            return;
        }

        var temp = RenderScalePrice;
        // A scale of 1 keeps the full tick precision.
        if (temp is 1)
        {
            RenderScaleAccuracy = Symbol.TickSizeCount;
            return;
        }

        var zeroCount = 0;
        // The temp > 0 guard stops the loop on a scale of 0, which would otherwise divide forever
        // since 0 % 10 is 0; such a scale keeps the full tick precision.
        while (temp > 0 && temp % 10 == 0)
        {
            temp /= 10;
            zeroCount++;
        }

        RenderScaleAccuracy = (byte)Math.Max(0, Symbol.TickSizeCount - zeroCount);
    }

    private void UpdatePriceChangesTabColor()
    {
        // A negative change gives the red brush, a positive one the green brush, and zero or no
        // value the neutral text brush.
        ChangePercentBrush = (ChangePercent is null ? 0 : Math.Sign(ChangePercent.Value)) switch
        {
            -1 => ColorsUtility.GetBrush("text_red_brush"),
            1 => ColorsUtility.GetBrush("text_green_brush"),
            _ => ColorsUtility.GetBrush("text_01_brush"),
        };
    }

    /// <summary>
    /// IsActiveWindow is updated, and the middle section redrawn, only when the active state really
    /// changes, so repeated events for the same window cost nothing.
    /// </summary>
    private void OnActiveWindowChanged(object sender, ActiveWindowChangedEventArgs a)
    {
        var value = a.ActiveWindow == this;
        if (IsActiveWindow != value)
        {
            IsActiveWindow = value;
            UpdateMiddle();
        }
    }

    /// <summary>
    /// A nick change re-runs the connection-or-symbol handling and then rebuilds the volume
    /// buttons.
    /// </summary>
    private void DomViewModel_OnNickChanged(object? sender, string a)
    {
        OnActiveConnectionOrSymbolChanged();
        OwnerWindow?.DealsArea?.UpdateVolumeButtons();
    }

    #region UpdateTimeFrame

    /// <summary>
    /// Hotkeys are turned off while the time-frame popup is open. The sender must be a
    /// ContextMenuWindow whose panel holds a DOMTimeFramePopup; otherwise the cast or the
    /// OnPopupOpen call throws.
    /// </summary>
    private void OnTfContextMenuOpened(object? sender, EventArgs a)
    {
        _hotkeysDisabledByPopup = true;

        ProgramCore.HotKeysManager.SetState(false, "DOM.TimeFrame.Activation");

        var popup = (DOMTimeFramePopup)((ContextMenuWindow)sender!).ControlsPanel.Children.FirstOrDefault(x => x is DOMTimeFramePopup)!;
        popup.OnPopupOpen();
    }

    /// <summary>
    /// Closing unhooks both handlers from the window, so a later reopen of that window does not
    /// call back into this view model, and then turns hotkeys back on before clearing the flag.
    /// </summary>
    private void OnTfContextMenuOnClosing(object? sender, RoutedEventArgs a)
    {
        var window = sender as ContextMenuWindow;
        window!.OnHide -= OnTfContextMenuOnClosing;
        window!.Opened -= OnTfContextMenuOpened;

        ProgramCore.HotKeysManager.SetState(true, "DOM.TimeFrame.Deactivation");

        _hotkeysDisabledByPopup = false;
    }

    #endregion

    #region UpdateScale

    /// <summary>
    /// Works like the time-frame handler, but looks for a DOMScalePopup in the window's panel and
    /// uses the scale activation key for the hotkey state.
    /// </summary>
    private void OnScaleContextMenuOpened(object? sender, EventArgs a)
    {
        _hotkeysDisabledByPopup = true;

        ProgramCore.HotKeysManager.SetState(false, "DOM.Scale.Activation");

        var popup = (DOMScalePopup)((ContextMenuWindow)sender!).ControlsPanel.Children.FirstOrDefault(x => x is DOMScalePopup)!;
        popup.OnPopupOpen();
    }
    #endregion
}
