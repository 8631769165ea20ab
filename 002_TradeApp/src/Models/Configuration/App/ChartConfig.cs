/*
 * Holds the chart settings as reactive properties that raise change notifications for bound views,
 * and persists them as key/value rows in an Entity Framework context. SaveToDB adds one
 * DBSettingItem per setting, keyed by GetPropertyID as "ChartConfig.<property name>". Bools and
 * numbers are stored as text and dictionaries as SpanJson UTF-16 JSON. LoadFromDB reads the same
 * keys back one at a time, falling back to a per-setting default when a row is missing or does not
 * parse, and cleans up or migrates some stored dictionaries as it goes. InitializeDefault resets
 * the display flags; it and the chart conversion are exposed as ReactiveCommands built in the
 * constructor.
 */
using Avalonia.Collections;
using Microsoft.EntityFrameworkCore;
using ReactiveUI;
using SpanJson;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Product;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.VChart;
using TradeApp.Models.Notification;
using TradeApp.ViewModels;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.Chart.Settings;
using TradeApp.Windows.ChartNew.Elements;
using Braroro.Utils;

namespace TradeApp.Models.Configuration.App
{
    /// <summary>
    /// Настройки графиков 
    /// </summary>
    internal sealed class ChartConfig : ViewModelBase, IDBSettings
    {
        /// <summary>
        /// Shared by every instance. Whichever DefaultLayout accessor first finds it null creates
        /// it, and all later lazy gets and null assignments reuse it.
        /// </summary>
        private static ChartLayout? _default;

        /// <summary>
        /// Default PnL columns. LoadFromDB and InitializeDefault copy these four values into a
        /// fresh AvaloniaList rather than sharing this array.
        /// </summary>
        private readonly ChartPnLSettingsType[] _defaultPnlsettings =
        [
            ChartPnLSettingsType.Direction,
            ChartPnLSettingsType.Duration,
            ChartPnLSettingsType.FinRes,
            ChartPnLSettingsType.PercentRes
        ];

        /// <summary>
        /// Backing store for MinimalShortSymbolsCount. A null assignment is kept here as 0, and
        /// SaveToDB writes this field directly.
        /// </summary>
        private byte _minimalShortSymbolsCount;

        /// <summary>
        /// Read from the current product context on every access, so the value is neither stored
        /// nor persisted by this class.
        /// </summary>
        public static bool IsCryptoMode => ProductContext.Current.IsCrypto;

        public static bool IsPropMode => ProductContext.Current.IsProp;

        /// <summary>
        /// Loaded from JSON after literal null:null pairs are removed, then stripped of entries
        /// whose value is null or the text "null".
        /// </summary>
        public Dictionary<string, string> TradingViewOverrides { get; internal set; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Keyed by an integer id. LoadFromDB replaces it only when a non-blank row exists;
        /// otherwise the current dictionary stays in place.
        /// </summary>
        public Dictionary<int, SeriesSettings> SeriesSettings { get; private set; } = [];

        public string TradingViewOiStyle { get; internal set; } = string.Empty;

        public Dictionary<string, string> OpenInterestMeasures { get; internal set; } = new(StringComparer.Ordinal);

        public bool SyncCross { get => field; set => this.RaiseAndSetIfChanged(ref field, value); }

        public string NavigationVisibility { get => field; set => this.RaiseAndSetIfChanged(ref field, value); } = string.Empty;

        public bool Grid { get => field; set => this.RaiseAndSetIfChanged(ref field, value); }

        public bool ShowTimeToNext { get => field; set => this.RaiseAndSetIfChanged(ref field, value); } = false;

        /// <summary>
        /// The getter returns true regardless of what was assigned, so SaveToDB always writes
        /// "True" for this key; the setter still raises change notification.
        /// </summary>
        public bool ShowCurrentPrice { get => true; set => this.RaiseAndSetIfChanged(ref field, value); }

        public bool ShowDeals { get => field; set => this.RaiseAndSetIfChanged(ref field, value); } = false;

        public bool ShowPosition { get => field; set => this.RaiseAndSetIfChanged(ref field, value); }

        public bool ShowOrders { get => field; set => this.RaiseAndSetIfChanged(ref field, value); } = false;

        /// <summary>
        /// Exposed as nullable for binding, but the getter never returns null because it widens the
        /// byte field.
        /// </summary>
        public byte? MinimalShortSymbolsCount
        {
            get => _minimalShortSymbolsCount;
            set
            {
                if (value == _minimalShortSymbolsCount)
                    return;

                // A null value is stored as 0; for example, clearing the value in a view makes the
                // getter return 0 afterwards.
                _minimalShortSymbolsCount = value ?? 0;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Constant true, with no setter, and not persisted.
        /// </summary>
        public bool LevelTranslation => true;

        /// <summary>
        /// LoadFromDB and InitializeDefault replace this list as a whole; SaveToDB passes it to
        /// DBSettingItemBase.ToString for storage.
        /// </summary>
        public AvaloniaList<ChartPnLSettingsType> PnlSettings { get => field; set => this.RaiseAndSetIfChanged(ref field, value); } = [];

        public bool Magnet { get => field; set => this.RaiseAndSetIfChanged(ref field, value); } = false;

        public bool ShowDayExtremes { get => field; set => this.RaiseAndSetIfChanged(ref field, value); } = false;

        public bool ShowWatermark { get => field; set => this.RaiseAndSetIfChanged(ref field, value); }

        /// <summary>
        /// Raises no change notification. LoadFromDB and InitializeDefault assign new dictionaries,
        /// and on load any entry with a null or "null" value is dropped.
        /// </summary>
        public Dictionary<string, string> TradingViewSettings { get; internal set; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Plain property without notification. Its field default is 0, but LoadFromDB uses 1 when
        /// the row is missing or not an integer.
        /// </summary>
        public int ChartType { get; set; } = default;

        public bool ShowPriceChangesInTab { get => field; set => this.RaiseAndSetIfChanged(ref field, value); } = true;

        public bool ShowVolumeInTab { get => field; set => this.RaiseAndSetIfChanged(ref field, value); } = true;

        public bool ShowExchangeIconInTab { get => field; set => this.RaiseAndSetIfChanged(ref field, value); } = true;

        public bool TradingViewCharts
        {
            get => field;
            set
            {
                this.RaiseAndSetIfChanged(ref field, value);
                // ShowTradingViewActions is derived from this flag, so its change is announced
                // here too; without this, a bound view would keep showing the old value.
                RaisePropertyChanged(nameof(ShowTradingViewActions));
            }
        }

        public bool ShowSessionStartLine { get => field; set => this.RaiseAndSetIfChanged(ref field, value); } = false;

        /// <summary>
        /// True only in crypto mode while TradingView charts are off.
        /// </summary>
        public bool ShowTradingViewActions => ProductContext.Current.IsCrypto && !TradingViewCharts;

        /// <summary>
        /// Both commands are created in the constructor, and each wraps one parameterless method.
        /// </summary>
        internal ReactiveCommand<Unit, Unit> InitializeDefaultCommand { get; private set; }

        internal ReactiveCommand<Unit, Unit> ConvertToVChartsCommand { get; private set; }

        internal RenderType RenderPrice { get => field; set => this.RaiseAndSetIfChanged(ref field, value); } = RenderType.Candle;

        /// <summary>
        /// Presents RenderPrice as a bool: true selects Bar and false selects Candle, so any other
        /// RenderType reads as false. The extra notification announces ShowBars itself, since
        /// RaiseAndSetIfChanged on RenderPrice announces only RenderPrice.
        /// </summary>
        internal bool ShowBars { get => RenderPrice == RenderType.Bar; set { RenderPrice = value ? RenderType.Bar : RenderType.Candle; RaisePropertyChanged(); } }

        /// <summary>
        /// The getter returns true whatever is assigned; assignments from LoadFromDB and
        /// InitializeDefault only raise notification.
        /// </summary>
        internal bool ShowButtons { get => true; set => this.RaiseAndSetIfChanged(ref field, value); }

        internal ChartLayout DefaultLayout
        {
            // On first get, the instance field takes the shared static layout itself, not a clone,
            // so every instance that got it this way refers to the same object.
            get => field ??= (_default ??= new ChartLayout
            {
                Plots =
                [
                    new()
                    {
                        // One main plot at half height with a 100-pixel minimum, carrying a volume
                        // indicator and a LazyScalpBoard indicator.
                        IsMain = true,
                        HeightPercent = 50,
                        MinHeightPixels = 100,
                        CustomIndicators =
                        [
                            new ChartIndicator { ScaleType = IndicatorScaleType.Volume, Type = IndicatorType.Volume, Settings = new VolumeIndicatorSettings() },
                            new ChartIndicator { ScaleType = IndicatorScaleType.None, Type = IndicatorType.LazyScalpBoard, Settings = new LazyScalpSettings(false) }
                        ]
                    }
                ]
            });
            [param: AllowNull]
            set
            {
                // A null assignment, such as LoadFromDB finding no row, falls back to the shared
                // default, building it here if no get has done so yet. This build passes true to
                // LazyScalpSettings where the getter passes false.
                value ??= (_default ??= new ChartLayout
                {
                    Plots =
                    [
                        new()
                        {
                            IsMain = true,
                            HeightPercent = 50,
                            MinHeightPixels = 100,
                            CustomIndicators =
                            [
                                new ChartIndicator { ScaleType = IndicatorScaleType.Volume, Type = IndicatorType.Volume, Settings = new VolumeIndicatorSettings() },
                                new ChartIndicator { ScaleType = IndicatorScaleType.None, Type = IndicatorType.LazyScalpBoard, Settings = new LazyScalpSettings(true) }
                            ]
                        }
                    ]
                });

                // Stores a clone, so after a set this instance holds neither the caller's object
                // nor the shared default.
                field = value?.Clone();
            }
        }

        /// <summary>
        /// Последняя точка, по X, уровней
        /// </summary>
        internal int LastEditX { get; set; } = 0;

        /// <summary>
        /// Последняя точка, по Y, уровней
        /// </summary>
        internal int LastEditY { get; set; } = 0;

        /// <summary>
        /// Saved through AsString and loaded through FromString, with Line as the load fallback.
        /// </summary>
        internal VDrawingObjectType LastLineDrawingType { get; set; } = default;

        /// <summary>
        /// Creates the two commands only. Property values stay at their initializers until
        /// LoadFromDB or InitializeDefault runs.
        /// </summary>
        public ChartConfig()
        {
            InitializeDefaultCommand = ReactiveCommand.Create(InitializeDefault);

            ConvertToVChartsCommand = ReactiveCommand.Create(ConvertToVCharts);
        }

        /// <summary>
        /// Only the first argument is used, and calling with no arguments throws. For example,
        /// GetPropertyID("Grid") gives "ChartConfig.Grid", the key both SaveToDB and LoadFromDB
        /// use.
        /// </summary>
        public string GetPropertyID(params object[] properties)
		    => $"{nameof(ChartConfig)}.{properties[0]}";

        /// <summary>
        /// Only adds the rows to the context as new tracked entities; they reach the database when
        /// the caller saves the context's changes. Bools are written with bool.ToString as "True"
        /// or "False", which bool.TryParse reads back regardless of case. Numbers use the invariant
        /// culture, so the text parses the same under any locale.
        /// </summary>
        public void SaveToDB(DbContext context)
            => context.AddRange(new DBSettingItem(GetPropertyID(nameof(Grid)), Grid.ToString()),
							    new DBSettingItem(GetPropertyID(nameof(ShowCurrentPrice)), ShowCurrentPrice.ToString()),
                                new DBSettingItem(GetPropertyID(nameof(ShowDeals)), ShowDeals.ToString()),
                                new DBSettingItem(GetPropertyID(nameof(ShowOrders)), ShowOrders.ToString()),
                                new DBSettingItem(GetPropertyID(nameof(Magnet)), Magnet.ToString()),
                                new DBSettingItem(GetPropertyID(nameof(ShowDayExtremes)), ShowDayExtremes.ToString()),
                                new DBSettingItem(GetPropertyID(nameof(ShowWatermark)), ShowWatermark.ToString()),
                                new DBSettingItem(GetPropertyID(nameof(ShowTimeToNext)), ShowTimeToNext.ToString()),
                                new DBSettingItem(GetPropertyID(nameof(TradingViewSettings)), JsonSerializer.Generic.Utf16.Serialize(TradingViewSettings)),
                                new DBSettingItem(GetPropertyID(nameof(ShowPosition)), ShowPosition.ToString()),
                                new DBSettingItem(GetPropertyID(nameof(SeriesSettings)), JsonSerializer.Generic.Utf16.Serialize(SeriesSettings)),
                                new DBSettingItem(GetPropertyID(nameof(TradingViewOverrides)), JsonSerializer.Generic.Utf16.Serialize(TradingViewOverrides)),
                                new DBSettingItem(GetPropertyID(nameof(TradingViewOiStyle)), TradingViewOiStyle),
                                new DBSettingItem(GetPropertyID(nameof(OpenInterestMeasures)), JsonSerializer.Generic.Utf16.Serialize(OpenInterestMeasures)),
                                new DBSettingItem(GetPropertyID(nameof(ShowPriceChangesInTab)), ShowPriceChangesInTab.ToString()),
                                new DBSettingItem(GetPropertyID(nameof(ShowVolumeInTab)), ShowVolumeInTab.ToString()),
                                new DBSettingItem(GetPropertyID(nameof(PnlSettings)), DBSettingItemBase.ToString(PnlSettings)),
                                new DBSettingItem(GetPropertyID(nameof(ShowExchangeIconInTab)), ShowExchangeIconInTab.ToString()),
                                new DBSettingItem(GetPropertyID(nameof(ChartType)), ChartType.ToString(CultureInfo.InvariantCulture)),
                                new DBSettingItem(GetPropertyID(nameof(NavigationVisibility)), NavigationVisibility),
                                new DBSettingItem(GetPropertyID(nameof(SyncCross)), SyncCross.ToString()),
                                new DBSettingItem(GetPropertyID(nameof(RenderPrice)), RenderPrice.AsString()),
                                new DBSettingItem(GetPropertyID(nameof(LastLineDrawingType)), LastLineDrawingType.AsString()),
                                new DBSettingItem(GetPropertyID(nameof(LastEditX)), LastEditX.ToString(CultureInfo.InvariantCulture)),
                                new DBSettingItem(GetPropertyID(nameof(LastEditY)), LastEditY.ToString(CultureInfo.InvariantCulture)),
                                new DBSettingItem(GetPropertyID(nameof(ShowButtons)), ShowButtons.ToString()),
                                new DBSettingItem(GetPropertyID(nameof(DefaultLayout)), DefaultLayout.Serialize()),
                                new DBSettingItem(GetPropertyID(nameof(TradingViewCharts)), TradingViewCharts.ToString()),
                                new DBSettingItem(GetPropertyID(nameof(ShowSessionStartLine)), ShowSessionStartLine.ToString()),
                                new DBSettingItem(GetPropertyID(nameof(MinimalShortSymbolsCount)), _minimalShortSymbolsCount.ToString(CultureInfo.InvariantCulture)));

        /// <summary>
        /// Each setting is looked up by its key with Find and assigned through its property, so
        /// bound views are notified. A missing or unparseable row gives the default named on that
        /// line, not the field initializer. All steps share one try block: an exception, for
        /// example from long.Parse on a malformed last version, is logged and skips every later
        /// setting, which keep their previous values.
        /// </summary>
        public void LoadFromDB(DbContext context)
        {
            try
            {
                var item = context.Find<DBSettingItem>(GetPropertyID(nameof(Grid)));
                Grid = item != null && bool.TryParse(item.Data, out var value) ? value : true;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowCurrentPrice)));
                ShowCurrentPrice = item != null && bool.TryParse(item.Data, out value) ? value : true;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowDeals)));
                ShowDeals = item != null && bool.TryParse(item.Data, out value) ? value : false;
                
                item = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowButtons)));
                ShowButtons = item != null && bool.TryParse(item.Data, out value) ? value : true;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowTimeToNext)));
                ShowTimeToNext = item != null && bool.TryParse(item.Data, out value) ? value : false;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowOrders)));
                ShowOrders = item != null && bool.TryParse(item.Data, out value) ? value : false;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(Magnet)));
                Magnet = item != null && bool.TryParse(item.Data, out value) ? value : false;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowDayExtremes)));
                ShowDayExtremes = item != null && bool.TryParse(item.Data, out value) ? value : false;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowWatermark)));
                ShowWatermark = item != null && bool.TryParse(item.Data, out value) ? value : true;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(TradingViewSettings)));
                // Blank or missing text gives an empty ordinal dictionary; otherwise the
                // dictionary is deserialised by SpanJson.
                TradingViewSettings = item == null || string.IsNullOrWhiteSpace(item.Data) ? 
                    new(StringComparer.Ordinal) : 
                    JsonSerializer.Generic.Utf16.Deserialize<Dictionary<string, string>>(item.Data);

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowPosition)));
                ShowPosition = item != null && bool.TryParse(item.Data, out value) ? value : true;
                
                // Iterates over a copied key array, because removing from a dictionary while
                // enumerating its live Keys would throw.
                foreach (var key in TradingViewSettings.Keys.ToArray())
                {
                    if (TradingViewSettings[key] is null || TradingViewSettings[key] is "null")
                        TradingViewSettings.Remove(key);
                }

                // Runs only when the last recorded program version differs from the current one.
                if (!GeneralConfig.LastVersion.Equals(ProgramCore.Version, StringComparison.Ordinal))
                {
                    var addPlus = false;
                    var parts = GeneralConfig.LastVersion.Split('.');
                    // A last version with fewer than three dot-separated parts always gets the
                    // flag.
                    if (parts.Length > 2)
                    {
                        var major = long.Parse(parts[0], CultureInfo.InvariantCulture);
                        var minor = long.Parse(parts[1], CultureInfo.InvariantCulture);
                        var build = long.Parse(parts[2], CultureInfo.InvariantCulture);
                        // Packs the version into one number, with three decimal digits each for
                        // minor and build. "5.1.12" gives 5,001,012, which is below 5,002,000, so
                        // the flag is added; "5.2.0" gives exactly 5,002,000, so it is not.
                        // Non-numeric parts throw and end the load through the catch.
                        if (major * 1000 * 1000 + minor * 1000 + build < 5_002_000)
                            addPlus = true;
                    }
                    else addPlus = true;

                    // Sets the key to "true" whether or not it was present: TryAdd covers the
                    // absent case and the indexer overwrites an existing value.
                    if (addPlus && !TradingViewSettings.TryAdd("tradingview.add_plus_button", "true"))
                        TradingViewSettings["tradingview.add_plus_button"] = "true";
                }
                
                item = context.Find<DBSettingItem>(GetPropertyID(nameof(SeriesSettings)));
                if (item != null && !string.IsNullOrWhiteSpace(item.Data))
                {
                    // Replaced only for a non-blank row; the values are then normalised in place.
                    SeriesSettings = JsonSerializer.Generic.Utf16.Deserialize<Dictionary<int, SeriesSettings>>(item.Data);
                    foreach (var configId in SeriesSettings.Keys.ToArray())
                    {
                        if (SeriesSettings[configId] is not { } configSettings)
                            continue;

                        // Converts each value to invariant text, then back into a bool, a decimal
                        // or a string. Keys are copied first because entries are removed or
                        // replaced inside the loop.
                        foreach (var tf in configSettings.Values.Keys.ToArray())
                        {
                            var raw = configSettings.Values[tf];
                            // Invariant formatting keeps a dot decimal separator regardless of the
                            // system locale, matching the invariant parse below.
                            var text = raw is null ? null : Convert.ToString(raw, CultureInfo.InvariantCulture);
                            if (text is null)
                            {
                                // Null entries are dropped from the timeframe map.
                                configSettings.Values.Remove(tf);
                                continue;
                            }

                            // "true" or "false" in any letter case becomes a bool.
                            if (text.Equals("true", StringComparison.OrdinalIgnoreCase))
                                configSettings.Values[tf] = true;
                            else if (text.Equals("false", StringComparison.OrdinalIgnoreCase))
                                configSettings.Values[tf] = false;
                            else
                            {
                                var parsed = decimal.TryParse(text, CultureInfo.InvariantCulture, out var dec);
                                // Keeps the decimal only if it prints back to exactly the same
                                // text. "1.50" stays the decimal 1.50 because decimal keeps its
                                // scale, while "007" parses to 7, prints as "7", and so stays the
                                // string "007".
                                parsed &= dec.ToString(CultureInfo.InvariantCulture).Equals(text, StringComparison.Ordinal);
                                configSettings.Values[tf] = parsed ? dec : text;
                            }
                        }
                    }
                }

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(TradingViewOverrides)));
                // Removes literal null:null pairs from the JSON text before deserialising. The
                // first Replace removes such a pair when a comma follows it; the second removes
                // one when a comma precedes it.
                TradingViewOverrides = item == null || string.IsNullOrWhiteSpace(item.Data) ?
                    new(StringComparer.Ordinal) :
                    JsonSerializer.Generic.Utf16.Deserialize<Dictionary<string, string>>(
                        item.Data
                            .Replace("null:null,", string.Empty, StringComparison.Ordinal)
                            .Replace(",null:null", string.Empty, StringComparison.Ordinal));
                foreach (var key in TradingViewOverrides.Keys.ToArray())
                {
                    if (TradingViewOverrides[key] is null || TradingViewOverrides[key] is "null")
                        TradingViewOverrides.Remove(key);
                }

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(TradingViewOiStyle)));
                // Stored as raw text; a missing row gives an empty string.
                TradingViewOiStyle = item?.Data ?? string.Empty;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(OpenInterestMeasures)));
                // Same rule as TradingViewSettings: blank or missing text gives an empty ordinal
                // dictionary.
                OpenInterestMeasures = item == null || string.IsNullOrWhiteSpace(item.Data)
                    ? new(StringComparer.Ordinal)
                    : JsonSerializer.Generic.Utf16.Deserialize<Dictionary<string, string>>(item.Data);

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowPriceChangesInTab)));
                ShowPriceChangesInTab = item != null && bool.TryParse(item.Data, out value) ? value : true;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowVolumeInTab)));
                ShowVolumeInTab = item != null && bool.TryParse(item.Data, out value) ? value : true;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(PnlSettings)));
                // With no row, the four default columns are used; with a row, the defaults are
                // passed to FromStringToValues along with the stored text.
                PnlSettings = item == null ? new AvaloniaList<ChartPnLSettingsType>(_defaultPnlsettings) : new AvaloniaList<ChartPnLSettingsType>(item.FromStringToValues(_defaultPnlsettings));

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowExchangeIconInTab)));
                ShowExchangeIconInTab = item != null && bool.TryParse(item.Data, out value) ? value : true;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(ChartType)));
                // A missing row or non-integer text gives 1.
                ChartType = item == null ? 1 : int.TryParse(item.Data, CultureInfo.InvariantCulture, out var numValue) ? numValue : 1;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(NavigationVisibility)));
                // Missing or blank text falls back to "alwaysOff", the same value
                // InitializeDefault sets.
                NavigationVisibility = item == null || string.IsNullOrWhiteSpace(item.Data) ? "alwaysOff" : item.Data;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(SyncCross)));
                SyncCross = item != null && bool.TryParse(item.Data, out value) ? value : true;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(RenderPrice)));
                // Candle is both the missing-row default and the fallback passed to FromString;
                // assigning here also changes what ShowBars reads.
                RenderPrice = item == null ? RenderType.Candle : item.Data.FromString<RenderType>(RenderType.Candle);

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(LastLineDrawingType)));
                LastLineDrawingType = item == null ? VDrawingObjectType.Line : item.Data.FromString<VDrawingObjectType>(VDrawingObjectType.Line);

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(LastEditX)));
                // Both coordinates default to 100 when missing or not an integer, although the
                // field initializers are 0.
                LastEditX = item == null ? 100 : int.TryParse(item.Data, CultureInfo.InvariantCulture, out numValue) ? numValue : 100;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(LastEditY)));
                LastEditY = item == null ? 100 : int.TryParse(item.Data, CultureInfo.InvariantCulture, out numValue) ? numValue : 100;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowButtons)));
                ShowButtons = item != null && bool.TryParse(item.Data, out value) ? value : true;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(DefaultLayout)));
                // A missing row assigns null, which the DefaultLayout setter turns into the shared
                // default; a present row is deserialised and then cloned by the setter.
                DefaultLayout = item != null ? ChartLayout.Deserialize(item.Data) : null;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(TradingViewCharts)));
                // Assigning through the property also announces ShowTradingViewActions.
                TradingViewCharts = item != null && bool.TryParse(item.Data, out value) ? value : false;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowSessionStartLine)));
                ShowSessionStartLine = item != null && bool.TryParse(item.Data, out value) ? value : false;

                item = context.Find<DBSettingItem>(GetPropertyID(nameof(MinimalShortSymbolsCount)));
                // A missing row, non-numeric text, or a number outside 0 to 255 gives 0.
                MinimalShortSymbolsCount = item != null && byte.TryParse(item.Data, CultureInfo.InvariantCulture, out var byteValue) ? byteValue : (byte)0;
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so a failed load leaves this object
                // partly loaded instead of failing the caller.
                ProgramCore.LogManager.Logging(AppNotification.DBLoadingConfigError, ex);
            }
        }

        /// <summary>
        /// Конвертировать обычные графики (свешники) в графики вкладок 
        /// </summary>
        internal void ConvertToVCharts()
            => ProgramCore.DockingManager.ConvertChartsToVCharts();

        /// <summary>
        /// Инициализация настроек по умолчанию
        /// </summary>
        internal void InitializeDefault()
        {
            // Resets only display flags, PnL columns and TradingViewSettings. ChartType,
            // RenderPrice, DefaultLayout, SeriesSettings, TradingViewOverrides,
            // OpenInterestMeasures and the last-edit values keep their current values.
            NavigationVisibility = "alwaysOff";
            Grid = true;
            ShowCurrentPrice = true;
            Magnet = false;
            ShowDayExtremes = false;
            ShowTimeToNext = false;
            ShowWatermark = true;
            SyncCross = true;
            ShowButtons = true;
            ShowDeals = false;
            ShowOrders = false;
            ShowPosition = true;
            // Copies the default columns into a new list, so later edits to the list leave the
            // defaults untouched.
            PnlSettings = new(_defaultPnlsettings);
            // Replaces the whole dictionary, so all other TradingView settings are discarded and
            // only the plus-button flag remains; this property raises no change notification.
            TradingViewSettings = new(StringComparer.Ordinal) { { "tradingview.add_plus_button", "true" } };
            ShowPriceChangesInTab = true;
            ShowVolumeInTab = true;
            ShowExchangeIconInTab = true;
            ShowSessionStartLine = false;
        }
    }
}
