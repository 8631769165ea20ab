/*
 * Keeps part of a DOM view model's trading state and drawing defaults up to date. It fills the
 * DOM's trading settings from exchange defaults unless the user has set them locally. It captures
 * the price and volume under the cursor for a team alert, then sends that alert and clears the
 * captured values. It shows the density-lifetime overlay from a hotkey and matches its labels to
 * visible quote rows, sums order-book liquidity over a price range under the book lock, and turns
 * mouse clicks into limit orders. It also builds the shared theme default VisualSettings from the
 * theme resources of a given variant.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Controls.Render;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Render;
using TradeApp.Models.Notification;
using Braroro.Enums;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Messages;
using TradeApp.Models.TradingSystem.BraroroLK;
using TradeApp.Models.TradingSystem.BraroroLK.Teams;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Windows.DOM;
using TradeApp.Windows.DOM.Elements.Deals;
using TradeApp.Windows.DOM.Elements.Quotes;
using Braroro.Utils;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class DomViewModel : RenderContextBase, IAssetListener, IWindowViewModel, IBusSender, IRenderObjectModel, IHasConnection, IBusListener, IDockTabProvider, ILinkListener, ILinkSender, ISymbolsSelector, ITickListener, IOrderBookListener, IOrderListener, IPositionListener, IBannedStatusListener, IBatchTickersListener, IFundingInfoListener, IMarkPriceListener, IAuctionInfoListener, IPropBraroroPortfolioListener
{
    #region Packets
    /// <summary>
    /// Copies exchange-level AutoStop, AutoTake, trigger-slippage and stop-slippage values into the
    /// DOM's trading config, but only for groups whose "set locally" flag is false. It then stores
    /// a clone of the user settings under the symbol's hash key. If all four groups are set
    /// locally, it returns before saving anything.
    /// </summary>
    internal void UpdateTradingSettingsFromGlobal()
    {
        // Reads Symbol once, so the null check and every later use refer to the same value.
        var symbol = Symbol;
        if (symbol == null) return;

        var tradingConfig = UserSettings.TradingConfig;
        // Each flag is the inverse of its "set locally" marker, so true means the group still
        // follows the exchange and should be refreshed.
        bool needAutoStop = !tradingConfig.IsAutoStopSetLocally;
        bool needAutoTake = !tradingConfig.IsAutoTakeSetLocally;
        bool needTriggerSlippage = !tradingConfig.TriggerOrderSlippageIsSetLocally;
        bool needStopSlippage = !tradingConfig.StopOrderSlippageIsSetLocally;

        // When every group is user-owned there is nothing to copy, and the stored per-symbol
        // settings are left as they were.
        if (!needAutoStop && !needAutoTake && !needTriggerSlippage && !needStopSlippage) return;

        var exchange = TradingCore.ExchangeStorage.GetTradingConfig(symbol.Exchange);
        // Only SymbolType.Spot uses SpotSettings; any other symbol type falls through to
        // FuturesSettings.
        var tradingSettings = symbol.Type == SymbolType.Spot ? exchange.SpotSettings : exchange.FuturesSettings;

        if (needAutoStop)
        {
            tradingConfig.AutoStop = tradingSettings.AutoStop;
            tradingConfig.AutoStopMode = tradingSettings.AutoStopMode;
            // The flag stays false, so the next call overwrites this group from the exchange
            // settings again.
            tradingConfig.IsAutoStopSetLocally = false;
        }
        if (needAutoTake)
        {
            tradingConfig.AutoTake = tradingSettings.AutoTake;
            tradingConfig.AutoTakeMode = tradingSettings.AutoTakeMode;
            tradingConfig.IsAutoTakeSetLocally = false;
        }
        // Trigger and stop slippage each copy both their mode and their amount, so the pair always
        // comes from the same exchange settings object.
        if (needTriggerSlippage)
        {
            tradingConfig.TriggerOrderSlippageMode = tradingSettings.TriggerSlippageMode;
            tradingConfig.TriggerOrderSlippage = tradingSettings.TriggerSlippage;
            tradingConfig.TriggerOrderSlippageIsSetLocally = false;
        }
        if (needStopSlippage)
        {
            tradingConfig.StopOrderSlippageMode = tradingSettings.StopSlippageMode;
            tradingConfig.StopOrderSlippage = tradingSettings.StopSlippage;
            tradingConfig.StopOrderSlippageIsSetLocally = false;
        }

        // The same hash value is used as the dictionary key and, as invariant-culture text, as the
        // argument to Clone, so the two stay consistent for a given symbol.
        var symbolKey = symbol.GetHashCode();
        DOMUserConfig.AddOrUpdateSettings(symbolKey, UserSettings.Clone(symbolKey.ToString(CultureInfo.InvariantCulture)), true);
    }

    /// <summary>
    /// Captures the price under the cursor and the resting volume at that price as the pending
    /// team-alert values, and returns whether the capture succeeded. Bids are checked first, and
    /// Asks only when there is no bid entry at that price. For example, at price 105 with no bid
    /// entry and an ask volume of 30, the alert volume becomes 30. If neither side has the price,
    /// the volume is 0, both values are reset to -1 and the method returns false.
    /// </summary>
    internal bool PrepareTeamAlertPriceVolume()
    {
        // The != true comparison treats a missing window, a missing quotes area, or a cursor
        // outside the quotes as "not on quotes".
        if (OwnerWindow?.QuotesArea?.CursorOnQuotes != true)
            return false;

        CurrentPriceAlert = CurrentPrice;
        CurrentVolumeAlert = Bids.TryGetValue(CurrentPrice, out var bidRange)
            ? bidRange.Volume
            : Asks.TryGetValue(CurrentPrice, out var askRange)
                ? askRange.Volume
                : 0;

        // A zero price or zero volume does not count as a usable alert target. Resetting both to
        // -1 matches the > 0 check in SendTeamAlert, which then sends zeros instead of stale
        // values.
        if (CurrentPriceAlert == 0 || CurrentVolumeAlert == 0)
        {
            CurrentPriceAlert = -1L;
            CurrentVolumeAlert = -1L;
            return false;
        }

        // The background is redrawn only after a successful capture.
        OwnerWindow?.UpdateBackground();
        return true;
    }

    /// <summary>
    /// Builds and dispatches a team alert from the template, the optional team id, and any price
    /// and volume captured by PrepareTeamAlertPriceVolume. Stored raw values are converted through
    /// the Symbol. When the dollar setting is on, the volume is real quantity times real price; for
    /// example, a quantity of 2 at a price of 50 sends 100.
    /// </summary>
    internal void SendTeamAlert(BraroroTeamAlertTemplate alertTemplate, string? teamUid = null)
    {
        if (Symbol == null) return;

        // The dollar setting is read once, so the converted volume and the IsDollars flag sent
        // with the alert always agree.
        var isDollars = UserSettings.GeneralConfig.EffectiveVolumeInDollars;
        decimal priceInMoney = 0;
        decimal volToSend = 0;
        // Without a prepared price and volume, both stay 0 and the alert is sent without a price
        // level.
        if (CurrentPriceAlert > 0 && CurrentVolumeAlert > 0)
        {
            priceInMoney = Symbol.GetRealPrice(CurrentPriceAlert);
            volToSend = isDollars
                ? Symbol.GetRealQuantity(CurrentVolumeAlert) * priceInMoney
                : Symbol.GetRealQuantity(CurrentVolumeAlert);
        }

        BraroroTeamAlertOptions alertOptions = new(
            AlertTemplate: alertTemplate,
            TeamUid: teamUid,
            Symbol: Symbol,
            Price: priceInMoney,
            Volume: volToSend,
            IsDollars: isDollars);
        // The captured values are cleared before dispatch, so a later alert cannot reuse this
        // price and volume.
        CurrentPriceAlert = -1L;
        CurrentVolumeAlert = -1L;
        // The send runs on the thread pool and the caller does not wait for it.
        Task.Run(() => TradingCore.BraroroLK.BraroroTeams.Send(alertOptions)).ConfigureAwait(false);
    }

    /// <summary>
    /// Handles press and release of the density-lifetime hotkey. Release only clears inactive
    /// markers and does not hide the overlay. A press while the overlay is already visible does
    /// nothing. Otherwise it shows the overlay, bumps the render version so cached drawing is
    /// refreshed, and restarts the auto-hide timer.
    /// </summary>
    internal void SetDensityLifetimeHotkeyState(bool isPressed)
    {
        if (!isPressed)
        {
            ClearInactiveDensityLifetimeMarkers();
            return;
        }

        if (IsDensityLifetimeVisible)
            return;

        IsDensityLifetimeVisible = true;
        IncrementDensityLifetimeRenderVersion();
        // Cancelling before disposing makes a pending hide delay see cancellation, so an older
        // timer cannot hide the overlay early. A new source is needed because a cancelled one
        // cannot be reused.
        _densityLifetimeHideCancellation?.Cancel();
        _densityLifetimeHideCancellation?.Dispose();
        _densityLifetimeHideCancellation = new CancellationTokenSource();
        // The hide task is started without awaiting it and is tied to the new token only.
        _ = HideDensityLifetimeOverlayAfterDelay(_densityLifetimeHideCancellation.Token);
        UpdateBackground();
    }

    /// <summary>
    /// Maps each visible quote row that has a density-lifetime item to that item's label text. The
    /// keys are the indices returned by TryGetQuotePriceIndex. If the overlay is hidden, or there
    /// are no items or no visible rows, it returns an empty dictionary.
    /// </summary>
    internal IReadOnlyDictionary<long, string> GetDensityLifetimeTexts(VisibleQuotes quoteRenderElements)
    {
        if (!IsDensityLifetimeVisible || GetDensityLifetimeItems().Count == 0 || quoteRenderElements.Count == 0)
            return new Dictionary<long, string>();

        Dictionary<long, DensityLifetimeItem> attachedItems = [];

        foreach (var item in GetDensityLifetimeItems())
        {
            // When several items land on the same row, the one with the smallest notional value
            // wins. For example, items worth 5000 and 3000 at one row leave the 3000 item's text.
            if (TryGetQuotePriceIndex(item.Price, quoteRenderElements, out var index) &&
                (!attachedItems.TryGetValue(index, out var currentItem) || item.GetNotionalValue() < currentItem.GetNotionalValue()))
            {
                attachedItems[index] = item;
            }
        }

        // Items may exist while none falls inside the visible rows, so this case also returns an
        // empty result.
        if (attachedItems.Count == 0)
            return new Dictionary<long, string>();

        Dictionary<long, string> result = new(attachedItems.Count);
        foreach (var (price, item) in attachedItems)
            result[price] = item.Text;

        return result;
    }

    /// <summary>
    /// Sums bid and ask volume whose price lies in the inclusive range [minPrice, maxPrice].
    /// isDollars chooses the money-valued fields, and isCrossed chooses the cross-visible fields.
    /// For example, with min 100 and max 102, a bid of 5 at 101 and an ask of 7 at 102 give 12 when
    /// both flags are false. When minPrice is greater than maxPrice, the result is 0.
    /// </summary>
    internal Int128 GetLiquidityInRange(long minPrice, long maxPrice, bool isDollars, bool isCrossed)
    {
        // Int128 is used so that adding up many large volumes is unlikely to overflow.
        Int128 result = 0;
        // The lock is held across the enumeration of both sides, so bids and asks are read
        // together under OrderBookSyncRoot.
        lock (OrderBookSyncRoot)
        {
            foreach (var bid in Bids)
            {
                if (bid.Key < minPrice || bid.Key > maxPrice) continue;
                result += isDollars
                    ? isCrossed ? bid.Value.CrossVisibleVolumeVoluneInMoney : bid.Value.VolumeVoluneInMoney
                    : isCrossed ? bid.Value.CrossVisibleVolume : bid.Value.Volume;
            }

            foreach (var ask in Asks)
            {
                if (ask.Key < minPrice || ask.Key > maxPrice) continue;
                result += isDollars
                    ? isCrossed ? ask.Value.CrossVisibleVolumeVoluneInMoney : ask.Value.VolumeVoluneInMoney
                    : isCrossed ? ask.Value.CrossVisibleVolume : ask.Value.Volume;
            }
        }

        return result;
    }

    /// <summary>
    /// Turns a mouse click at CurrentPrice into a limit order, where the left button buys and the
    /// right button sells. The second argument passed to BuyByLimit or SellByLimit is false only
    /// when the clicked row is on the order's own side (bid for a buy, ask for a sell). In every
    /// other case it is true. The operation scope records the button and is disposed when the
    /// method returns.
    /// </summary>
    internal void PlaceMouseStopOrder(bool isLeftButton)
    {
        using var operationScope = RecordOperation(nameof(PlaceMouseStopOrder), FormattableStringFactory.Create("isLeftButton={0}", isLeftButton));

        var symbol = Symbol;
        if (symbol == null)
        {
            // Each early exit records a result code in the current operation scope before
            // returning.
            SetOperationResult("NoSymbol");
            return;
        }

        var price = CurrentPrice;
        var quoteType = GetQuoteType(symbol, price);
        // Clicks inside the spread are rejected, so no order is placed between the best bid and
        // the best ask.
        if (quoteType == QuoteType.Spread)
        {
            SetOperationResult("ClickInsideSpread");
            return;
        }

        if (isLeftButton)
        {
            if (quoteType == QuoteType.Bid)
            {
                BuyByLimit(false, false);
                return;
            }

            BuyByLimit(false, true);
            return;
        }

        if (quoteType == QuoteType.Ask)
        {
            SellByLimit(false, false);
            return;
        }

        SellByLimit(false, true);
    }

    /// <summary>
    /// Formats the message with the invariant culture and writes it to the log. Any exception from
    /// formatting or logging is caught and dropped.
    /// </summary>
    private static void SafeLog(AppNotification category, FormattableString message)
    {
        try
        {
            var text = FormattableString.Invariant(message);
            LogManager.Logging(category, text);
        }
        catch (Exception)
        {
            // Логирование отладки не должно влиять на торговую логику DOM.
        }
    }

    /// <summary>
    /// Rounds a non-negative raw price up to the next multiple of contract. For example, 1005 with
    /// contract 10 has remainder 5 and becomes 1010, while 1000 is returned unchanged. A contract
    /// of zero makes the % operator throw DivideByZeroException.
    /// </summary>
    private static long RoundUpToContract(long rawPrice, long contract)
    {
        var remainder = rawPrice % contract;
        return remainder == 0 ? rawPrice : rawPrice + (contract - remainder);
    }

    /// <summary>
    /// Formats a remaining time as total hours and minutes, dropping seconds. A negative span shows
    /// as 00:00. Hours are not wrapped at 24, so 1 day 2 h 5 min 40 s shows as 26:05, and 100 hours
    /// prints as 100:00.
    /// </summary>
    private static string FormatDensityLifetimeTimeLeft(TimeSpan timeLeft)
    {
        if (timeLeft < TimeSpan.Zero)
            timeLeft = TimeSpan.Zero;

        var hours = (int)Math.Floor(timeLeft.TotalHours);
        return string.Create(CultureInfo.InvariantCulture, $"{hours:00}:{timeLeft.Minutes:00}");
    }

    /// <summary>
    /// Returns the minimum full price in USD for the density-lifetime feature from the symbol-type
    /// settings of the symbol's exchange. It returns null when those settings are not a
    /// DOMExchangeBySymbolTypeConfig, which includes null.
    /// </summary>
    private static decimal? GetDensityLifetimeMinFullPriceInUsdFromSymbolType(Symbol symbol) =>
        TradingCore.ExchangeStorage.GetDOMConfig(symbol.Exchange).GetSymbolTypeSettings(symbol) is DOMExchangeBySymbolTypeConfig settings
            ? settings.DensityLifetimeMinFullPriceInUSD
            : null;

    /// <summary>
    /// Replaces the static DefaultSettings with a VisualSettings built from theme resources for the
    /// given variant. MemberNotNull tells the compiler that DefaultSettings is set when the method
    /// returns. The results of TryGetResource are not checked, so each key must exist for the
    /// variant and hold the type it is cast to below. A missing value behind a (Color) cast would
    /// make the unboxing throw.
    /// </summary>
    [MemberNotNull(nameof(DefaultSettings))]
    private static void ApplyThemeSpecificDefaults(DOMThemeType themeType, ThemeVariant variant, IThemeVariantProvider context)
    {
        // Keys ending in _brush are later cast to SolidColorBrush, and the others to Color, so a
        // brush key and its plain colour key are separate resources.
        context.TryGetResource("main_bg_brush", variant, out var mainBgBrush);
        context.TryGetResource("popup_bg_2_brush", variant, out var themeBackground2Brush);
        context.TryGetResource("dropdown_bg_brush", variant, out var themeBackground3Brush);
        context.TryGetResource("main_header_bg_brush", variant, out var mainHeaderBgBrush);
        context.TryGetResource("secondary_button_bg_brush", variant, out var buttonBackgroundBrush);
        context.TryGetResource("secondary_button_hover_bg_brush", variant, out var secondaryButtonHoverBgBrush);
        context.TryGetResource("alpha_3_brush", variant, out var alpha3Brush);
        context.TryGetResource("divider_border_brush", variant, out var dividerBorderBrush);
        context.TryGetResource("text_02_brush", variant, out var text02Brush);
        context.TryGetResource("divider_border", variant, out var dividerBorderColor);
        context.TryGetResource("alpha_3", variant, out var alpha3Color);
        context.TryGetResource("icon_1", variant, out var icon1Color);
        context.TryGetResource("icon_2", variant, out var icon2Color);
        context.TryGetResource("DOMBackground", variant, out var areaColor);
        context.TryGetResource("dropdown_bg", variant, out var background3Bg);
        context.TryGetResource("main_header_bg", variant, out var mainHeaderBackground);
        context.TryGetResource("QuotesBidBackground", variant, out var quotesBidBackground);
        context.TryGetResource("QuotesAskBackground", variant, out var quotesAskBackground);
        context.TryGetResource("QuotesSpreadBackground", variant, out var quotesSpreadBackground);
        context.TryGetResource("VolumeButtonBackground", variant, out var volunmeBtnBackground);
        context.TryGetResource("ActiveVolumeButtonBackground", variant, out var activeVolunmeBtnBackground);
        context.TryGetResource("OrderVolumeBackground", variant, out var orderVolumeBackground);
        // alpha_3 is looked up a second time into its own variable, which feeds
        // HoveredControlButtonBackgroundColor, while the first lookup feeds the focused and
        // hovered volume-button colours.
        context.TryGetResource("alpha_3", variant, out var hoveredControlButtonBackgroundColor);
        context.TryGetResource("BestBidColor", variant, out var quotesBestBidBackColor);
        context.TryGetResource("BestAskColor", variant, out var quotesBestAskBackColor);
        context.TryGetResource("PriceForeground", variant, out var priceFontColor);
        context.TryGetResource("VolumeForeground", variant, out var volumeFontColor);
        context.TryGetResource("OrderVolumeForeground", variant, out var orderVolumeFontColor);
        context.TryGetResource("text_01", variant, out var text01);
        context.TryGetResource("text_03", variant, out var text03);
        context.TryGetResource("VolumeButtonForeground", variant, out var volumeBtnColor);
        context.TryGetResource("ActiveVolumeButtonForeground", variant, out var activeVolunmeBtnColor);
        context.TryGetResource("DealsForeground", variant, out var dealsForeground);
        context.TryGetResource("ClusterForeground", variant, out var clusterFontColor);
        context.TryGetResource("TradeLabelForeground", variant, out var tradeForegroundColor);
        context.TryGetResource("PNLForeground", variant, out var PNLForegroundColor);
        context.TryGetResource("TradeLabelBackground", variant, out var tradeBackgroundColor);
        context.TryGetResource("QuotesMarkerBackColor", variant, out var quotesMarkerBackColor);
        context.TryGetResource("icon_1", variant, out var icon1_1);
        context.TryGetResource("StopOrderColor", variant, out var stopOrderColor);
        context.TryGetResource("TPOrderColor", variant, out var takerOrderColor);
        context.TryGetResource("SLOrderColor", variant, out var slOrderColor);
        context.TryGetResource("LimitOrderColor", variant, out var limitOrderColor);
        context.TryGetResource("QuotesStopSecondBackColor", variant, out var quotesStopSecondBackColor);
        context.TryGetResource("QuotesTPSecondBackColor", variant, out var quotesTPSecondBackColor);
        context.TryGetResource("QuotesSLSecondBackColor", variant, out var quotesSLSecondBackColor);
        context.TryGetResource("BuyDealsBorderColor", variant, out var buyDealBorderColor);
        context.TryGetResource("SellDealsBorderColor", variant, out var sellDealBorderColor);
        context.TryGetResource("LineDealColor", variant, out var lineDealColor);
        context.TryGetResource("RulerForeground", variant, out var rulerForeground);
        context.TryGetResource("RulerBackground", variant, out var rulerBackground);
        context.TryGetResource("VolumeColor", variant, out var quotesBidVolumeColor);
        context.TryGetResource("AsksColor", variant, out var quotesScaleAskBackColor);
        context.TryGetResource("BidsColor", variant, out var quotesScaleBidBackColor);
        context.TryGetResource("LargeVolume2Color", variant, out var quotesAskLargeVolumeColor);
        context.TryGetResource("LargeVolume1Color", variant, out var quotesAskMediumVolumeColor);
        context.TryGetResource("CursorMarker", variant, out var quotesHoverColor);
        context.TryGetResource("ClustersVolumeColor", variant, out var clustersColor);
        context.TryGetResource("GridLinesColor", variant, out var gridLinesColor);
        context.TryGetResource("ClusterAreaBorderColor", variant, out var clusterAreaBorderColor);
        context.TryGetResource("ClustersDeltaPositiveColor", variant, out var clusterBidBackColor);
        context.TryGetResource("ClustersDeltaNegativeColor", variant, out var clusterAskBackColor);
        context.TryGetResource("ClusterMaximumColor", variant, out var clusterHighlightColor);
        context.TryGetResource("QuotesPositiveChangesColor", variant, out var quotesPositiveChangesColor);
        context.TryGetResource("QuotesNegativeChangesColor", variant, out var quotesNegativeChangesColor);
        context.TryGetResource("NegativePNLBackground", variant, out var negativePNLBackground);
        context.TryGetResource("PositivePNLBackground", variant, out var positivePNLBackground);
        context.TryGetResource("NegativeBalanceBackground", variant, out var negativeBalanceBackground);
        context.TryGetResource("PositiveBalanceBackground", variant, out var positiveBalanceBackground);
        context.TryGetResource("BalanceForeground", variant, out var balanceForeground);
        context.TryGetResource("order_green_bg", variant, out var orderGreenBg);
        context.TryGetResource("order_red_bg", variant, out var orderRedBg);
        context.TryGetResource("order_yellow_bg", variant, out var orderYellowBg);
        context.TryGetResource("AlertsTabBackground", variant, out var alertsTabBackground);
        // The three ping colours come from general good, yellow and red resources, and the yellow
        // one is reused for FundingLevelColor.
        context.TryGetResource("ping_good_bg", variant, out var mdPingGood);
        context.TryGetResource("yellow", variant, out var mdPingAverage);
        context.TryGetResource("red", variant, out var mdPingBad);
        context.TryGetResource("BuyDealsBackground", variant, out var aggressiveBuyColor);
        context.TryGetResource("SellDealsBackground", variant, out var aggressiveSellColor);
        context.TryGetResource("stakan_more_orders_long", variant, out var longMoreOrdersBackground);
        context.TryGetResource("stakan_more_orders_short", variant, out var shortMoreOrdersBackground);
        context.TryGetResource("stakan_more_orders_text", variant, out var moreOrdersForeground);
        context.TryGetResource("green", variant, out var alertSendIcon);

        // The ruler colour is unboxed once so the hover colour can reuse its RGB with alpha 191,
        // about 75% opacity.
        var rulerBaseColor = (Color)rulerBackground;
        // Several settings share one resource. The area colour fills the area, density-lifetime
        // and cluster backgrounds. Bid and ask large and medium volume colours come from the same
        // two resources. One stop-order colour serves all buy and sell stop and trigger markers.
        // The parsed hex colours and the numeric paddings, margins, sizes and font size are fixed
        // and do not change with the theme.
        DefaultSettings = new VisualSettings
        {
            Title = themeType.GetDescription(),
            InterfaceTheme = themeType,
            MainBgBrush = (SolidColorBrush)mainBgBrush,
            ThemeBackground2Brush = (SolidColorBrush)themeBackground2Brush,
            Background3Bg = (Color)background3Bg,
            Background3BgBrush = (SolidColorBrush)themeBackground3Brush,
            MainHeaderBgBrush = (SolidColorBrush)mainHeaderBgBrush,
            ThemeBackgroundAlpha1Brush = (SolidColorBrush)buttonBackgroundBrush,
            ThemeBackgroundAlpha2Brush = (SolidColorBrush)secondaryButtonHoverBgBrush,
            ThemeBackgroundAlpha3Brush = (SolidColorBrush)alpha3Brush,
            DividerBorderBrush = (SolidColorBrush)dividerBorderBrush,
            Text02Brush = (SolidColorBrush)text02Brush,
            Icon1Color = (Color)icon1Color,
            Icon2Color = (Color)icon2Color,
            QuotesPositiveChangesColor = (Color)quotesPositiveChangesColor,
            QuotesNegativeChangesColor = (Color)quotesNegativeChangesColor,
            VolumeButtonFontColor = (Color)volumeBtnColor,
            VolumeButtonActiveFontColor = (Color)activeVolunmeBtnColor,
            VolumeButtonBackgroundColor = (Color)volunmeBtnBackground,
            FocusedVolumeButtonBackgroundColor = (Color)activeVolunmeBtnBackground,
            HoveredVolumeButtonBackgroundColor = (Color)alpha3Color,
            PositivePNLBackground = (Color)positivePNLBackground,
            NegativePNLBackground = (Color)negativePNLBackground,
            PositionsHeaderForegroundColor = (Color)PNLForegroundColor,
            PositiveBalanceBackground = (Color)positiveBalanceBackground,
            NegativeBalanceBackground = (Color)negativeBalanceBackground,
            BalanceForegroundColor = (Color)balanceForeground,
            MarketDataPingForeground = (Color)text01,
            MarkPriceDeltaTextColor = (Color)text01,
            AdlRisk1Color = Color.Parse("#5EBC3F"),
            AdlRisk2Color = Color.Parse("#E65D3F"),
            AdlEmptyScaleColor = Color.Parse("#FF808080"),
            AuctionPriceBackColor = Color.Parse("#FFFFBE00"),
            VolumeButtonPaddingX = 8,
            VolumeButtonPaddingY = 2,
            VolumeButtonMarginX = 4,
            VolumeButtonMarginY = 1,
            VolumeButtonRoundX = 2,
            VolumeButtonRoundY = 2,
            Text03ForeCcolor = (Color)text03,
            ControlButtonFontColor = (Color)text01,
            ControlButtonActiveFontColor = (Color)text01,
            ControlButtonBackgroundColor = (Color)background3Bg,
            FocusedControlButtonBackgroundColor = (Color)alpha3Color,
            HoveredControlButtonBackgroundColor = (Color)hoveredControlButtonBackgroundColor,
            ControlButtonWidth = 38,
            ControlButtonHeight = 24,
            ControlButtonMarginX = 4,
            ControlButtonMarginY = 3,
            ControlButtonRound = 6,
            LeverageMaxPSMarginX = 3,
            LeverageButtonMarginX = 6,
            LeverageButtonMarginY = 6,
            TeamAlertsButtonMarginX = 6,
            TeamAlertsButtonMarginY = 6,
            AreaBackColor = (Color)areaColor,
            DensityLifetimeBackColor = (Color)areaColor,
            ClustersBackground = (Color)areaColor,
            AreaBorderColor = (Color)mainHeaderBackground,
            AreaBorderWidth = 1,
            AreaPaddingX = 0,
            AreaPaddingY = 1,
            QuotesScaleAskBackColor = (Color)quotesScaleAskBackColor,
            QuotesScaleBidBackColor = (Color)quotesScaleBidBackColor,
            QuoteBackColor = (Color)orderVolumeBackground,
            QuoteBorderColor = (Color)dividerBorderColor,
            QuotesBaseFontColor = (Color)text01,
            PriceFontColor = (Color)priceFontColor,
            VolumeFontColor = (Color)volumeFontColor,
            LargeVolume1FontColor = (Color)volumeFontColor,
            LargeVolume2FontColor = (Color)volumeFontColor,
            DensityLifetimeFontColor = (Color)text01,
            DealsFontColor = (Color)dealsForeground,
            OrderVolumeFontColor = (Color)orderVolumeFontColor,
            QuotesBestBidBackColor = (Color)quotesBestBidBackColor,
            QuotesBestAskBackColor = (Color)quotesBestAskBackColor,
            QuotesRulerForeColor = (Color)rulerForeground,
            QuotesRulerBackColor = rulerBaseColor,
            QuotesRulerHoverBackColor = Color.FromArgb(191, rulerBaseColor.R, rulerBaseColor.G, rulerBaseColor.B),
            QuotesBidLargeVolumeColor = (Color)quotesAskLargeVolumeColor,
            QuotesBidMediumVolumeColor = (Color)quotesAskMediumVolumeColor,
            QuotesBidVolumeColor = (Color)quotesBidVolumeColor,
            QuoteAskLargeVolumeColor = (Color)quotesAskLargeVolumeColor,
            QuoteAskMediumVolumeColor = (Color)quotesAskMediumVolumeColor,
            QuotesAskVolumeColor = (Color)quotesBidVolumeColor,
            QuoteBorderWidth = 1,
            QuoteFontSize = 10f,
            QuotePadding = 0,
            QuoteHoverColor = (Color)quotesHoverColor,
            ClusterHighlightColor = (Color)clusterHighlightColor,
            ClusterTimeFontColor = (Color)text01,
            ClusterFontColor = (Color)clusterFontColor,
            ClusterAreaBorderColor = (Color)clusterAreaBorderColor,
            TradeBackColor = (Color)tradeBackgroundColor,
            TradeForegroundColor = (Color)tradeForegroundColor,
            QuotesMarkerBackColor = (Color)quotesMarkerBackColor,
            QuotesSLMainBackColor = (Color)slOrderColor,
            QuotesLimitOrderBackColor = (Color)limitOrderColor,
            QuotesStopMainBackColor = (Color)stopOrderColor,
            QuotesBuyStopMainBackColor = (Color)stopOrderColor,
            QuotesSellStopMainBackColor = (Color)stopOrderColor,
            QuotesBuyTriggerMainBackColor = (Color)stopOrderColor,
            QuotesSellTriggerMainBackColor = (Color)stopOrderColor,
            QuotesTPMainBackColor = (Color)takerOrderColor,
            QuotesSLSecondBackColor = (Color)quotesSLSecondBackColor,
            QuotesStopSecondBackColor = (Color)quotesStopSecondBackColor,
            QuotesTPSecondBackColor = (Color)quotesTPSecondBackColor,
            QuotesSLMainForeColor = (Color)volumeFontColor,
            QuotesTPMainForeColor = (Color)volumeFontColor,
            BuyDealBorderColor = (Color)buyDealBorderColor,
            SellDealBorderColor = (Color)sellDealBorderColor,
            LineDealColor = (Color)lineDealColor,
            ClustersSumColor = (Color)clustersColor,
            ClusterBidBackColor = (Color)clusterBidBackColor,
            ClusterAskBackColor = (Color)clusterAskBackColor,
            AggressiveBuyColor = (Color)aggressiveBuyColor,
            AggressiveSellColor = (Color)aggressiveSellColor,
            SLIndicatorBackColor = (Color)orderRedBg,
            TPIndicatorBackColor = (Color)orderGreenBg,
            LimitIndicatorBackgroundColor = (Color)orderYellowBg,
            GridLinesColor = (Color)gridLinesColor,
            AlertsTabBackground = (Color)alertsTabBackground,
            GoodPingColor = (Color)mdPingGood,
            AveragePingColor = (Color)mdPingAverage,
            BadPingColor = (Color)mdPingBad,
            QuotesBidBackColor = (Color)quotesBidBackground,
            QuotesAskBackColor = (Color)quotesAskBackground,
            QuotesSpreadBackColor = (Color)quotesSpreadBackground,
            LongMoreOrdersBackground = (Color)longMoreOrdersBackground,
            ShortMoreOrdersBackground = (Color)shortMoreOrdersBackground,
            MoreOrdersForeground = (Color)moreOrdersForeground,
            FundingLevelColor = (Color)mdPingAverage,
            FundingTextColor = (Color)text01,
            AlertSendedIconColor = (Color)alertSendIcon
        };
    }
    #endregion
}
