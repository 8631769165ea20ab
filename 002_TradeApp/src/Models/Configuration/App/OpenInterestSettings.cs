/*
 * Holds the open interest indicator's chart settings and works out which futures symbols its data
 * comes from. GetOISubscribes turns a chart symbol and timeframe into a map of source futures
 * symbols to kline intervals. When no exchange is selected it picks a default, and it records the
 * resolved symbols and NoData on the instance. Measure units are stored per base exchange in the
 * global chart config and saved through a deferred executor. Colors, labels, OHLC and display mode
 * sit in static fields shared by every instance, while exchanges, measure, symbols and NoData
 * belong to each instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using SpanJson;
using SkiaSharp;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.VChart;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.Windows.ChartNew.Elements;
using TradeApp.Windows.ChartNew.Settings;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Models.Configuration.App;

/// <summary>
/// Serialization goes through IndicatorSettingsCustomSerializer instead of SpanJson's default
/// member mapping.
/// </summary>
[JsonCustomSerializer(typeof(IndicatorSettingsCustomSerializer))]
internal sealed class OpenInterestSettings : IIndicatorSettings, INotifyPropertyChanged
{
    /// <summary>
    /// Static, so measure saves from every instance go through this one deferred executor.
    /// </summary>
    private static readonly DeferredExecutor SaveMeasuresExecutor = new(2000);

    private bool _noData;
    private ExchangeType[] _exchanges;
    private Measure _measureUnit;
    /// <summary>
    /// These candle colors are static: setting one through any instance changes it for all, and
    /// each new instance reassigns them from the Default properties.
    /// </summary>
    private static SKColor _upFillColor;
    private static SKColor _downBorderColor;
    private static SKColor _upBorderColor;
    private static SKColor _downWickColor;
    private static SKColor _upWickColor;
    private static SKColor _downFillColor;
    private List<Symbol> _symbols;

    // ReSharper disable once InconsistentNaming
    private static bool _showOHLC;

    // ReSharper disable once InconsistentNaming
    private static bool _showLabels = true;

    /// <summary>
    /// Static like the colors, so the display mode is shared by all instances and starts as
    /// Candles.
    /// </summary>
    private static IndicatorDisplayMode _displayMode = IndicatorDisplayMode.Candles;

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Raised only by the Exchanges setter, separately from PropertyChanged, with the property name
    /// Exchanges.
    /// </summary>
    public event PropertyChangedEventHandler OpeninterestSubscribeChanged;

    public bool OnlyLabel => false;

    /// <summary>
    /// One-shot flag read by the next GetOISubscribes call, which clears it and, if exactly one
    /// exchange is selected, adopts that exchange's saved measure.
    /// </summary>
    private bool _takesExchangeMeasure;

    /// <summary>
    /// Runs once when the type is first used and seeds the Default colors from the theme's candle
    /// colors; later color setters overwrite them.
    /// </summary>
    static OpenInterestSettings()
    {
        DefaultUpFillColor = ThemeSettings.Instance.Candles.UpFill;
        DefaultDownFillColor = ThemeSettings.Instance.Candles.DownFill;
        DefaultUpBorderColor = ThemeSettings.Instance.Candles.UpBorder;
        DefaultDownBorderColor = ThemeSettings.Instance.Candles.DownBorder;
        DefaultUpWickColor = ThemeSettings.Instance.Candles.UpWick;
        DefaultDownWickColor = ThemeSettings.Instance.Candles.DownWick;
    }

    /// <summary>
    /// With check false or no default layout, the instance keeps the built-in state: Coin measure,
    /// no exchanges, NoData true. Otherwise every open interest indicator in every plot of the
    /// default layout is copied in turn, so the last one found wins.
    /// </summary>
    public OpenInterestSettings(bool check = true)
    {
        _symbols = new List<Symbol>();

        _upFillColor = DefaultUpFillColor;
        _downFillColor = DefaultDownFillColor;
        _upBorderColor = DefaultUpBorderColor;
        _downBorderColor = DefaultDownBorderColor;
        _upWickColor = DefaultUpWickColor;
        _downWickColor = DefaultDownWickColor;
        _measureUnit = Measure.Coin;
        _exchanges = [];
        _noData = true;

        if (!check || ProgramCore.ConfigManager.Chart.DefaultLayout == null)
        {
            return;
        }

        // Try to load settings from the default layout
        foreach (var plot in ProgramCore.ConfigManager.Chart.DefaultLayout.Plots)
        {
            foreach (var indicator in plot.CustomIndicators)
            {
                if (indicator != null
                    && indicator.Type == IndicatorType.OpenInterest
                    && indicator.Settings is OpenInterestSettings settings)
                {
                    CopyFrom(settings);
                }
            }
        }
    }

    /// <summary>
    /// Returns the manager's own list; GetDefaultExchange indexes it, so it must not be empty when
    /// that method runs.
    /// </summary>
    internal static List<ExchangeType> SupportedExchanges
        => ProgramCore.OpenInterestManager.SupportedExchanges;

    internal static bool ShowWicks => true;

    /// <summary>
    /// Because this is false, GetOISubscribes rejects any timeframe whose numeric value is below
    /// 60.
    /// </summary>
    internal static bool ShowOnSeconds => false;

    internal static bool ShowAreaOnTradingView => false;

    internal bool SeparateExchanges => false;

    /// <summary>
    /// Every color setter writes its Default property, so a new instance starts with the colors
    /// chosen last on any instance.
    /// </summary>
    internal static SKColor DefaultUpFillColor { get; set; }

    internal static SKColor DefaultDownBorderColor { get; set; }

    internal static SKColor DefaultUpBorderColor { get; set; }

    internal static SKColor DefaultDownWickColor { get; set; }

    internal static SKColor DefaultUpWickColor { get; set; }

    internal static SKColor DefaultDownFillColor { get; set; }

    /// <summary>
    /// The constructor runs with check true, so the default layout is copied first and the
    /// initializer then overwrites it. _exchanges is set directly, so OpeninterestSubscribeChanged
    /// does not fire, and Symbols is not copied.
    /// </summary>
    public IIndicatorSettings Clone() => new OpenInterestSettings
    {
        _exchanges = (ExchangeType[])Exchanges.Clone(),
        MeasureUnit = MeasureUnit,
        DownBorderColor = DownBorderColor,
        DownFillColor = DownFillColor,
        DownWickColor = DownWickColor,
        ShowLabels = ShowLabels,
        ShowOHLC = ShowOHLC,
        UpBorderColor = UpBorderColor,
        UpFillColor = UpFillColor,
        UpWickColor = UpWickColor,
        NoData = NoData,
        DisplayMode = DisplayMode,
    };

    public ExchangeType[] Exchanges
    {
        get => _exchanges;
        set
        {
            // Compares references: assigning a new array with the same contents still raises
            // OpeninterestSubscribeChanged.
            if (_exchanges == value)
            {
                return;
            }

            _exchanges = value;
            NotifyOpeninterestSubscribe();
        }
    }

    public Measure MeasureUnit
    {
        get => _measureUnit;
        set
        {
            if (_measureUnit == value)
            {
                return;
            }

            _measureUnit = value;
            NotifyPropChanged();
        }
    }

    public IndicatorDisplayMode DisplayMode
    {
        get => _displayMode;
        set
        {
            if (_displayMode == value)
            {
                return;
            }

            _displayMode = value;
            NotifyPropChanged();
        }
    }

    public bool ShowLabels
    {
        get => _showLabels;
        set
        {
            if (_showLabels == value)
            {
                return;
            }

            _showLabels = value;
            NotifyPropChanged();
        }
    }

    public bool ShowOHLC
    {
        get => _showOHLC;
        set
        {
            if (_showOHLC == value)
            {
                return;
            }

            _showOHLC = value;
            NotifyPropChanged();
        }
    }

    internal SKColor UpFillColor
    {
        get => _upFillColor;
        set
        {
            if (_upFillColor == value)
            {
                return;
            }

            // Also updating the default makes instances created later, which copy the defaults,
            // start with this color.
            DefaultUpFillColor = value;
            _upFillColor = value;
            NotifyPropChanged();
        }
    }

    internal SKColor DownFillColor
    {
        get => _downFillColor;
        set
        {
            if (_downFillColor == value)
            {
                return;
            }

            DefaultDownFillColor = value;
            _downFillColor = value;
            NotifyPropChanged();
        }
    }

    internal SKColor UpBorderColor
    {
        get => _upBorderColor;
        set
        {
            if (_upBorderColor == value)
            {
                return;
            }

            DefaultUpBorderColor = value;
            _upBorderColor = value;
            NotifyPropChanged();
        }
    }

    internal SKColor DownBorderColor
    {
        get => _downBorderColor;
        set
        {
            if (_downBorderColor == value)
            {
                return;
            }

            DefaultDownBorderColor = value;
            _downBorderColor = value;
            NotifyPropChanged();
        }
    }

    internal SKColor UpWickColor
    {
        get => _upWickColor;
        set
        {
            if (_upWickColor == value)
            {
                return;
            }

            DefaultUpWickColor = value;
            _upWickColor = value;
            NotifyPropChanged();
        }
    }

    internal SKColor DownWickColor
    {
        get => _downWickColor;
        set
        {
            if (_downWickColor == value)
            {
                return;
            }

            DefaultDownWickColor = value;
            _downWickColor = value;
            NotifyPropChanged();
        }
    }

    internal bool NoData
    {
        get => _noData;
        set
        {
            if (_noData == value)
            {
                return;
            }

            _noData = value;
            NotifyPropChanged();
        }
    }

    internal List<Symbol> Symbols
    {
        get => _symbols;
        private set => _symbols = value;
    }

    internal bool TakesExchangeMeasure
    {
        get => _takesExchangeMeasure;
        set => _takesExchangeMeasure = value;
    }

    /// <summary>
    /// Each early exit clears Symbols, sets NoData and returns an empty map. The exits are: no
    /// supported exchanges, a null symbol, or a timeframe below 60 while ShowOnSeconds is false.
    /// </summary>
    public Dictionary<Symbol, KlineIntervalType> GetOISubscribes(Symbol symbol, KlineIntervalType timeFrame)
    {
        if (SupportedExchanges.Count == 0)
        {
            NoData = true;
            Symbols = [];
            return [];
        }

        if (symbol == null)
        {
            NoData = true;
            Symbols = [];
            return [];
        }

        if (!ShowOnSeconds && (int)timeFrame < 60)
        {
            NoData = true;
            Symbols = [];
            return [];
        }

        // A null or empty selection becomes a single default exchange, written to the field so no
        // subscription event fires.
        _exchanges ??= [];
        if (Exchanges.Length == 0)
        {
            _exchanges = [GetDefaultExchange(symbol)];
        }

        if (_takesExchangeMeasure)
        {
            // Cleared before the check, so the flag applies once even when no measure is saved for
            // the exchange.
            _takesExchangeMeasure = false;
            if (Exchanges is [var selectedExchange]
                && GetExchangeMeasure(selectedExchange) is { } measure)
            {
                MeasureUnit = measure;
            }
        }

        var result = new Dictionary<Symbol, KlineIntervalType>();
        var interval = (int)timeFrame < 60 ? KlineIntervalType.OneMinute : timeFrame;

        // Exchanges are reduced to base types before lookup, and TryAdd keeps one entry when two
        // exchanges resolve to the same future. For exchanges [X, Y] where only X has a matching
        // future, the result has one entry and NoData is false.
        foreach (var exchange in Exchanges)
        {
            var source = GetSourceSymbol(symbol, exchange.GetBaseExchangeType());
            if (source != null)
            {
                result.TryAdd(source, interval);
            }
        }

        NoData = result.Count == 0;
        Symbols = result.Keys.ToList();
        return result;
    }

    public Dictionary<Symbol, Dictionary<KlineIntervalType, int>> GetSubscribes(Symbol symbol, KlineIntervalType timeFrame)
    {
        return [];
    }

    /// <summary>
    /// Resolves the futures symbol on the given base exchange that supplies open interest for a
    /// chart symbol. A future chart symbol is used itself; otherwise its RelatedSymbol is tried, if
    /// that is a future on the same exchange.
    /// </summary>
    internal static Symbol GetSourceSymbol(Symbol chartSymbol, ExchangeType exchange)
    {
        exchange = exchange.GetBaseExchangeType();
        var source = chartSymbol.Type == SymbolType.Future
            ? chartSymbol
            : chartSymbol.RelatedSymbol;
        if (source?.Type == SymbolType.Future && source.Exchange == exchange)
        {
            return source;
        }

        // When there is no related symbol, this falls back to the chart symbol's group; a null
        // group leaves nothing to match.
        var groupName = source?.GroupName ?? chartSymbol.GroupName;
        if (groupName == null)
        {
            return null;
        }

        // Gives null when the exchange has no storage; otherwise the first future in the
        // same-named symbol group there, or null if the group has none.
        var exchangeStorage = ExchangeStorage.GetAll().FirstOrDefault(item => item.Type == exchange);
        return exchangeStorage?.SymbolStorage
            .GetSymbolsGroup(groupName)
            .Find(item => item.Type == SymbolType.Future);
    }

    /// <summary>
    /// Preference order: the chart's own base exchange if it is supported and has a matching
    /// future, then the first supported exchange with one.
    /// </summary>
    internal static ExchangeType GetDefaultExchange(Symbol chartSymbol)
    {
        var supported = SupportedExchanges;
        var baseExchange = chartSymbol.Exchange.GetBaseExchangeType();
        if (supported.Contains(baseExchange)
            && GetSourceSymbol(chartSymbol, baseExchange) != null)
        {
            return baseExchange;
        }

        foreach (var exchange in supported)
        {
            if (GetSourceSymbol(chartSymbol, exchange) != null)
            {
                return exchange;
            }
        }

        // Reached when no supported exchange has a matching future; supported[0] throws on an
        // empty list, which GetOISubscribes rules out before calling.
        return supported.Contains(baseExchange) ? baseExchange : supported[0];
    }

    /// <summary>
    /// Gives null when nothing is stored for the base exchange or the stored text does not parse as
    /// a Measure.
    /// </summary>
    internal static Measure? GetExchangeMeasure(ExchangeType exchange)
    {
        if (!ProgramCore.ConfigManager.Chart.OpenInterestMeasures.TryGetValue(
                exchange.GetBaseExchangeType().ToString(),
                out var measureName)
            || !Enum.TryParse<Measure>(measureName, out var measure))
        {
            return null;
        }

        return measure;
    }

    internal static void SaveExchangeMeasure(ExchangeType exchange, Measure measure)
    {
        var key = exchange.GetBaseExchangeType().ToString();
        var measureName = measure.ToString();
        // Ordinal comparison; an unchanged value skips both the config write and the deferred
        // save.
        if (ProgramCore.ConfigManager.Chart.OpenInterestMeasures.TryGetValue(key, out var currentMeasure)
            && string.Equals(currentMeasure, measureName, System.StringComparison.Ordinal))
        {
            return;
        }

        ProgramCore.ConfigManager.Chart.OpenInterestMeasures[key] = measureName;

        // Источник и единица расчёта относятся к площадке, а не к конкретному инструменту.
        // Общий короткий таймер сохраняет последний выбор пользователя без записи после каждого клика.
        SaveMeasuresExecutor.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
    }

    /// <summary>
    /// Persists only when exactly one exchange is selected; multi-exchange selections leave the
    /// stored measures untouched.
    /// </summary>
    internal void SaveExchangeMeasure()
    {
        if (Exchanges is [var exchange])
        {
            SaveExchangeMeasure(exchange, MeasureUnit);
        }
    }

    /// <summary>
    /// Raises no event; the next GetOISubscribes call then replaces the empty selection with a
    /// default exchange.
    /// </summary>
    internal void ResetExchanges()
    {
        _exchanges = [];
    }

    /// <summary>
    /// Compares as sets of base exchange types, so order, duplicates and derived variants of one
    /// base are ignored, and a null array counts as empty.
    /// </summary>
    internal bool HasSameExchanges(OpenInterestSettings other)
    {
        return GetBaseExchangeSet(Exchanges).SetEquals(GetBaseExchangeSet(other.Exchanges));
    }

    internal static HashSet<ExchangeType> GetBaseExchangeSet(ExchangeType[] exchanges)
    {
        return (exchanges ?? [])
            .Select(exchange => exchange.GetBaseExchangeType())
            .ToHashSet();
    }

    /// <summary>
    /// Exchanges are copied without raising OpeninterestSubscribeChanged. The other values go
    /// through their setters, so each changed one raises PropertyChanged and each color also
    /// updates its default. Symbols and the measure flag are not copied.
    /// </summary>
    internal void CopyFrom(OpenInterestSettings setting)
    {
        _exchanges = (ExchangeType[])setting.Exchanges.Clone();
        MeasureUnit = setting.MeasureUnit;
        DownBorderColor = setting.DownBorderColor;
        DownFillColor = setting.DownFillColor;
        DownWickColor = setting.DownWickColor;
        ShowLabels = setting.ShowLabels;
        ShowOHLC = setting.ShowOHLC;
        UpBorderColor = setting.UpBorderColor;
        UpFillColor = setting.UpFillColor;
        UpWickColor = setting.UpWickColor;
        NoData = setting.NoData;
        DisplayMode = setting.DisplayMode;
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters pass no argument.
    /// </summary>
    private void NotifyPropChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void NotifyOpeninterestSubscribe([CallerMemberName] string propertyName = null)
    {
        OpeninterestSubscribeChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
