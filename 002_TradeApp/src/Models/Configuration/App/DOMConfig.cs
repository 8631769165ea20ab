/*
 * Keeps a set of view settings in change-notifying properties and converts them to and from string
 * rows of a DbContext, one DBSettingItem per setting, keyed by the class name and the property
 * name. SaveToDB stages a row for each setting with AddRange, and LoadFromDB looks each key up
 * with Find, parses its text and falls back to a per-setting default when the row is missing or
 * does not parse. Loading goes through the setters, so each value that differs from the current
 * one raises OnPropertyChanged. The older keys AutoCentering and RulerViewMode are read only when
 * the newer rows are missing or unusable. The three collection settings stay null until LoadFromDB
 * has run.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App.Enums;
using Braroro.Utils;

namespace TradeApp.Models.Configuration.App
{
    /// <summary>
    /// Satisfies IDBSettings and IDBData through GetPropertyID, SaveToDB and LoadFromDB. The
    /// instance holds every value in memory; SaveToDB only adds entities to the context, and
    /// nothing here calls SaveChanges.
    /// </summary>
    internal sealed class DOMConfig : IDBSettings, IDBData
    {
        /// <summary>
        /// The literal 00.1m is the decimal 0.1; together with MaxPercentScale it gives the range
        /// 0.1 to 100 for percent scale values. Neither bound is applied by the setters in this
        /// class.
        /// </summary>
        internal static readonly decimal MinPercentScale = 00.1m;
        internal const int MaxPercentScale = 100;
        /// <summary>
        /// Besides its grid role, 50 is also the upper clamp for OrderSpaceWidth in that setter.
        /// </summary>
        internal const int MajorGridLineInterval = 50;
        /// <summary>
        /// The value 10 is reused as an entry in DOMScalesPrice and as the ZoomStep fallback in
        /// LoadFromDB.
        /// </summary>
        internal const int MinorGridLineInterval = 10;
        /// <summary>
        /// These two values serve both as the initial values of ScalePercentByDefault and
        /// ScalePriceByDefault and as their fallbacks in LoadFromDB, so the two paths agree.
        /// </summary>
        internal static readonly decimal DefaultScalePercentByDefault = 1.5m;
        internal const int DefaultScalePriceByDefault = 1;

        /// <summary>
        /// LoadFromDB uses this as the fallback when the stored distance is missing, unparsable or
        /// zero. The property initializer repeats the literal 85m instead of referring to this
        /// constant.
        /// </summary>
        private const decimal DefaultAutoCenteringDistancePercent = 85m;
        /// <summary>
        /// These default scale lists are never handed out directly. LoadFromDB copies them with a
        /// spread, so callers can change ScalesPrice and ScalesPercent without altering the static
        /// arrays.
        /// </summary>
        private static readonly int[] DOMScalesPrice = [1, 2, 5, MinorGridLineInterval, 25];
        private static readonly decimal[] DOMScalesPercent = [0.3m, 0.5m, 1m, 2m, 5m];
        /// <summary>
        /// This is the default set of ruler types. It is copied into a new List before it is
        /// assigned to RulerTypes, because RulerTypes is later changed in place by Remove.
        /// </summary>
        private static readonly DOMRulerType[] DOMScaleItemTypes = [DOMRulerType.Percent, DOMRulerType.Liquidity, DOMRulerType.PnL];

        /// <summary>
        /// Raised by every setter below except those of RulerTypes, ScalesPrice and ScalesPercent,
        /// with the property name from nameof. It fires only after the stored value has actually
        /// changed, because each setter first returns when the new value equals the current one.
        /// The class does not implement INotifyPropertyChanged, so subscribers must attach to this
        /// event directly.
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs>? OnPropertyChanged;

        public bool VolumeInDollars
        {
            // The contextual keyword field names the property's own backing storage. The same
            // get/compare/assign/notify pattern repeats for each notifying property below.
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VolumeInDollars)));
            }
        } = false;
        /// <summary>
        /// A byte, so values range from 0 to 255. LoadFromDB sets it to 5 when no stored value
        /// parses.
        /// </summary>
        public byte MinimalShortSymbolsCount
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MinimalShortSymbolsCount)));
            }
        } = default;

        public bool OrdersInDollars
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OrdersInDollars)));
            }
        } = default;

        public ProfitDisplayType ProfitDisplay
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProfitDisplay)));
            }
        } = default;

        public VolumeDisplayType VolumeDisplay
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VolumeDisplay)));
            }
        } = default;

        public bool DisplayResult
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayResult)));
            }
        } = default;

        public bool DisplayBottomTradeStats
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayBottomTradeStats)));
            }
        } = default;

        public bool UseFrameRateLimit
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseFrameRateLimit)));
            }
        } = default;

        public bool UseRetinaScaling
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseRetinaScaling)));
            }
        } = default;

        public bool UsePartialRender
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UsePartialRender)));
            }
        } = default;

        public int ZoomStep
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ZoomStep)));
            }
        } = default;

        /// <summary>
        /// Held in the range 0 to MajorGridLineInterval, which is 50.
        /// </summary>
        public int OrderSpaceWidth
        {
            get => field;
            set
            {
                // The equality test runs on the raw value, before clamping. So with a stored 50,
                // setting 80 passes the test, clamps back to 50 and still raises the event.
                if (field == value)
                    return;

                field = value;

                // Clamping happens after the assignment and before notification, so subscribers
                // only ever see the clamped value. For example, -3 becomes 0 and 120 becomes 50.
                if (field < 0)
                    field = 0;

                if (field > MajorGridLineInterval)
                    field = MajorGridLineInterval;

                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OrderSpaceWidth)));
            }
        } = default;

        public int ZoomStepMouse
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ZoomStepMouse)));
            }
        } = default;

        public bool ShowAdlIndicator
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowAdlIndicator)));
            }
        } = true;

        public bool EnableDoubleClickClustersHide
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnableDoubleClickClustersHide)));
            }
        } = default;

        public bool ShowGrid
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowGrid)));
            }
        } = default;

        public bool ShowMarkPriceDelta
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowMarkPriceDelta)));
            }
        } = true;

        public DOMGridPriceMode GridPriceMode
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GridPriceMode)));
            }
        } = default;

        public bool IsAutoCenteringEnabled
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAutoCenteringEnabled)));
            }
        } = default;

        /// <summary>
        /// The initial value of 85 equals DefaultAutoCenteringDistancePercent. In LoadFromDB a
        /// stored zero counts as unset and brings in the legacy fallback.
        /// </summary>
        public decimal AutoCenteringDistancePercent
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoCenteringDistancePercent)));
            }
        } = 85m;

        public bool SizeByVolumeDealsFeed
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SizeByVolumeDealsFeed)));
            }
        } = default;

        public bool ShowOvalPrints
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowOvalPrints)));
            }
        } = default;

        public bool ShowPriceChangesInTab
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowPriceChangesInTab)));
            }
        } = true;

        public bool ShowExchangeIconInTab
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowExchangeIconInTab)));
            }
        } = true;

        public bool ShowMarketDataPing
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowMarketDataPing)));
            }
        } = true;

        public int RowPadding
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowPadding)));
            }
        } = default;

        /// <summary>
        /// This setter compares value to field instead of field to value, which behaves the same.
        /// </summary>
        public TimeToFundingMode TimeToFunding
        {
            get => field;
            set
            {
                if (value == field)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TimeToFunding)));
            }
        } = default;
        /// <summary>
        /// Null means no funding percent is set. SaveToDB writes null as an empty string, and
        /// LoadFromDB turns any text that fails to parse back into null.
        /// </summary>
        public decimal? FundingPercent
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FundingPercent)));
            }
        } = default;

        public bool IsAdvancedLinkingEnabled
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAdvancedLinkingEnabled)));
            }
        } = default;

        public bool AutoPopulateVolumes
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoPopulateVolumes)));
            }
        } = default;

        public bool ShowLeverages
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowLeverages)));
            }
        } = default;

        public OrdersSumType OrdersSum
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OrdersSum)));
            }
        } = default;

        /// <summary>
        /// Starts as null despite the non-nullable type; only LoadFromDB assigns it. Code that
        /// reads this property, or calls SaveToDB, should run after LoadFromDB. These three
        /// collections raise no change event, and changing their contents in place is not reported
        /// either.
        /// </summary>
        internal List<DOMRulerType> RulerTypes { get; set; } = null!;
        internal int[] ScalesPrice { get; set; } = null!;
        internal decimal[] ScalesPercent { get; set; } = null!;
        /// <summary>
        /// Starts at DefaultScalePercentByDefault (1.5), and ScalePriceByDefault below starts at
        /// DefaultScalePriceByDefault (1), matching the fallbacks in LoadFromDB.
        /// </summary>
        internal decimal ScalePercentByDefault
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ScalePercentByDefault)));
            }
        } = DefaultScalePercentByDefault;
        internal int ScalePriceByDefault
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ScalePriceByDefault)));
            }
        } = DefaultScalePriceByDefault;
        internal DOMScalesViewMode ScaleViewModeByDefault
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ScaleViewModeByDefault)));
            }
        } = default;

        /// <summary>
        /// Builds the storage key from the first argument only; any further arguments are ignored,
        /// and an empty array throws. For example, GetPropertyID(nameof(ShowGrid)) returns
        /// "DOMConfig.ShowGrid".
        /// </summary>
        public string GetPropertyID(params object?[] properties) => $"{nameof(DOMConfig)}.{properties[0]}";

        /// <summary>
        /// Stages one DBSettingItem per setting, using the same keys that LoadFromDB reads.
        /// Booleans are written with bool.ToString as "True" or "False", which bool.TryParse reads
        /// back. Numbers use the invariant culture so that a decimal separator round-trips. Enums
        /// use AsString, collections use DBSettingItemBase.ToString, and a null FundingPercent
        /// becomes an empty string. AddRange only marks the items as added, so the caller must save
        /// the context. Adding a key that the context already tracks depends on the caller having
        /// cleared the earlier rows.
        /// </summary>
        public void SaveToDB(DbContext context) => context.AddRange(
            new DBSettingItem(GetPropertyID(nameof(VolumeInDollars)), VolumeInDollars.ToString()),
            new DBSettingItem(GetPropertyID(nameof(OrdersInDollars)), OrdersInDollars.ToString()),

            new DBSettingItem(GetPropertyID(nameof(ProfitDisplay)), ProfitDisplay.AsString()),
            new DBSettingItem(GetPropertyID(nameof(VolumeDisplay)), VolumeDisplay.AsString()),
            new DBSettingItem(GetPropertyID(nameof(DisplayResult)), DisplayResult.ToString()),
            new DBSettingItem(GetPropertyID(nameof(DisplayBottomTradeStats)), DisplayBottomTradeStats.ToString()),

            new DBSettingItem(GetPropertyID(nameof(ZoomStep)), ZoomStep.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem(GetPropertyID(nameof(ZoomStepMouse)), ZoomStepMouse.ToString(CultureInfo.InvariantCulture)),

            new DBSettingItem(GetPropertyID(nameof(ShowAdlIndicator)), ShowAdlIndicator.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem(GetPropertyID(nameof(ShowGrid)), ShowGrid.ToString(CultureInfo.InvariantCulture)),

            new DBSettingItem(GetPropertyID(nameof(ShowMarkPriceDelta)), ShowMarkPriceDelta.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem(GetPropertyID(nameof(GridPriceMode)), GridPriceMode.AsString()),
            new DBSettingItem(GetPropertyID(nameof(AutoCenteringDistancePercent)), AutoCenteringDistancePercent.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem(GetPropertyID(nameof(ShowPriceChangesInTab)), ShowPriceChangesInTab.ToString()),

            new DBSettingItem(GetPropertyID(nameof(UseFrameRateLimit)), UseFrameRateLimit.ToString()),
            new DBSettingItem(GetPropertyID(nameof(UsePartialRender)), UsePartialRender.ToString()),
            new DBSettingItem(GetPropertyID(nameof(UseRetinaScaling)), UseRetinaScaling.ToString()),

            new DBSettingItem(GetPropertyID(nameof(SizeByVolumeDealsFeed)), SizeByVolumeDealsFeed.ToString()),
            new DBSettingItem(GetPropertyID(nameof(ShowOvalPrints)), ShowOvalPrints.ToString()),
            new DBSettingItem(GetPropertyID(nameof(MinimalShortSymbolsCount)), MinimalShortSymbolsCount.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem(GetPropertyID(nameof(OrderSpaceWidth)), OrderSpaceWidth.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem(GetPropertyID(nameof(RowPadding)), RowPadding.ToString(CultureInfo.InvariantCulture)),

            new DBSettingItem(GetPropertyID(nameof(ShowExchangeIconInTab)), ShowExchangeIconInTab.ToString()),
            new DBSettingItem(GetPropertyID(nameof(ShowMarketDataPing)), ShowMarketDataPing.ToString()),

            new DBSettingItem(GetPropertyID(nameof(RulerTypes)), DBSettingItemBase.ToString(RulerTypes)),
            new DBSettingItem(GetPropertyID(nameof(ScalesPrice)), DBSettingItemBase.ToString(ScalesPrice)),
            new DBSettingItem(GetPropertyID(nameof(ScalesPercent)), DBSettingItemBase.ToString(ScalesPercent)),

            new DBSettingItem(GetPropertyID(nameof(AutoPopulateVolumes)), AutoPopulateVolumes.ToString()),
            new DBSettingItem(GetPropertyID(nameof(ScalePriceByDefault)), ScalePriceByDefault.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem(GetPropertyID(nameof(ScalePercentByDefault)), ScalePercentByDefault.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem(GetPropertyID(nameof(ScaleViewModeByDefault)), ScaleViewModeByDefault.AsString()),

            new DBSettingItem(GetPropertyID(nameof(ShowLeverages)), ShowLeverages.ToString()),
            new DBSettingItem(GetPropertyID(nameof(TimeToFunding)), TimeToFunding.AsString()),
            new DBSettingItem(GetPropertyID(nameof(FundingPercent)), FundingPercent?.ToString(CultureInfo.InvariantCulture) ?? string.Empty),
            new DBSettingItem(GetPropertyID(nameof(IsAdvancedLinkingEnabled)), IsAdvancedLinkingEnabled.ToString()),
            new DBSettingItem(GetPropertyID(nameof(IsAutoCenteringEnabled)), IsAutoCenteringEnabled.ToString()),

            new DBSettingItem(GetPropertyID(nameof(OrdersSum)), OrdersSum.AsString()),
            new DBSettingItem(GetPropertyID(nameof(EnableDoubleClickClustersHide)), EnableDoubleClickClustersHide.ToString(CultureInfo.InvariantCulture))
        );

        /// <summary>
        /// Reads every setting by primary key with Find and assigns it through its setter. The
        /// fallback chosen for a missing or unparsable row is sometimes different from the property
        /// initializer. For example, ShowGrid starts as false but loads as true when its row is
        /// absent. Some steps depend on this order: IsAutoCenteringEnabled is assigned before the
        /// distance block, which may overwrite it from the legacy key, and RulerTypes is built
        /// before its Ticks/Percent clean-up.
        /// </summary>
        public void LoadFromDB(DbContext context)
        {
            var volumeInDollars = context.Find<DBSettingItem>(GetPropertyID(nameof(VolumeInDollars)));
            // This is the pattern for booleans: the value is used only if the row exists and its
            // text parses. Otherwise the fallback after the colon applies, here false.
            VolumeInDollars = volumeInDollars is not null && bool.TryParse(volumeInDollars.Data, out bool volumeInDollarsValue) ? volumeInDollarsValue : default;

            var ordersInDollars = context.Find<DBSettingItem>(GetPropertyID(nameof(OrdersInDollars)));
            OrdersInDollars = ordersInDollars is not null && bool.TryParse(ordersInDollars.Data, out bool ordersInDollarsValue) ? ordersInDollarsValue : default;

            var profitDisplay = context.Find<DBSettingItem>(GetPropertyID(nameof(ProfitDisplay)));
            // For enums stored with AsString, a missing row gives Money directly. Otherwise
            // FromString gets the same value as its fallback, for when the text cannot be read.
            ProfitDisplay = profitDisplay is null ? ProfitDisplayType.Money : profitDisplay.Data.FromString(ProfitDisplayType.Money);

            var volumeDisplay = context.Find<DBSettingItem>(GetPropertyID(nameof(VolumeDisplay)));
            VolumeDisplay = volumeDisplay is null ? VolumeDisplayType.Lots : volumeDisplay.Data.FromString(VolumeDisplayType.Lots);

            var displayResult = context.Find<DBSettingItem>(GetPropertyID(nameof(DisplayResult)));
            DisplayResult = displayResult is not null && bool.TryParse(displayResult.Data, out bool displayResultValue) ? displayResultValue : default;

            var displayBottomTradeStats = context.Find<DBSettingItem>(GetPropertyID(nameof(DisplayBottomTradeStats)));
            DisplayBottomTradeStats = displayBottomTradeStats is not null && bool.TryParse(displayBottomTradeStats.Data, out bool displayBottomTradeStatsValue) ? displayBottomTradeStatsValue : default;

            var zoomStep = context.Find<DBSettingItem>(GetPropertyID(nameof(ZoomStep)));
            // With no usable row, the zoom step becomes MinorGridLineInterval (10), and the mouse
            // zoom step on the next assignment becomes 1.
            ZoomStep = zoomStep is not null && int.TryParse(zoomStep.Data, CultureInfo.InvariantCulture, out int zoomStepValue) ? zoomStepValue : MinorGridLineInterval;

            var zoomStepMouse = context.Find<DBSettingItem>(GetPropertyID(nameof(ZoomStepMouse)));
            ZoomStepMouse = zoomStepMouse is not null && int.TryParse(zoomStepMouse.Data, CultureInfo.InvariantCulture, out int zoomStepMouseValue) ? zoomStepMouseValue : 1;

            var showAdlIndicator = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowAdlIndicator)));
            ShowAdlIndicator = showAdlIndicator is not null && bool.TryParse(showAdlIndicator.Data, out bool showAdlIndicatorValue) ? showAdlIndicatorValue : true;

            var showGrid = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowGrid)));
            // The load-time fallback is true, while the property initializer is false. A fresh
            // install therefore shows the grid once loading has run.
            ShowGrid = showGrid is not null && bool.TryParse(showGrid.Data, out bool showGridValue) ? showGridValue : true;

            var showMarkPriceDelta = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowMarkPriceDelta)));
            ShowMarkPriceDelta = showMarkPriceDelta is not null && bool.TryParse(showMarkPriceDelta.Data, out bool showMarkPriceDeltaValue) ? showMarkPriceDeltaValue : true;

            var gridPriceMode = context.Find<DBSettingItem>(GetPropertyID(nameof(GridPriceMode)));
            // A missing row, or text that FromString cannot read, gives Disabled.
            GridPriceMode = gridPriceMode is null ? DOMGridPriceMode.Disabled : gridPriceMode.Data.FromString(DOMGridPriceMode.Disabled);

            var isAutoCenteringEnabled = context.Find<DBSettingItem>(GetPropertyID(nameof(IsAutoCenteringEnabled)));
            // This value can be replaced a few lines below. If the distance row is missing,
            // unparsable or zero, the else branch sets IsAutoCenteringEnabled again from the
            // legacy AutoCentering key.
            IsAutoCenteringEnabled = isAutoCenteringEnabled is not null && bool.TryParse(isAutoCenteringEnabled.Data, out bool isAutoCenteringEnabledValue) ? isAutoCenteringEnabledValue : true;

            var autoCenteringDistancePercent = context.Find<DBSettingItem>(GetPropertyID(nameof(AutoCenteringDistancePercent)));
            // A stored distance of zero is treated like a missing one, so the distance can never
            // load as 0 from this row.
            if (autoCenteringDistancePercent is not null
                && decimal.TryParse(autoCenteringDistancePercent.Data, CultureInfo.InvariantCulture, out decimal autoCenteringDistancePercentValue)
                && autoCenteringDistancePercentValue != decimal.Zero)
            {
                AutoCenteringDistancePercent = autoCenteringDistancePercentValue;
            }
            else
            {
                // Legacy fallback path. A missing AutoCentering row gives true, as does text that
                // parses to true. Text that parses to false, or does not parse, gives false. For
                // example, "False" disables auto-centering and still resets the distance to 85.
                var autoCentering = context.Find<DBSettingItem>(GetPropertyID("AutoCentering"));
                bool isAutoCentering = autoCentering is null || (bool.TryParse(autoCentering.Data, out bool autoCenteringValue) && autoCenteringValue);
                AutoCenteringDistancePercent = DefaultAutoCenteringDistancePercent;
                IsAutoCenteringEnabled = isAutoCentering;
            }

            var useFrameRateLimit = context.Find<DBSettingItem>(GetPropertyID(nameof(UseFrameRateLimit)));
            // When no stored value parses, the frame rate limit is on only when
            // ProgramCore.CurrentOS is MacOSx64, and off on every other system.
            UseFrameRateLimit = useFrameRateLimit is not null && bool.TryParse(useFrameRateLimit.Data, out bool useFrameRateLimitValue) ? useFrameRateLimitValue : ProgramCore.CurrentOS is TradeApp.Core.Enums.OperatingSystem.MacOSx64;

            var usePartialRender = context.Find<DBSettingItem>(GetPropertyID(nameof(UsePartialRender)));
            // The stored value is parsed but then replaced by the next line, so UsePartialRender
            // is true after each load. A stored "False" briefly sets it to false and raises the
            // change event twice.
            UsePartialRender = usePartialRender is not null && bool.TryParse(usePartialRender.Data, out bool usePartialRenderValue) ? usePartialRenderValue : true;
            UsePartialRender = true; //! Всегда включено

            var useRetinaScaling = context.Find<DBSettingItem>(GetPropertyID(nameof(UseRetinaScaling)));
            // Retina scaling is enabled when no usable row exists.
            UseRetinaScaling = useRetinaScaling is not null && bool.TryParse(useRetinaScaling.Data, out bool useRetinaScalingValue) ? useRetinaScalingValue : true;

            var showPriceChangesInTab = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowPriceChangesInTab)));
            ShowPriceChangesInTab = showPriceChangesInTab is not null && bool.TryParse(showPriceChangesInTab.Data, out bool showPriceChangesInTabValue) ? showPriceChangesInTabValue : true;

            var sizeByValueInDealsFreed = context.Find<DBSettingItem>(GetPropertyID(nameof(SizeByVolumeDealsFeed)));
            // The local variable names differ from the property name, but the key is built from
            // nameof(SizeByVolumeDealsFeed), so it matches SaveToDB.
            SizeByVolumeDealsFeed = sizeByValueInDealsFreed is not null && bool.TryParse(sizeByValueInDealsFreed.Data, out bool sizeByValueInDealsFreedValue) ? sizeByValueInDealsFreedValue : default;

            var showOvalPrints = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowOvalPrints)));
            ShowOvalPrints = showOvalPrints is not null && bool.TryParse(showOvalPrints.Data, out bool showOvalPrintsValue) ? showOvalPrintsValue : default;

            var minimalShortSymbolsCount = context.Find<DBSettingItem>(GetPropertyID(nameof(MinimalShortSymbolsCount)));
            // byte.TryParse rejects anything outside 0 to 255, such as "300" or "-1", so those
            // values fall back to 5.
            MinimalShortSymbolsCount = minimalShortSymbolsCount is not null && byte.TryParse(minimalShortSymbolsCount.Data, out byte minimalShortSymbolsCountValue) ? minimalShortSymbolsCountValue : (byte)5;

            var orderSpaceWidth = context.Find<DBSettingItem>(GetPropertyID(nameof(OrderSpaceWidth)));
            // The fallback of 20 lies inside the clamp range. A stored value is still clamped by
            // the setter, so a stored "75" loads as 50.
            OrderSpaceWidth = orderSpaceWidth is not null && int.TryParse(orderSpaceWidth.Data, CultureInfo.InvariantCulture, out int orderSpaceWidthValue) ? orderSpaceWidthValue : 20;

            var rowPadding = context.Find<DBSettingItem>(GetPropertyID(nameof(RowPadding)));
            // Row padding falls back to 2 when the row is missing or not a valid integer.
            RowPadding = rowPadding is not null && int.TryParse(rowPadding.Data, CultureInfo.InvariantCulture, out int rowPaddingValue) ? rowPaddingValue : 2;

            var showExchangeIconInTab = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowExchangeIconInTab)));
            ShowExchangeIconInTab = showExchangeIconInTab is not null && bool.TryParse(showExchangeIconInTab.Data, out bool showExchangeIconInTabValue) ? showExchangeIconInTabValue : true;

            var showMarketDataPing = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowMarketDataPing)));
            ShowMarketDataPing = showMarketDataPing is not null && bool.TryParse(showMarketDataPing.Data, out bool showMarketDataPingValue) ? showMarketDataPingValue : true;

            var autoPopulateVolumes = context.Find<DBSettingItem>(GetPropertyID(nameof(AutoPopulateVolumes)));
            // AutoPopulateVolumes and, further down, IsAdvancedLinkingEnabled fall back to true,
            // although both initializers are false.
            AutoPopulateVolumes = autoPopulateVolumes is not null && bool.TryParse(autoPopulateVolumes.Data, out bool autoPopulateVolumesValue) ? autoPopulateVolumesValue : true;

            var showLeverages = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowLeverages)));
            // Unlike the other booleans, only a missing row gives true. A row whose text does not
            // parse gives false.
            ShowLeverages = showLeverages is null || (bool.TryParse(showLeverages.Data, out bool showLeveragesValue) && showLeveragesValue);

            var timeToFunding = context.Find<DBSettingItem>(GetPropertyID(nameof(TimeToFunding)));
            // Parsed with Enum.TryParse, unlike the other enums that use FromString. A missing or
            // bad value gives NotSet.
            TimeToFunding = timeToFunding is not null && Enum.TryParse(timeToFunding.Data, out TimeToFundingMode timeToFundingValue) ? timeToFundingValue : TimeToFundingMode.NotSet;

            var fundingPercent = context.Find<DBSettingItem>(GetPropertyID(nameof(FundingPercent)));
            // An empty string, which is how SaveToDB stores null, fails to parse and gives null.
            // ToCulteredNumberStr is applied to the text before the invariant-culture parse.
            FundingPercent = fundingPercent is not null && decimal.TryParse(fundingPercent.Data.ToCulteredNumberStr(), CultureInfo.InvariantCulture, out decimal fundingPercentValue) ? fundingPercentValue : null;

            var isAdvancedLinkingEnabled = context.Find<DBSettingItem>(GetPropertyID(nameof(IsAdvancedLinkingEnabled)));
            IsAdvancedLinkingEnabled = isAdvancedLinkingEnabled is not null && bool.TryParse(isAdvancedLinkingEnabled.Data, out bool isAdvancedLinkingEnabledValue) ? isAdvancedLinkingEnabledValue : true;

            // A stored row wins even when it is blank: whitespace or empty text gives an empty
            // ruler list, not the defaults. Non-blank text is parsed by FromStringToValues against
            // every DOMRulerType value that EnumsNET lists.
            var rulerTypes = context.Find<DBSettingItem>(GetPropertyID(nameof(RulerTypes)));
            if (rulerTypes is not null)
            {
                RulerTypes = string.IsNullOrWhiteSpace(rulerTypes.Data)
                    ? []
                    : [.. rulerTypes.FromStringToValues(EnumsNET.Enums.GetValues<DOMRulerType>().ToArray())];
            }
            else
            {
                // Used only when the newer RulerTypes row is absent. A missing row or "Ticks"
                // gives the three default types, "Percent" gives Percent alone, and any other text
                // also gives the defaults. The comparisons are ordinal, so "percent" in lower case
                // falls through to the defaults.
                var rulerViewMode = context.Find<DBSettingItem>(GetPropertyID("RulerViewMode"));
                if (rulerViewMode is null || string.Equals(rulerViewMode.Data, "Ticks", StringComparison.Ordinal))
                {
                    // A new list is built each time, so the later Remove, and any caller edits,
                    // never touch DOMScaleItemTypes.
                    RulerTypes = [.. DOMScaleItemTypes];
                }
                else if (string.Equals(rulerViewMode.Data, "Percent", StringComparison.Ordinal))
                {
                    RulerTypes = [DOMRulerType.Percent];
                }
                else
                {
                    RulerTypes = [.. DOMScaleItemTypes];
                }
            }

            // Percent and Ticks are not kept together; when both are present, Ticks is dropped.
            // List.Remove deletes only the first Ticks, so a list holding Ticks twice keeps one of
            // them.
            if (RulerTypes.Contains(DOMRulerType.Percent) && RulerTypes.Contains(DOMRulerType.Ticks))
                RulerTypes.Remove(DOMRulerType.Ticks);

            var scalesPrice = context.Find<DBSettingItem>(GetPropertyID(nameof(ScalesPrice)));
            // A stored row is decoded by FromStringToValues, which is also given the default
            // array. With no row, a fresh copy of DOMScalesPrice is used, and ScalesPercent is
            // filled from DOMScalesPercent in the same way on the next line.
            ScalesPrice = scalesPrice is not null ? scalesPrice.FromStringToValues(DOMScalesPrice) : [.. DOMScalesPrice];

            var scalesPercent = context.Find<DBSettingItem>(GetPropertyID(nameof(ScalesPercent)));
            ScalesPercent = scalesPercent is not null ? scalesPercent.FromStringToValues(DOMScalesPercent) : [.. DOMScalesPercent];

            var scalePriceByDefault = context.Find<DBSettingItem>(GetPropertyID(nameof(ScalePriceByDefault)));
            // A missing row or unparsable text gives DefaultScalePriceByDefault, which is 1.
            ScalePriceByDefault = scalePriceByDefault is not null && int.TryParse(scalePriceByDefault.Data, CultureInfo.InvariantCulture, out int scalePriceByDefaultValue) ? scalePriceByDefaultValue : DefaultScalePriceByDefault;

            var scalePercentByDefault = context.Find<DBSettingItem>(GetPropertyID(nameof(ScalePercentByDefault)));
            // Unlike the other numbers, this one has no TryParse guard. Whatever ParseDecimal
            // returns for the stored text is assigned, and only a missing row gives the 1.5
            // default.
            ScalePercentByDefault = scalePercentByDefault is not null ? scalePercentByDefault.Data.ParseDecimal() : DefaultScalePercentByDefault;

            var scaleViewModeByDefault = context.Find<DBSettingItem>(GetPropertyID(nameof(ScaleViewModeByDefault)));
            // A missing row, or text that FromString cannot map, gives Price.
            ScaleViewModeByDefault = scaleViewModeByDefault is null ? DOMScalesViewMode.Price : scaleViewModeByDefault.Data.FromString(DOMScalesViewMode.Price);

            var ordersSum = context.Find<DBSettingItem>(GetPropertyID(nameof(OrdersSum)));
            // A missing or unparsable value gives All.
            OrdersSum = ordersSum is not null && Enum.TryParse(ordersSum.Data, out OrdersSumType ordersSumValue) ? ordersSumValue : OrdersSumType.All;

            var enableDoubleClickClustersHide = context.Find<DBSettingItem>(GetPropertyID(nameof(EnableDoubleClickClustersHide)));
            // Double-click hiding of clusters stays off unless a stored value parses to true.
            EnableDoubleClickClustersHide = enableDoubleClickClustersHide is not null && bool.TryParse(enableDoubleClickClustersHide.Data, out bool enableDoubleClickClustersHideValue) ? enableDoubleClickClustersHideValue : default;
        }
    }
}
