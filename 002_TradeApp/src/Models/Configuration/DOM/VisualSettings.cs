/*
 * Holds a DOM theme's colors, sizes and spacing, and moves the theme to and from JSON through
 * SpanJson. Properties with DataMember carry their JSON key names, while IgnoreDataMember marks
 * brushes, layout numbers and secondary colors as left out of that name-based mapping. Four color
 * properties rebuild a matching SolidColorBrush in their setters, so color and brush stay in step.
 * Deserialize tries SpanJson first and then VisualSettingsCustomSerializer, and logs when both
 * fail. On success, NormalizeAfterDeserialize replaces transparent or unset colors with fallbacks.
 * Clone copies the whole in-memory state, including the unmapped members, into a new instance.
 */
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Notification;
using Avalonia;
using Avalonia.Media;
using SpanJson;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.Serialization;

namespace TradeApp.Models.Configuration.DOM
{
    /// <summary>
    /// SpanJson is pointed at VisualSettingsCustomSerializer for this type. The same class also
    /// supplies the TryDeserialize fallback that Deserialize uses when the primary parse yields
    /// nothing.
    /// </summary>
    [SpanJson.JsonCustomSerializerAttribute(typeof(VisualSettingsCustomSerializer))]
    public sealed class VisualSettings : ICloneable
    {
        /// <summary>
        /// These are fallback colors for the ADL scale and the auction price.
        /// NormalizeAfterDeserialize uses them for loaded values with zero alpha, and
        /// SetDefaultAdlColors uses them as well. The six-digit forms parse as fully opaque; in the
        /// eight-digit forms the first byte is alpha.
        /// </summary>
        internal const string DefaultAdlRisk1Color = "#5EBC3F";
        internal const string DefaultAdlRisk2Color = "#E65D3F";
        internal const string DefaultAdlEmptyScaleColor = "#FF808080";
        internal const string DefaultAuctionPriceBackColor = "#FFFFBE00";

        /// <summary>
        /// These are the price extreme defaults assigned in the constructor. Their leading alpha
        /// byte 0x80 (128 of 255) makes them about half transparent, unlike the opaque ADL defaults
        /// above.
        /// </summary>
        internal const string DefaultPriceMaxColor = "#80FF8000";
        internal const string DefaultPriceMinColor = "#808060FF";

        /// <summary>
        /// Holds ten ascending values in steps of seven, from 37 to 100. AggressiveColorsMatrix
        /// hands out this same array instance, so a write through it is seen by every later reader.
        /// </summary>
        private static readonly int[] aggressiveColorsMatrix = { 37, 44, 51, 58, 65, 72, 79, 86, 93, 100 };

        /// <summary>
        /// These are the backing fields for the four colors whose setters also build a brush. They
        /// start as default(Color), with every channel zero, and the equality guard in those
        /// setters compares against that starting value.
        /// </summary>
        private Color positivePNLColor;
        private Color negativePNLColor;
        private Color positiveBalanceBackgroundColor;
        private Color negativeBalanceBackgroundColor;

        /// <summary>
        /// Only Title, PositiveBalanceBackground, InterfaceTheme and the two price extreme colors
        /// get values here. Every other Color stays all-zero, and every brush except
        /// PositiveBalanceBackgroundBrush stays null until assigned. Going through the
        /// PositiveBalanceBackground setter is what creates that one brush.
        /// </summary>
        public VisualSettings()
        {
            Title = string.Empty;
            PositiveBalanceBackground = Color.Parse("#FF353549");
            InterfaceTheme = DOMThemeType.Obsidian;
            PriceMaxColor = Color.Parse(DefaultPriceMaxColor);
            PriceMinColor = Color.Parse(DefaultPriceMinColor);
        }

        public static int[] AggressiveColorsMatrix => aggressiveColorsMatrix;

        /// <summary>
        /// The DataMember Name is the key used when a property is mapped to JSON by name, and many
        /// keys differ from the property name (QuoteHoverColor uses CursorMarker, for example).
        /// Renaming a property keeps the JSON shape. Changing a Name changes the key, so JSON
        /// written under the old key no longer fills that property.
        /// </summary>
        [DataMember(Name = "Title")]
        public string Title { get; set; }

        [DataMember(Name = "CreationDate")]
        public DateTime CreationDate { get; set; }

        /// <summary>
        /// IgnoreDataMember members are left out of name-based JSON mapping, so Deserialize does
        /// not restore them. Clone does copy them. Brush properties hold references, so a clone
        /// shares these SolidColorBrush objects with its source.
        /// </summary>
        [IgnoreDataMember]
        public SolidColorBrush MainBgBrush { get; set; }

        [IgnoreDataMember]
        public SolidColorBrush ThemeBackground2Brush { get; set; }

        [IgnoreDataMember]
        public SolidColorBrush Background3BgBrush { get; set; }

        [IgnoreDataMember]
        public SolidColorBrush MainHeaderBgBrush { get; set; }

        /// <summary>
        /// This is the only nullable color, so it can hold no value at all. That is a state the
        /// zero-alpha checks used for the other colors cannot express.
        /// </summary>
        [IgnoreDataMember]
        public Color? Background3Bg { get; set; }

        [IgnoreDataMember]
        public SolidColorBrush ThemeBackgroundAlpha1Brush { get; set; }

        [IgnoreDataMember]
        public SolidColorBrush ThemeBackgroundAlpha2Brush { get; set; }

        [IgnoreDataMember]
        public SolidColorBrush ThemeBackgroundAlpha3Brush { get; set; }

        [IgnoreDataMember]
        public SolidColorBrush Text02Brush { get; set; }

        [IgnoreDataMember]
        public Color Icon1Color { get; set; }

        [IgnoreDataMember]
        public Color Icon2Color { get; set; }

        [IgnoreDataMember]
        public SolidColorBrush DividerBorderBrush { get; set; }

        [IgnoreDataMember]
        public Color QuotesBaseFontColor { get; set; }

        /// <summary>
        /// This starts at 0 on a new instance because the constructor does not set it, and the JSON
        /// mapping skips it.
        /// </summary>
        [IgnoreDataMember]
        public float QuoteFontSize { get; set; }

        [DataMember(Name = "PriceForeground")]
        public Color PriceFontColor { get; set; }

        [DataMember(Name = "VolumeForeground")]
        public Color VolumeFontColor { get; set; }

        [DataMember(Name = "LargeVolume1FontColor")]
        public Color LargeVolume1FontColor { get; set; }

        [DataMember(Name = "LargeVolume2FontColorLargeVolume2FontColor")]
        public Color LargeVolume2FontColor { get; set; }

        [DataMember(Name = "DensityLifetimeForeground")]
        public Color DensityLifetimeFontColor { get; set; }

        [DataMember(Name = "AdlRisk1Color")]
        public Color AdlRisk1Color { get; set; }

        [DataMember(Name = "AdlRisk2Color")]
        public Color AdlRisk2Color { get; set; }

        [DataMember(Name = "AdlEmptyScaleColor")]
        public Color AdlEmptyScaleColor { get; set; }

        [DataMember(Name = "AuctionPriceBackground")]
        public Color AuctionPriceBackColor { get; set; }

        [DataMember(Name = "OrderVolumeForeground")]
        public Color OrderVolumeFontColor { get; set; }

        [DataMember(Name = "CursorMarker")]
        public Color QuoteHoverColor { get; set; }

        [DataMember(Name = "BuyDealsBorderColor")]
        public Color BuyDealBorderColor { get; set; }

        [DataMember(Name = "LineDealColor")]
        public Color LineDealColor { get; set; }

        [DataMember(Name = "SellDealsBorderColor")]
        public Color SellDealBorderColor { get; set; }

        [DataMember(Name = "LimitOrderColor")]
        public Color QuotesLimitOrderBackColor { get; set; }

        [DataMember(Name = "StopOrderColor")]
        public Color QuotesStopMainBackColor { get; set; }

        [DataMember(Name = "BuyStopOrderColor")]
        public Color QuotesBuyStopMainBackColor { get; set; }

        [DataMember(Name = "SellStopOrderColor")]
        public Color QuotesSellStopMainBackColor { get; set; }

        [DataMember(Name = "BuyTriggerOrderColor")]
        public Color QuotesBuyTriggerMainBackColor { get; set; }

        [DataMember(Name = "SellTriggerOrderColor")]
        public Color QuotesSellTriggerMainBackColor { get; set; }

        [DataMember(Name = "SLOrderColor")]
        public Color QuotesSLMainBackColor { get; set; }

        [DataMember(Name = "TPOrderColor")]
        public Color QuotesTPMainBackColor { get; set; }

        [DataMember(Name = "SLOrderForeColor")]
        public Color QuotesSLMainForeColor { get; set; }

        [DataMember(Name = "TPOrderForeColor")]
        public Color QuotesTPMainForeColor { get; set; }

        /// <summary>
        /// The secondary order colors and the marker color exist only in memory. Clone copies them,
        /// but the JSON mapping skips them.
        /// </summary>
        [IgnoreDataMember]
        public Color QuotesStopSecondBackColor { get; set; }

        [IgnoreDataMember]
        public Color QuotesSLSecondBackColor { get; set; }

        [IgnoreDataMember]
        public Color QuotesTPSecondBackColor { get; set; }

        [IgnoreDataMember]
        public Color QuotesMarkerBackColor { get; set; }

        [IgnoreDataMember]
        public int QuoteBorderWidth { get; set; }

        [IgnoreDataMember]
        public int QuotePadding { get; set; }

        [IgnoreDataMember]
        public Color QuoteBorderColor { get; set; }

        [DataMember(Name = "OrderVolumeBackground")]
        public Color QuoteBackColor { get; set; }

        [DataMember(Name = "VolumeButtonBackground")]
        public Color VolumeButtonBackgroundColor { get; set; }

        [DataMember(Name = "ActiveVolumeButtonBackground")]
        public Color FocusedVolumeButtonBackgroundColor { get; set; }

        [IgnoreDataMember]
        public Color HoveredVolumeButtonBackgroundColor { get; set; }

        [DataMember(Name = "VolumeButtonForeground")]
        public Color VolumeButtonFontColor { get; set; }

        [DataMember(Name = "ActiveVolumeButtonForeground")]
        public Color VolumeButtonActiveFontColor { get; set; }

        /// <summary>
        /// Volume button margins, paddings and rounding are plain ints that start at 0 and are not
        /// mapped to JSON. Clone copies them.
        /// </summary>
        [IgnoreDataMember]
        public int VolumeButtonMarginX { get; set; }

        [IgnoreDataMember]
        public int VolumeButtonMarginY { get; set; }

        [IgnoreDataMember]
        public int VolumeButtonPaddingX { get; set; }

        [IgnoreDataMember]
        public int VolumeButtonPaddingY { get; set; }

        [IgnoreDataMember]
        public int VolumeButtonRoundX { get; set; }

        [IgnoreDataMember]
        public int VolumeButtonRoundY { get; set; }

        [DataMember(Name = "ControlButtonBackgroundColor")]
        public Color ControlButtonBackgroundColor { get; set; }

        [IgnoreDataMember]
        public Color FocusedControlButtonBackgroundColor { get; set; }

        [IgnoreDataMember]
        public Color HoveredControlButtonBackgroundColor { get; set; }

        [DataMember(Name = "ControlButtonFontColor")]
        public Color ControlButtonFontColor { get; set; }

        [IgnoreDataMember]
        public Color ControlButtonActiveFontColor { get; set; }

        [IgnoreDataMember]
        public Color Text03ForeCcolor { get; set; }

        [IgnoreDataMember]
        public int ControlButtonMarginX { get; set; }

        [IgnoreDataMember]
        public int ControlButtonMarginY { get; set; }

        [IgnoreDataMember]
        public int ControlButtonWidth { get; set; }

        [IgnoreDataMember]
        public int ControlButtonHeight { get; set; }

        [IgnoreDataMember]
        public int ControlButtonRound { get; set; }

        [IgnoreDataMember]
        public int LeverageButtonMarginX { get; set; }

        [IgnoreDataMember]
        public int LeverageMaxPSMarginX { get; set; }

        [IgnoreDataMember]
        public int LeverageButtonMarginY { get; set; }

        [IgnoreDataMember]
        public int TeamAlertsButtonMarginX { get; set; }

        [IgnoreDataMember]
        public int TeamAlertsButtonMarginY { get; set; }

        /// <summary>
        /// AreaBorderColor is in-memory only, while ClusterAreaBorderColor next to it is mapped to
        /// JSON.
        /// </summary>
        [IgnoreDataMember]
        public Color AreaBorderColor { get; set; }

        [DataMember(Name = "ClusterAreaBorderColor")]
        public Color ClusterAreaBorderColor { get; set; }

        /// <summary>
        /// AreaBackColor is the fallback for the quote bid, ask and spread backgrounds and for the
        /// density lifetime background in NormalizeAfterDeserialize. It is never checked itself, so
        /// a transparent AreaBackColor passes its transparency on to them.
        /// </summary>
        [DataMember(Name = "Background")]
        public Color AreaBackColor { get; set; }

        /// <summary>
        /// After Deserialize, this is replaced by AreaBackColor only when its alpha is exactly 0.
        /// Partial transparency is kept, unlike for the quote backgrounds.
        /// </summary>
        [DataMember(Name = "DensityLifetimeBackground")]
        public Color DensityLifetimeBackColor { get; set; }

        /// <summary>
        /// The bid, ask and spread backgrounds are fully opaque after Deserialize, because
        /// NormalizeAfterDeserialize replaces any alpha below 255 with AreaBackColor.
        /// </summary>
        [DataMember(Name = "QuotesBidBackground")]
        public Color QuotesBidBackColor { get; set; }

        [DataMember(Name = "QuotesAskBackground")]
        public Color QuotesAskBackColor { get; set; }

        [DataMember(Name = "QuotesSpreadBackground")]
        public Color QuotesSpreadBackColor { get; set; }

        [IgnoreDataMember]
        public int AreaBorderWidth { get; set; }

        [IgnoreDataMember]
        public int AreaPaddingX { get; set; }

        [IgnoreDataMember]
        public int AreaPaddingY { get; set; }

        [DataMember(Name = "BestBidColor")]
        public Color QuotesBestBidBackColor { get; set; }

        [DataMember(Name = "AsksColor")]
        public Color QuotesScaleAskBackColor { get; set; }

        [DataMember(Name = "BidsColor")]
        public Color QuotesScaleBidBackColor { get; set; }

        [DataMember(Name = "BestAskColor")]
        public Color QuotesBestAskBackColor { get; set; }

        [DataMember(Name = "PriceMaxColor")]
        public Color PriceMaxColor { get; set; }

        [DataMember(Name = "PriceMinColor")]
        public Color PriceMinColor { get; set; }

        [DataMember(Name = "RulerBackground")]
        public Color QuotesRulerBackColor { get; set; }

        [IgnoreDataMember]
        public Color QuotesRulerHoverBackColor { get; set; }

        [DataMember(Name = "RulerForeground")]
        public Color QuotesRulerForeColor { get; set; }

        /// <summary>
        /// Of the volume colors, only the bid-side three are mapped to JSON, under keys that name
        /// no side. The ask-side colors below are in-memory only and are carried across by Clone.
        /// </summary>
        [DataMember(Name = "LargeVolume2Color")]
        public Color QuotesBidLargeVolumeColor { get; set; }

        [DataMember(Name = "LargeVolume1Color")]
        public Color QuotesBidMediumVolumeColor { get; set; }

        [DataMember(Name = "VolumeColor")]
        public Color QuotesBidVolumeColor { get; set; }

        [IgnoreDataMember]
        public Color QuoteAskLargeVolumeColor { get; set; }

        [IgnoreDataMember]
        public Color QuoteAskMediumVolumeColor { get; set; }

        [IgnoreDataMember]
        public Color QuotesAskVolumeColor { get; set; }

        [DataMember(Name = "DealsForeground")]
        public Color DealsFontColor { get; set; }

        [DataMember(Name = "ClustersBackground")]
        public Color ClustersBackground { get; set; }

        [DataMember(Name = "ClustersVolumeColor")]
        public Color ClustersSumColor { get; set; }

        [DataMember(Name = "ClusterMaximumColor")]
        public Color ClusterHighlightColor { get; set; }

        [DataMember(Name = "ClustersDeltaPositiveColor")]
        public Color ClusterBidBackColor { get; set; }

        [DataMember(Name = "ClustersDeltaNegativeColor")]
        public Color ClusterAskBackColor { get; set; }

        [IgnoreDataMember]
        public Color ClusterTimeFontColor { get; set; }

        [DataMember(Name = "ClusterForeground")]
        public Color ClusterFontColor { get; set; }

        [DataMember(Name = "TradeLabelBackground")]
        public Color TradeBackColor { get; set; }

        [DataMember(Name = "TradeLabelForeground")]
        public Color TradeForegroundColor { get; set; }

        [IgnoreDataMember]
        public Color GoodPingColor { get; set; }

        [IgnoreDataMember]
        public Color AveragePingColor { get; set; }

        [IgnoreDataMember]
        public Color BadPingColor { get; set; }

        [IgnoreDataMember]
        public Color QuotesPositiveChangesColor { get; set; }

        [IgnoreDataMember]
        public Color QuotesNegativeChangesColor { get; set; }

        [IgnoreDataMember]
        public Color SLIndicatorBackColor { get; set; }

        [IgnoreDataMember]
        public Color TPIndicatorBackColor { get; set; }

        [IgnoreDataMember]
        public Color LimitIndicatorBackgroundColor { get; set; }

        [DataMember(Name = "BuyDealsBackground")]
        public Color AggressiveBuyColor { get; set; }

        [DataMember(Name = "SellDealsBackground")]
        public Color AggressiveSellColor { get; set; }

        [DataMember(Name = "LongMoreOrdersBackground")]
        public Color LongMoreOrdersBackground { get; set; }

        [DataMember(Name = "ShortMoreOrdersBackground")]
        public Color ShortMoreOrdersBackground { get; set; }

        [DataMember(Name = "MoreOrdersForeground")]
        public Color MoreOrdersForeground { get; set; }

        /// <summary>
        /// Assigning a value equal to the current one returns early, so no brush is built. On a
        /// fresh instance the field is all-zero, so assigning default(Color) leaves
        /// PositivePNLBackgroundBrush null. Any other value creates a new brush and replaces the
        /// old reference.
        /// </summary>
        [DataMember(Name = "PositivePNLBackground")]
        public Color PositivePNLBackground
        {
            get => positivePNLColor;
            set
            {
                if (positivePNLColor == value)
                {
                    return;
                }

                positivePNLColor = value;
                PositivePNLBackgroundBrush = new SolidColorBrush(value);
            }
        }

        /// <summary>
        /// This follows the same pattern as PositivePNLBackground. Each change makes a new
        /// SolidColorBrush rather than altering the old one, so code that still holds the previous
        /// brush keeps drawing the previous color.
        /// </summary>
        [DataMember(Name = "NegativePNLBackground")]
        public Color NegativePNLBackground
        {
            get => negativePNLColor;
            set
            {
                if (negativePNLColor == value)
                {
                    return;
                }

                negativePNLColor = value;
                NegativePNLBackgroundBrush = new SolidColorBrush(value);
            }
        }

        /// <summary>
        /// The private setters mean these brushes change only through the matching color property,
        /// which keeps each brush and its color in agreement.
        /// </summary>
        [IgnoreDataMember]
        public SolidColorBrush PositivePNLBackgroundBrush { get; private set; }

        [IgnoreDataMember]
        public SolidColorBrush NegativePNLBackgroundBrush { get; private set; }

        [DataMember(Name = "PNLForeground")]
        public Color PositionsHeaderForegroundColor { get; set; }

        [DataMember(Name = "FundingLevelColor")]
        public Color FundingLevelColor { get; set; }

        [DataMember(Name = "FundingTextColor")]
        public Color FundingTextColor { get; set; }
    
        /// <summary>
        /// The constructor sets this one, so unlike the other three brush-backed colors its brush
        /// exists on every new instance. Reassigning the same color keeps the existing brush
        /// object.
        /// </summary>
        [DataMember(Name = "PositiveBalanceBackground")]
        public Color PositiveBalanceBackground
        {
            get => positiveBalanceBackgroundColor;
            set
            {
                if (positiveBalanceBackgroundColor == value)
                {
                    return;
                }

                positiveBalanceBackgroundColor = value;
                PositiveBalanceBackgroundBrush = new SolidColorBrush(value);
            }
        }

        /// <summary>
        /// The brush stays null until a value other than all-zero is assigned, because the
        /// constructor never sets this color.
        /// </summary>
        [DataMember(Name = "NegativeBalanceBackground")]
        public Color NegativeBalanceBackground
        {
            get => negativeBalanceBackgroundColor;
            set
            {
                if (negativeBalanceBackgroundColor == value)
                {
                    return;
                }

                negativeBalanceBackgroundColor = value;
                NegativeBalanceBackgroundBrush = new SolidColorBrush(value);
            }
        }

        [IgnoreDataMember]
        public SolidColorBrush PositiveBalanceBackgroundBrush { get; private set; }

        [IgnoreDataMember]
        public SolidColorBrush NegativeBalanceBackgroundBrush { get; private set; }

        [DataMember(Name = "BalanceForeground")]
        public Color BalanceForegroundColor { get; set; }

        /// <summary>
        /// The constructor defaults this to Obsidian, and Clone copies it across.
        /// </summary>
        [DataMember(Name = "InterfaceTheme")]
        public DOMThemeType InterfaceTheme { get; set; }

        [DataMember(Name = "GridLinesColor")]
        public Color GridLinesColor { get; set; }

        [DataMember(Name = "AlertsTabBackground")]
        public Color AlertsTabBackground { get; set; }

        /// <summary>
        /// This is the fallback for DensityLifetimeFontColor in NormalizeAfterDeserialize. It is
        /// not checked itself, so if it is also transparent, the font color stays transparent.
        /// </summary>
        [DataMember(Name = "MarketDataPingForeground")]
        public Color MarketDataPingForeground { get; set; }

        [DataMember(Name = "MarkPriceDeltaTextColor")]
        public Color MarkPriceDeltaTextColor { get; set; }

        [IgnoreDataMember]
        public Color AlertSendedIconColor { get; set; }

        /// <summary>
        /// The copy is built with an object initializer, so the constructor runs first and each
        /// assignment then overwrites its default. Colors are structs and copy by value, while
        /// brush references are shared with the source. The four brush-backed colors go through
        /// their setters, giving the clone its own new PNL and balance brushes. A property added to
        /// the class keeps its constructor default in clones unless it is also listed here.
        /// </summary>
        public object Clone()
        {
            VisualSettings visual = new VisualSettings
            {
                Title = Title,
                MainBgBrush = MainBgBrush,
                ThemeBackground2Brush = ThemeBackground2Brush,
                Background3BgBrush = Background3BgBrush,
                MainHeaderBgBrush = MainHeaderBgBrush,
                Background3Bg = Background3Bg,
                ThemeBackgroundAlpha1Brush = ThemeBackgroundAlpha1Brush,
                ThemeBackgroundAlpha2Brush = ThemeBackgroundAlpha2Brush,
                ThemeBackgroundAlpha3Brush = ThemeBackgroundAlpha3Brush,
                DividerBorderBrush = DividerBorderBrush,
                Text02Brush = Text02Brush,
                Icon1Color = Icon1Color,
                Icon2Color = Icon2Color,
                LineDealColor = LineDealColor,
                BuyDealBorderColor = BuyDealBorderColor,
                SellDealBorderColor = SellDealBorderColor,
                QuoteFontSize = QuoteFontSize,
                PriceFontColor = PriceFontColor,
                VolumeFontColor = VolumeFontColor,
                DensityLifetimeFontColor = DensityLifetimeFontColor,
                AdlRisk1Color = AdlRisk1Color,
                AdlRisk2Color = AdlRisk2Color,
                AdlEmptyScaleColor = AdlEmptyScaleColor,
                AuctionPriceBackColor = AuctionPriceBackColor,
                OrderVolumeFontColor = OrderVolumeFontColor,
                QuoteHoverColor = QuoteHoverColor,
                QuotesBaseFontColor = QuotesBaseFontColor,
                
                QuoteBorderColor = QuoteBorderColor,
                QuoteBorderWidth = QuoteBorderWidth,
                QuotePadding = QuotePadding,
                QuoteBackColor = QuoteBackColor,
                
                VolumeButtonRoundX = VolumeButtonRoundX,
                VolumeButtonRoundY = VolumeButtonRoundY,
                VolumeButtonPaddingY = VolumeButtonPaddingY,
                VolumeButtonBackgroundColor = VolumeButtonBackgroundColor,
                FocusedVolumeButtonBackgroundColor = FocusedVolumeButtonBackgroundColor,
                HoveredVolumeButtonBackgroundColor = HoveredVolumeButtonBackgroundColor,
                
                PositivePNLBackground = PositivePNLBackground,
                NegativePNLBackground = NegativePNLBackground,
                PositionsHeaderForegroundColor = PositionsHeaderForegroundColor,
                
                PositiveBalanceBackground = PositiveBalanceBackground,
                NegativeBalanceBackground = NegativeBalanceBackground,
                BalanceForegroundColor = BalanceForegroundColor,
                
                VolumeButtonFontColor = VolumeButtonFontColor,
                VolumeButtonActiveFontColor = VolumeButtonActiveFontColor,
                VolumeButtonMarginX = VolumeButtonMarginX,
                VolumeButtonMarginY = VolumeButtonMarginY,
                VolumeButtonPaddingX = VolumeButtonPaddingX,
                Text03ForeCcolor = Text03ForeCcolor,
                
                ControlButtonFontColor = ControlButtonFontColor,
                ControlButtonActiveFontColor = ControlButtonActiveFontColor,
                ControlButtonBackgroundColor = ControlButtonBackgroundColor,
                FocusedControlButtonBackgroundColor = FocusedControlButtonBackgroundColor,
                HoveredControlButtonBackgroundColor = HoveredControlButtonBackgroundColor,
                ControlButtonWidth = ControlButtonWidth,
                ControlButtonHeight = ControlButtonHeight,
                ControlButtonMarginX = ControlButtonMarginX,
                ControlButtonMarginY = ControlButtonMarginY,
                ControlButtonRound = ControlButtonRound,
                LeverageMaxPSMarginX = LeverageMaxPSMarginX,
                LeverageButtonMarginX = LeverageButtonMarginX,
                LeverageButtonMarginY = LeverageButtonMarginY,
                TeamAlertsButtonMarginX = TeamAlertsButtonMarginX,
                TeamAlertsButtonMarginY = TeamAlertsButtonMarginY,

                AreaBorderColor = AreaBorderColor,
                AreaBorderWidth = AreaBorderWidth,
                AreaBackColor = AreaBackColor,
                DensityLifetimeBackColor = DensityLifetimeBackColor,
                ClustersBackground = ClustersBackground,
                AreaPaddingX = AreaPaddingX,
                AreaPaddingY = AreaPaddingY,
                
                QuotesBestBidBackColor = QuotesBestBidBackColor,
                QuotesScaleAskBackColor = QuotesScaleAskBackColor,
                QuotesScaleBidBackColor = QuotesScaleBidBackColor,
                QuotesBestAskBackColor = QuotesBestAskBackColor,

                PriceMaxColor = PriceMaxColor,
                PriceMinColor = PriceMinColor,

                QuotesRulerBackColor = QuotesRulerBackColor,
                QuotesRulerForeColor = QuotesRulerForeColor,
                QuotesRulerHoverBackColor = QuotesRulerHoverBackColor,

                QuotesBidLargeVolumeColor = QuotesBidLargeVolumeColor,
                QuotesBidMediumVolumeColor = QuotesBidMediumVolumeColor,
                QuotesBidVolumeColor = QuotesBidVolumeColor,

                QuoteAskLargeVolumeColor = QuoteAskLargeVolumeColor,
                QuoteAskMediumVolumeColor = QuoteAskMediumVolumeColor,
                QuotesAskVolumeColor = QuotesAskVolumeColor,

                DealsFontColor = DealsFontColor,

                ClusterHighlightColor = ClusterHighlightColor,
                ClusterTimeFontColor = ClusterTimeFontColor,
                ClusterFontColor = ClusterFontColor,
                ClusterAreaBorderColor = ClusterAreaBorderColor,

                TradeBackColor = TradeBackColor,
                TradeForegroundColor = TradeForegroundColor,
                QuotesNegativeChangesColor = QuotesNegativeChangesColor,
                QuotesPositiveChangesColor = QuotesPositiveChangesColor,

                ClusterAskBackColor = ClusterAskBackColor,
                ClusterBidBackColor = ClusterBidBackColor,
                ClustersSumColor = ClustersSumColor,
                
                AggressiveBuyColor = AggressiveBuyColor,
                AggressiveSellColor = AggressiveSellColor,

                QuotesMarkerBackColor = QuotesMarkerBackColor,
                QuotesSLMainBackColor = QuotesSLMainBackColor,
                QuotesSLMainForeColor = QuotesSLMainForeColor,
                QuotesLimitOrderBackColor = QuotesLimitOrderBackColor,
                QuotesStopMainBackColor = QuotesStopMainBackColor,
                QuotesBuyStopMainBackColor = QuotesBuyStopMainBackColor,
                QuotesSellStopMainBackColor = QuotesSellStopMainBackColor,
                QuotesBuyTriggerMainBackColor = QuotesBuyTriggerMainBackColor,
                QuotesSellTriggerMainBackColor = QuotesSellTriggerMainBackColor,
                QuotesTPMainBackColor = QuotesTPMainBackColor,
                QuotesTPMainForeColor = QuotesTPMainForeColor,
                
                QuotesSLSecondBackColor = QuotesSLSecondBackColor,
                QuotesStopSecondBackColor = QuotesStopSecondBackColor,
                QuotesTPSecondBackColor = QuotesTPSecondBackColor,
                
                InterfaceTheme = InterfaceTheme,
                
                SLIndicatorBackColor = SLIndicatorBackColor,
                TPIndicatorBackColor = TPIndicatorBackColor,
                LimitIndicatorBackgroundColor = LimitIndicatorBackgroundColor,

                GridLinesColor = GridLinesColor,
                AlertsTabBackground = AlertsTabBackground,
                
                GoodPingColor = GoodPingColor,
                AveragePingColor = AveragePingColor,
                BadPingColor = BadPingColor,
                
                QuotesBidBackColor = QuotesBidBackColor,
                QuotesAskBackColor = QuotesAskBackColor,
                QuotesSpreadBackColor = QuotesSpreadBackColor,
                MarketDataPingForeground = MarketDataPingForeground,
                MarkPriceDeltaTextColor = MarkPriceDeltaTextColor,
                
                LargeVolume1FontColor = LargeVolume1FontColor,
                LargeVolume2FontColor = LargeVolume2FontColor,
                
                LongMoreOrdersBackground = LongMoreOrdersBackground,
                ShortMoreOrdersBackground =  ShortMoreOrdersBackground,
                MoreOrdersForeground = MoreOrdersForeground,

                FundingLevelColor = FundingLevelColor,
                FundingTextColor = FundingTextColor,
                AlertSendedIconColor = AlertSendedIconColor,
            };

            return visual;
        }

        /// <summary>
        /// Returns null, without logging, for null, empty or whitespace input. Returns null after
        /// logging when neither parser yields an object. Any object that is returned has first gone
        /// through NormalizeAfterDeserialize.
        /// </summary>
        internal static VisualSettings Deserialize(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            // The fallback runs whenever the primary result is null, whether SpanJson threw or
            // simply returned null.
            VisualSettings settings = TryDeserializePrimary(json, out Exception primaryError);
            if (settings == null)
            {
                settings = TryDeserializeExtended(json, out Exception fallbackError);
                if (settings == null)
                {
                    // The log entry gets the raw JSON text and a single exception that
                    // CombineDeserializeErrors builds from both attempts.
                    TradeApp.Core.ProgramCore.LogManager.Logging(AppNotification.DOMThemeImportException, json, CombineDeserializeErrors(primaryError, fallbackError));
                    return null;
                }
            }

            NormalizeAfterDeserialize(settings);
            return settings;
        }

        /// <summary>
        /// Catches any exception and reports it through error, so malformed input gives a null
        /// result instead of propagating. error is null whenever the parser returns normally,
        /// including when it returns null.
        /// </summary>
        private static VisualSettings TryDeserializePrimary(string json, out Exception error)
        {
            try
            {
                error = null;
                return SpanJson.JsonSerializer.Generic.Utf16.Deserialize<VisualSettings>(json);
            }
            catch (Exception ex)
            {
                error = ex;
                return null;
            }
        }

        /// <summary>
        /// Follows the same contract as TryDeserializePrimary, using
        /// VisualSettingsCustomSerializer.TryDeserialize as the parser. An exception it throws
        /// lands in error, while a null it returns leaves error null.
        /// </summary>
        private static VisualSettings TryDeserializeExtended(string json, out Exception error)
        {
            try
            {
                error = null;
                return VisualSettingsCustomSerializer.TryDeserialize(json);
            }
            catch (Exception ex)
            {
                error = ex;
                return null;
            }
        }

        /// <summary>
        /// Picks the exception to log. If both are present, it returns an AggregateException
        /// holding the primary error and then the fallback error; if only one is present, it
        /// returns that one. If neither is present, meaning both parsers returned null without
        /// throwing, it returns a new InvalidOperationException, so the log never receives null.
        /// </summary>
        private static Exception CombineDeserializeErrors(Exception primaryError, Exception fallbackError)
        {
            if (primaryError != null && fallbackError != null)
            {
                return new AggregateException(primaryError, fallbackError);
            }

            return primaryError ?? fallbackError ?? new InvalidOperationException("DOM theme deserialize failed");
        }

        /// <summary>
        /// Repairs colors after loading. An all-zero default Color has alpha 0, so most checks
        /// treat zero alpha as unset and substitute a fallback. The sources AreaBackColor and
        /// MarketDataPingForeground are read as they are, so their values must be final before this
        /// runs.
        /// </summary>
        private static void NormalizeAfterDeserialize(VisualSettings settings)
        {
            // A null argument makes this a no-op.
            if (settings == null)
            {
                return;
            }

            // This uses a stricter test than the checks below. For example, a bid background
            // #80202030 has A = 128, fails A == 255, and becomes AreaBackColor; only A = 255 keeps
            // the loaded value.
            if (settings.QuotesBidBackColor.A != 255)
            {
                settings.QuotesBidBackColor = settings.AreaBackColor;
            }

            if (settings.QuotesAskBackColor.A != 255)
            {
                settings.QuotesAskBackColor = settings.AreaBackColor;
            }

            if (settings.QuotesSpreadBackColor.A != 255)
            {
                settings.QuotesSpreadBackColor = settings.AreaBackColor;
            }

            // Only a fully transparent value triggers replacement here. A density background with
            // alpha 100, for instance, is kept.
            if (settings.DensityLifetimeBackColor.A == 0)
            {
                settings.DensityLifetimeBackColor = settings.AreaBackColor;
            }

            // The font fallback is a foreground color, not AreaBackColor, so the text stays
            // distinguishable from the background it sits on.
            if (settings.DensityLifetimeFontColor.A == 0)
            {
                settings.DensityLifetimeFontColor = settings.MarketDataPingForeground;
            }

            // The ADL and auction colors fall back to the class constants, which Color.Parse reads
            // again on each call.
            if (settings.AdlRisk1Color.A == 0)
            {
                settings.AdlRisk1Color = Color.Parse(DefaultAdlRisk1Color);
            }

            if (settings.AdlRisk2Color.A == 0)
            {
                settings.AdlRisk2Color = Color.Parse(DefaultAdlRisk2Color);
            }

            if (settings.AdlEmptyScaleColor.A == 0)
            {
                settings.AdlEmptyScaleColor = Color.Parse(DefaultAdlEmptyScaleColor);
            }

            if (settings.AuctionPriceBackColor.A == 0)
            {
                settings.AuctionPriceBackColor = Color.Parse(DefaultAuctionPriceBackColor);
            }
        }

        /// <summary>
        /// Writes the current instance as it is, with no normalization on the way out. A
        /// transparent quote background is therefore written as transparent and replaced only when
        /// the text is read back through Deserialize.
        /// </summary>
        internal byte[] SerializeUtf8() => SpanJson.JsonSerializer.Generic.Utf8.Serialize(this);
        internal string SerializeUtf16() => SpanJson.JsonSerializer.Generic.Utf16.Serialize(this);

        /// <summary>
        /// Resets the three ADL colors to their constants regardless of their current values,
        /// unlike NormalizeAfterDeserialize, which replaces only zero-alpha ones.
        /// AuctionPriceBackColor is left unchanged here.
        /// </summary>
        internal void SetDefaultAdlColors()
        {
            AdlRisk1Color = Color.Parse(DefaultAdlRisk1Color);
            AdlRisk2Color = Color.Parse(DefaultAdlRisk2Color);
            AdlEmptyScaleColor = Color.Parse(DefaultAdlEmptyScaleColor);
        }
    }
}
