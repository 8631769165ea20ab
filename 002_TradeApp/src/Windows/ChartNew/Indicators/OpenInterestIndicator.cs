/*
 * Draws open interest for one or more chart symbols as a candlestick or area series under the
 * price chart, together with its header labels and hover hit-testing. InternalBuildMiddle fetches
 * per-symbol snapshots through GetCombinedSnapshot, which sums them per start time into a cached,
 * lock-guarded array. It then pads a value range, pushes it to the value axis and emits render
 * commands, storing candle hit rectangles and area geometry that InternalHover later reads.
 * DrawLabelsImpl lays out the name, exchange icons, hovered value and OHLC row, and publishes
 * their rectangles for hover checks. Settings events reset the cache and broadcast an update
 * message.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Avalonia;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Threading;
using SkiaSharp;
using Svg.Skia;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Controls.VChart.Settings;
using TradeApp.Core;
using TradeApp.Core.Bus.GeneralMessages.VChart;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Braroro.OpenInterest;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.ChartNew.Elements;
using TradeApp.Windows.ChartNew.Settings;
using TradeApp.Windows.DOM.Elements;
using Braroro.Enums;
using Braroro.Utils;
using ColorType = SkiaSharp.SKColor;

namespace TradeApp.Windows.ChartNew.Indicators;

/// <summary>
/// Indicator area with a custom value scale; its own min/max are computed during the build pass and
/// handed back by CalculateMinMax.
/// </summary>
internal sealed class OpenInterestIndicator : IndicatorArea
{
    /// <summary>
    /// Shared static cursor, assigned to every instance's HoveredCursor in the constructor.
    /// </summary>
    public static Cursor HoveredCursorIntrenal { get; set; } = new(StandardCursorType.Hand);

    /// <summary>
    /// Letters drawn before each OHLC value; the leading spaces separate one value from the next
    /// label, and their widths are measured once in UpdateSettings.
    /// </summary>
    private static readonly string[] OhlcLabels = { "O", "  H", "  L", "  C" };
    /// <summary>
    /// Thresholds for FormatValue, ordered from the largest threshold down; each entry pairs a
    /// threshold with the divisor and number format used for it.
    /// </summary>
    private static readonly List<TextUtility.TextSettings> ValueTextSettings = new()
    {
        new TextUtility.TextSettings { Condition = 1_000_000_000m, Div = 1_000_000_000m, Format = "0.00B" },
        new TextUtility.TextSettings { Condition = 1_000_000m, Div = 1_000_000m, Format = "0.00M" },
        new TextUtility.TextSettings { Condition = 1_000m, Div = 1_000m, Format = "0.00K" },
    };

    /// <summary>
    /// Area fill colors for rising and falling open interest; the secondary variants share the RGB
    /// of the primary but have zero alpha.
    /// </summary>
    private static readonly ColorType AreaUpPrimary = new(76, 175, 80, 110);
    private static readonly ColorType AreaUpSecondary = new(76, 175, 80, 0);
    private static readonly ColorType AreaDownPrimary = new(244, 67, 54, 110);
    private static readonly ColorType AreaDownSecondary = new(244, 67, 54, 0);

    /// <summary>
    /// Exchange logos loaded once from the application's SVG assets when the type initializes;
    /// exchanges without an entry get no icon in the label row.
    /// </summary>
    private static readonly Dictionary<ExchangeType, SKSvg> ExchangeIcons = new()
    {
        [ExchangeType.Binance] = CreateExchangeSvg("binance"),
        [ExchangeType.Bybit] = CreateExchangeSvg("bybit"),
        [ExchangeType.OKX] = CreateExchangeSvg("okx"),
        [ExchangeType.Bitget] = CreateExchangeSvg("bitget"),
        [ExchangeType.Aster] = CreateExchangeSvg("aster"),
    };

    /// <summary>
    /// Warning-triangle icon drawn in the label row when the settings report that no open interest
    /// data exists.
    /// </summary>
    private static readonly SKSvg NoDataSvg = CreateInlineSvg(
        "<svg width=\"20\" height=\"20\" viewBox=\"0 0 20 20\" xmlns=\"http://www.w3.org/2000/svg\"><path d=\"M10 3 18.5 17.5H1.5L10 3Z\" fill=\"none\" stroke=\"#FFFFFF\" stroke-width=\"1.5\" stroke-linejoin=\"round\"/><path d=\"M10 8V12.5\" stroke=\"#FFFFFF\" stroke-width=\"1.5\" stroke-linecap=\"round\"/><circle cx=\"10\" cy=\"15\" r=\"0.9\" fill=\"#FFFFFF\"/></svg>");

    private readonly ChartWindowNew _chart;

    /// <summary>
    /// Candle hit rectangles from the last candlestick build, keyed by kline start time;
    /// InternalHover reads them, and the build pass clears and refills them.
    /// </summary>
    private readonly ConcurrentDictionary<long, SKRect> _currentCandleHitRects = new();
    /// <summary>
    /// Point buffers reused across builds: wick lists hold pairs of points, one line segment per
    /// pair, split by direction so each colour becomes one draw command.
    /// </summary>
    private readonly List<SKPoint> _upWickPoints = new();
    private readonly List<SKPoint> _downWickPoints = new();
    private readonly List<SKPoint> _upBodyPoints = new();
    private readonly List<SKPoint> _downBodyPoints = new();
    /// <summary>
    /// Border and fill rectangles of candle bodies in draw order, each paired with the paint chosen
    /// for the candle's direction.
    /// </summary>
    private readonly List<(SKRect Rect, SKPaint Paint)> _filledBodies = new();
    private readonly List<SKPoint> _areaPoints = new();
    /// <summary>
    /// Per symbol, the chart start time for which extra history was last requested; cleared when
    /// the interval or the symbols list instance changes.
    /// </summary>
    private readonly ConcurrentDictionary<Symbol, long> _repairedStartTimes = new();
    /// <summary>
    /// Guards the combined-snapshot cache fields below, which both the render paths and the
    /// subscription handler touch.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// Bounds of the no-data icon from the last label pass; empty when the icon is not drawn, so
    /// hover tests on it fail.
    /// </summary>
    private SKRect _noDataRect = SKRect.Empty;
    private bool _noDataHovered;
    /// <summary>
    /// Label hit rectangles, replaced as a whole array via Volatile so the hover path never sees a
    /// half-filled list.
    /// </summary>
    private SKRect[] _labelRects = Array.Empty<SKRect>();

    /// <summary>
    /// Area outline points, ascending in X, plus the pixel Y of the area's lower edge; used for
    /// hit-testing the filled area.
    /// </summary>
    private sealed record AreaHitGeometry(SKPoint[] Points, float BottomY);

    private AreaHitGeometry? _areaHitGeometry;
    /// <summary>
    /// Combined candle cache plus the inputs it was built from; it is reused only while symbols,
    /// interval, measure and every source array reference still match.
    /// </summary>
    private OiCandle[] _combinedCandles = Array.Empty<OiCandle>();
    private Symbol[] _cachedSymbols = Array.Empty<Symbol>();
    private OiCandle[][] _cachedSources = Array.Empty<OiCandle[]>();
    private KlineIntervalType? _cachedInterval;
    private Measure? _cachedMeasure;

    private SKPaint? _upFillPaint;
    private SKPaint? _downFillPaint;
    private SKPaint? _upBorderPaint;
    private SKPaint? _downBorderPaint;
    private SKPaint? _upWickPen;
    private SKPaint? _downWickPen;
    private SKPaint? _valueLabelTextPaint;
    private SKPaint? _ohlcLabelTextPaint;
    private SKPaint? _noDataFillPaint;

    /// <summary>
    /// Pixel width of each OHLC letter plus the theme button margin, filled by UpdateSettings.
    /// </summary>
    private readonly int[] _ohlcLabelsWidth = new int[4];

    /// <summary>
    /// Padded value range of the visible candles, or zero when there is no data.
    /// </summary>
    private decimal _minY;
    private decimal _maxY;

    /// <summary>
    /// Whether the last build had data; toggling it forces a key frame.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Last range written to the axis, used to request a key frame only when the automatic range
    /// actually moves.
    /// </summary>
    private decimal _lastMinCustom;
    private decimal _lastMaxCustom;
    /// <summary>
    /// Interval and symbols list from the previous build; a change of either resets
    /// _repairedStartTimes.
    /// </summary>
    private KlineIntervalType? _lastInterval;
    private List<Symbol>? _lastSymbols;

    public OpenInterestIndicator(
        ChartWindowNew chart,
        PlotArea parent,
        ChartIndicator? indicator = null)
        : base(chart, parent, indicator)
    {
        _chart = chart;
        HoveredCursor = HoveredCursorIntrenal;

        CanBeRemoved = true;
        ScaleType = IndicatorScaleType.Custom;

        // Settings events are hooked only when the indicator is given OpenInterestSettings;
        // UnSubscribe detaches the same handlers.
        if (indicator?.Settings is OpenInterestSettings settings)
        {
            settings.PropertyChanged += SettingsOnPropertyChanged;
            settings.OpeninterestSubscribeChanged += SettingsOnOpeninterestSubscribeChanged;
        }
    }

    /// <summary>
    /// Formats a value with the K/M/B thresholds above; shared with other callers inside the
    /// assembly.
    /// </summary>
    internal static string FormatValue(decimal value) => TextUtility.ValueToText(value, ValueTextSettings);

    public override void UnSubscribe()
    {
        if (Source.Settings is OpenInterestSettings settings)
        {
            settings.PropertyChanged -= SettingsOnPropertyChanged;
            settings.OpeninterestSubscribeChanged -= SettingsOnOpeninterestSubscribeChanged;
        }
    }

    /// <summary>
    /// Updates the no-data hover state from the pointer and returns true only when that state
    /// flips, so the caller can redraw only on a change.
    /// </summary>
    internal bool UpdateNoDataLogoHover(Point point)
    {
        // An empty rect never counts as hovered, which covers label passes that drew no icon.
        var hovered = !_noDataRect.IsEmpty && _noDataRect.Contains((float)point.X, (float)point.Y);
        if (hovered == _noDataHovered)
        {
            return false;
        }

        _noDataHovered = hovered;
        return true;
    }

    /// <summary>
    /// Returns the padded range computed in the last build pass instead of scanning data again.
    /// </summary>
    internal override (decimal Min, decimal Max) CalculateMinMax() => (_minY, _maxY);

    /// <summary>
    /// Rebuilds every paint from the current settings and theme; it needs a view model and
    /// OpenInterestSettings, otherwise the existing paints stay as they are.
    /// </summary>
    internal override void UpdateSettings()
    {
        if (Chart.ViewModel == null)
        {
            return;
        }

        if (Source.Settings is not OpenInterestSettings settings)
        {
            return;
        }

        _downFillPaint = RenderInfo.GetFillPaint(Chart.ViewModel, settings.DownFillColor, false);
        _upFillPaint = RenderInfo.GetFillPaint(Chart.ViewModel, settings.UpFillColor, false);

        // Body fills and borders are drawn without antialiasing, so the pixel-snapped rectangles
        // keep hard edges.
        _upFillPaint.IsAntialias = false;
        _downFillPaint.IsAntialias = false;

        _downBorderPaint = RenderInfo.GetFillPaint(Chart.ViewModel, settings.DownBorderColor, false);
        _upBorderPaint = RenderInfo.GetFillPaint(Chart.ViewModel, settings.UpBorderColor, false);

        _downBorderPaint.IsAntialias = false;
        _upBorderPaint.IsAntialias = false;

        // Wick line width is the theme candle border width divided by the chart scale, i.e.
        // expressed in logical units.
        _downWickPen = RenderInfo.GetDrawSkPaint(
            Chart.ViewModel,
            settings.DownWickColor,
            ThemeSettings.Instance.Candles.WidthBorder / Chart.Scale);

        _upWickPen = RenderInfo.GetDrawSkPaint(
            Chart.ViewModel,
            settings.UpWickColor,
            ThemeSettings.Instance.Candles.WidthBorder / Chart.Scale);

        // Falls back to size 11 when no application font size is configured.
        var textSize = ProgramCore.ConfigManager.General.AppFontSize ?? 11;

        _valueLabelTextPaint = RenderInfo.GetTextSkPaint(
            Chart.ViewModel,
            ThemeSettings.Instance.Global.ForeColor,
            textSize,
            Chart.ViewModel.NormalTypeFace,
            Chart.ViewModel.NormalTypeFaceFamilyName);

        _ohlcLabelTextPaint = RenderInfo.GetTextSkPaint(
            Chart.ViewModel,
            ThemeSettings.Instance.Global.ForeColor,
            textSize,
            Chart.ViewModel.NormalTypeFace,
            Chart.ViewModel.NormalTypeFaceFamilyName);

        _noDataFillPaint = RenderInfo.GetBlendPaint(Chart.ViewModel, ThemeSettings.Instance.Global.ForeColor);

        // Caches OHLC label widths, measured with the value paint, so DrawLabelsImpl can advance x
        // without measuring them each frame.
        for (var i = 0; i < OhlcLabels.Length; ++i)
        {
            _ohlcLabelsWidth[i] = (int)Math.Ceiling(_valueLabelTextPaint.MeasureText(OhlcLabels[i]))
                + ThemeSettings.Instance.Global.ControlButtonMarginX;
        }
    }

    /// <summary>
    /// Collects this pass's label rectangles in a fresh list and publishes them as one array once
    /// the drawing is done.
    /// </summary>
    internal override void DrawLabels(ref List<IRenderCommand> res, ref float yOffset, bool inArea)
    {
        var labelRects = new List<SKRect>(2);
        DrawLabelsImpl(ref res, ref yOffset, inArea, labelRects);
        Volatile.Write(ref _labelRects, labelRects.ToArray());
    }

    internal override (bool needCalculateRange, bool needRedraw) CalculateAdditionalData(ChartRenderOptions options) =>
        base.CalculateAdditionalData(options);

    /// <summary>
    /// A double click opens the settings window, centered on the main window; the event is reported
    /// as handled even when no main window is found.
    /// </summary>
    protected override bool InternalDouble(KeyModifiers modifiers, PointerPoint pos)
    {
        var rootWindow = ProgramCore.DockingManager.ActiveWindow?.Host;
        if (rootWindow is not global::TradeApp.MainWindow mainWindow)
        {
            return true;
        }

        var windowPosition = new PixelPoint(
            (int)(mainWindow.Position.X + (mainWindow.Bounds.Width / 2)),
            (int)(mainWindow.Position.Y + (mainWindow.Bounds.Height / 2)));

        // The window is created and announced over the message bus on the UI thread; the position
        // is computed before posting.
        Dispatcher.UIThread.Post(() =>
        {
            var settingsWindow = new VChartOpenInterestSettingsWindow(
                Chart,
                Source.Settings as OpenInterestSettings,
                windowPosition);

            ProgramCore.BusService.SendMessage(
                Chart.ViewModel,
                ProgramCore.DockingManager,
                new ShowVChartOpenIndicatorSettingsMessage(
                    Chart.ViewModel,
                    Source.Settings as OpenInterestSettings,
                    settingsWindow,
                    mainWindow));
        });

        return true;
    }

    /// <summary>
    /// Build pass: computes the range, updates the value axis, requests missing history, then emits
    /// area or candlestick commands; hit-test state from the previous pass is cleared first so
    /// stale shapes are never hit.
    /// </summary>
    protected override void InternalBuildMiddle(ref List<IRenderCommand> res, IRenderOptions options)
    {
        _areaPoints.Clear();
        Volatile.Write(ref _areaHitGeometry, null);
        _currentCandleHitRects.Clear();

        // Without a view model, a last kline or the right settings type, nothing is drawn and the
        // range stays as it was.
        if (Chart.ViewModel is not {} vm
            || options is not ChartRenderOptions { LastKline: not null } chartOptions
            || Source.Settings is not OpenInterestSettings settings)
        {
            return;
        }

        // Sub-minute chart time frames still read one-minute open interest and always draw as an
        // area, since one OI candle spans several chart bars.
        var displayInterval = ToOpenInterestInterval(vm.TimeFrame);
        var subMinute = vm.TimeFrame < KlineIntervalType.OneMinute;
        var displayMode = subMinute ? IndicatorDisplayMode.Area : settings.DisplayMode;
        var isUsdt = settings.MeasureUnit == Measure.USDT;
        var isArea = displayMode == IndicatorDisplayMode.Area;

        _upWickPoints.Clear();
        _downWickPoints.Clear();
        _upBodyPoints.Clear();
        _downBodyPoints.Clear();
        _filledBodies.Clear();

        // Sentinel extremes; if no candle in view changes them, the no-data path runs below.
        _minY = decimal.MaxValue;
        _maxY = decimal.MinValue;

        // With the NoData flag set, the range is reset and nothing is drawn.
        if (settings.NoData)
        {
            UpdateRange(false);
            return;
        }

        var candles = GetCombinedSnapshot(displayInterval);
        if (candles.Count == 0)
        {
            UpdateRange(false);
            return;
        }

        var klines = chartOptions.Klines;
        if (klines == null || klines.Length == 0)
        {
            UpdateRange(false);
            return;
        }

        // Earliest non-null kline start; if every kline is null, the build stops without touching
        // the range.
        var chartStartTime = klines.FirstOrDefault(x => x != null)?.StartTime ?? long.MaxValue;
        if (chartStartTime == long.MaxValue)
        {
            return;
        }

        // The repair map is compared by list reference, so assigning a new Symbols list restarts
        // history requests even if its contents are equal.
        if (_lastInterval != displayInterval || !ReferenceEquals(_lastSymbols, settings.Symbols))
        {
            _repairedStartTimes.Clear();
            _lastInterval = displayInterval;
            _lastSymbols = settings.Symbols;
        }

        // For each symbol with data, records the chart start and asks for extra history from the
        // chart start up to an upper bound: the snapshot's earliest candle on the first visit, the
        // previously requested start when the chart has scrolled further back, and the earliest
        // candle otherwise.
        foreach (var symbol in settings.Symbols)
        {
            var snapshot = ProgramCore.OpenInterestManager.GetSnapshot(symbol, displayInterval);
            if (snapshot.Length == 0)
            {
                continue;
            }

            var minStartTime = snapshot.Min(x => x.StartTime);

            if (!_repairedStartTimes.TryGetValue(symbol, out var repairedTo))
            {
                _repairedStartTimes[symbol] = chartStartTime;
                ProgramCore.OpenInterestManager.RequestAdditionalHistory(
                    symbol,
                    displayInterval,
                    chartStartTime,
                    minStartTime);
            }
            else if (chartStartTime < repairedTo)
            {
                _repairedStartTimes[symbol] = chartStartTime;
                ProgramCore.OpenInterestManager.RequestAdditionalHistory(
                    symbol,
                    displayInterval,
                    chartStartTime,
                    repairedTo);
            }
            else
            {
                _repairedStartTimes[symbol] = chartStartTime;
                ProgramCore.OpenInterestManager.RequestAdditionalHistory(
                    symbol,
                    displayInterval,
                    chartStartTime,
                    minStartTime);
            }
        }

        // Last non-null kline start bounds the visible range on the right.
        var chartEndTime = klines.Last(x => x != null).StartTime;

        // Scans visible candles only; the scan breaks at the first candle past the chart end, so
        // it relies on the combined list being ascending by start time.
        for (var i = 0; i < candles.Count; ++i)
        {
            var candle = candles[i];
            // Sub-minute charts keep a candle whose span ends after the chart start, treating the
            // interval's numeric value times 1000 as its length in start-time units; other charts
            // need the candle start itself inside the view.
            if (subMinute
                    ? candle.StartTime + (int)displayInterval * 1000L <= chartStartTime
                    : candle.StartTime < chartStartTime)
            {
                continue;
            }

            if (candle.StartTime > chartEndTime)
            {
                break;
            }

            decimal min;
            decimal max;
            // The range source depends on the mode: close only for the area, low/high when wicks
            // are shown, otherwise open/close of the body.
            if (isArea)
            {
                min = (decimal)(isUsdt ? candle.CloseUsdt : candle.CloseCoin);
                max = min;
            }
            else if (OpenInterestSettings.ShowWicks)
            {
                min = (decimal)(isUsdt ? candle.LowUsdt : candle.LowCoin);
                max = (decimal)(isUsdt ? candle.HighUsdt : candle.HighCoin);
            }
            else
            {
                var open = (decimal)(isUsdt ? candle.OpenUsdt : candle.OpenCoin);
                var close = (decimal)(isUsdt ? candle.CloseUsdt : candle.CloseCoin);
                min = Math.Min(open, close);
                max = Math.Max(open, close);
            }

            if (min < _minY) _minY = min;
            if (max > _maxY) _maxY = max;
        }

        if (_minY == decimal.MaxValue || _maxY == decimal.MinValue)
        {
            UpdateRange(false);
            return;
        }

        // Pads the range by 5% of its span each way; spans under 0.1 become 100 first. E.g.
        // 1000..1100 gives 995..1105, and a flat 500 gives 495..505.
        var delta = _maxY - _minY;
        if (delta < 0.1m)
        {
            delta = 100;
        }

        delta *= 0.05m;
        _minY -= delta;
        _maxY += delta;

        // Marks the indicator active before the axis is updated so a change in data presence
        // forces a key frame.
        UpdateRange(true);

        var axis = Plot.ValueAxis;
        // A manually set axis keeps its limits; otherwise the padded range is written and a key
        // frame is requested only when it differs from the last one written.
        if (!axis.IsManual)
        {
            axis.MinCustom = _minY;
            axis.MaxCustom = _maxY;

            if (_minY != _lastMinCustom || _maxY != _lastMaxCustom)
            {
                _lastMinCustom = _minY;
                _lastMaxCustom = _maxY;
                Chart.NeedKeyFrame = true;
            }
        }

        if (isArea)
        {
            BuildAreaCommands(ref res, chartOptions, isUsdt, candles);
            return;
        }

        BuildCandlestickCommands(ref res, chartOptions, isUsdt, candles);
    }

    /// <summary>
    /// Hover order: label rectangles inside the plot, then the filled area, then the candle under
    /// the cursor's time column, then the base handling.
    /// </summary>
    protected override IMouseInteractionObject? InternalHover(Point cursorLocation)
    {
        var point = new SKPoint((float)cursorLocation.X, (float)cursorLocation.Y);

        foreach (var rect in Volatile.Read(ref _labelRects))
        {
            if (rect.Contains(point.X, point.Y) && Plot.Rect.Contains(point.X, point.Y))
            {
                return this;
            }
        }

        if (HitsArea(point))
        {
            return this;
        }

        var ix = (int)cursorLocation.Y;
        // Converts the cursor X to the time-bar data value used as key in _currentCandleHitRects,
        // which the candlestick build fills under kline start times.
        var dateIndex = _chart.RootArea.ChartArea.TimeBar.RectToData((int)cursorLocation.X);
        if (_currentCandleHitRects.TryGetValue(dateIndex, out var currentRect) && currentRect.Contains((int)cursorLocation.X, ix))
        {
            return this;
        }

        return base.InternalHover(cursorLocation);
    }

    /// <summary>
    /// Loads an exchange logo from the packaged assets by key; runs once per exchange in the static
    /// initializer.
    /// </summary>
    private static SKSvg CreateExchangeSvg(string exchangeKey)
    {
        var svg = new SKSvg();
        using var stream = AssetLoader.Open(new Uri(
            $"avares://{Program.DefaultAppName}/Assets/Icons/SVG/Exchanges/{exchangeKey}.svg"));
        svg.Load(stream);

        return svg;
    }

    /// <summary>
    /// Parses SVG markup held in a string through a UTF-8 memory stream.
    /// </summary>
    private static SKSvg CreateInlineSvg(string content)
    {
        var svg = new SKSvg();
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
        svg.Load(stream);

        return svg;
    }

    /// <summary>
    /// A candle is usable only when open, high, low and close in the chosen measure are all
    /// non-zero; other candles are dropped before drawing or summing.
    /// </summary>
    private static bool IsCandleComplete(OiCandle candle, Measure measure) => measure == Measure.USDT
        ? candle.OpenUsdt != 0 && candle.HighUsdt != 0 && candle.LowUsdt != 0 && candle.CloseUsdt != 0
        : candle.OpenCoin != 0 && candle.HighCoin != 0 && candle.LowCoin != 0 && candle.CloseCoin != 0;

    /// <summary>
    /// Clamps time frames below one minute to one minute, the smallest interval requested for open
    /// interest.
    /// </summary>
    private static KlineIntervalType ToOpenInterestInterval(KlineIntervalType timeFrame) =>
        timeFrame >= KlineIntervalType.OneMinute ? timeFrame : KlineIntervalType.OneMinute;

    /// <summary>
    /// Rounds half away from zero: 2.5 gives 3, -2.5 gives -3, 2.4 gives 2.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int RoundToInt(float value) => (int)(value + (value >= 0f ? 0.5f : -0.5f));

    /// <summary>
    /// Rebuilds _combinedCandles when any cache input changed; must run under _sync, as
    /// GetCombinedSnapshot does.
    /// </summary>
    private void EnsureCombinedSnapshot(KlineIntervalType interval)
    {
        // Without OpenInterestSettings there are no symbols and the measure defaults to Coin, so
        // the result is an empty array.
        var settings = Source.Settings as OpenInterestSettings;
        var symbols = settings?.Symbols.ToArray() ?? Array.Empty<Symbol>();
        var measure = settings?.MeasureUnit ?? Measure.Coin;

        // Snapshots are fetched on every call; the cache check compares their array references, so
        // a source counts as unchanged only while GetSnapshot returns the same array instance.
        var sources = symbols
            .Select(symbol => ProgramCore.OpenInterestManager.GetSnapshot(symbol, interval))
            .ToArray();

        if (IsCombinedSnapshotCurrent(symbols, sources, interval, measure))
        {
            return;
        }

        if (symbols.Length == 0)
        {
            _combinedCandles = Array.Empty<OiCandle>();
            StoreCombinedSnapshotSources(symbols, sources, interval, measure);
            return;
        }

        // A single symbol keeps its source order and just drops incomplete candles.
        if (symbols.Length == 1)
        {
            _combinedCandles = sources[0].Where(candle => IsCandleComplete(candle, measure)).ToArray();
            StoreCombinedSnapshotSources(symbols, sources, interval, measure);
            return;
        }

        // Several symbols are summed field by field per start time, so a time present on only some
        // exchanges sums only those. E.g. closes of 100 and 50 at one start give 150; the result
        // is closed only if every part is closed.
        var combined = new Dictionary<long, OiCandle>();

        foreach (var candles in sources)
        {
            foreach (var candle in candles)
            {
                if (!IsCandleComplete(candle, measure))
                {
                    continue;
                }

                if (!combined.TryGetValue(candle.StartTime, out var current))
                {
                    combined[candle.StartTime] = candle;
                    continue;
                }

                combined[candle.StartTime] = new OiCandle
                {
                    StartTime = candle.StartTime,
                    OpenCoin = current.OpenCoin + candle.OpenCoin,
                    HighCoin = current.HighCoin + candle.HighCoin,
                    LowCoin = current.LowCoin + candle.LowCoin,
                    CloseCoin = current.CloseCoin + candle.CloseCoin,
                    OpenUsdt = current.OpenUsdt + candle.OpenUsdt,
                    HighUsdt = current.HighUsdt + candle.HighUsdt,
                    LowUsdt = current.LowUsdt + candle.LowUsdt,
                    CloseUsdt = current.CloseUsdt + candle.CloseUsdt,
                    IsClosed = current.IsClosed && candle.IsClosed,
                };
            }
        }

        // The summed dictionary has no order, so the result is sorted by start time for the scans
        // that stop at the view's edges.
        _combinedCandles = combined.Values
            .OrderBy(candle => candle.StartTime)
            .ToArray();
        StoreCombinedSnapshotSources(symbols, sources, interval, measure);
    }

    /// <summary>
    /// Cheap validity check: compares interval, measure and symbols by value, and source arrays by
    /// reference, one position at a time.
    /// </summary>
    private bool IsCombinedSnapshotCurrent(
        Symbol[] symbols,
        OiCandle[][] sources,
        KlineIntervalType interval,
        Measure measure)
    {
        if (_cachedInterval != interval || _cachedMeasure != measure ||
            !_cachedSymbols.SequenceEqual(symbols) || _cachedSources.Length != sources.Length)
        {
            return false;
        }

        for (var i = 0; i < sources.Length; ++i)
        {
            if (!ReferenceEquals(_cachedSources[i], sources[i]))
            {
                return false;
            }
        }

        return true;
    }

    private void StoreCombinedSnapshotSources(
        Symbol[] symbols,
        OiCandle[][] sources,
        KlineIntervalType interval,
        Measure measure)
    {
        _cachedSymbols = symbols;
        _cachedSources = sources;
        _cachedInterval = interval;
        _cachedMeasure = measure;
    }

    /// <summary>
    /// Single entry point for the cache; returns the array reference, which later rebuilds replace
    /// rather than modify, so callers can iterate it outside the lock.
    /// </summary>
    private IReadOnlyList<OiCandle> GetCombinedSnapshot(KlineIntervalType interval)
    {
        lock (_sync)
        {
            EnsureCombinedSnapshot(interval);
            return _combinedCandles;
        }
    }

    /// <summary>
    /// Lays out the header left to right: first a row with name, icons, value and move buttons,
    /// then an optional OHLC row; each row's bounds go into labelRects for hover tests.
    /// </summary>
    private void DrawLabelsImpl(ref List<IRenderCommand> res, ref float yOffset, bool inArea, List<SKRect> labelRects)
    {
        // Reset first so an early return leaves no hoverable no-data icon from a previous pass.
        _noDataRect = SKRect.Empty;

        if (Chart.ViewModel is not { Symbol: not null } vm
                || _valueLabelTextPaint is null
                || Source.Settings is not OpenInterestSettings settings
                || (!settings.ShowLabels && !settings.ShowOHLC))
        {
            return;
        }

        // Row height is 1.5 cap heights; GetLabelOffset gives the starting x for a row at this y
        // offset.
        var rectHeight = (int)Math.Ceiling(_valueLabelTextPaint.FontMetrics.CapHeight * 1.5);
        var x = _chart.RootArea.ChartArea.MainPanel.GetLabelOffset(yOffset, rectHeight);

        if (settings.ShowLabels)
        {
            x += 4;

            // yOffset advances before drawing because text is placed at its baseline.
            yOffset += rectHeight;

            var xStart = x;

            // More than one configured exchange switches the label to its aggregated wording.
            var isAggregated = settings.Exchanges.Length > 1;
            var label = ProgramCore.Localizer[isAggregated ? "AgrOILabel" : "OILabel"];
            DrawTextCommand.Add(
                res,
                label,
                x,
                yOffset,
                _valueLabelTextPaint,
                false);
            x += (int)Math.Ceiling(_valueLabelTextPaint.MeasureText(label));
            x += 4;

            // Icons are 1.8 cap heights wide and centered half a cap height above the baseline,
            // i.e. on the text's visual middle.
            var buttonSize = (int)Math.Ceiling(_valueLabelTextPaint.FontMetrics.CapHeight * 1.8);
            var centerY = yOffset - _valueLabelTextPaint.FontMetrics.CapHeight * 0.5f;

            // In no-data mode the row shows the warning icon and move buttons, and optionally a
            // tooltip, then returns without icons, value or OHLC row.
            if (settings.NoData)
            {
                var rectSide = (int)Math.Ceiling(_valueLabelTextPaint.FontMetrics.CapHeight * 1.5);
                _noDataRect = new SKRect(x, centerY - rectSide / 2f, x + rectSide, centerY + rectSide / 2f);
                DrawSVGCommand.Add(res, NoDataSvg, _noDataRect.MidX, _noDataRect.MidY, rectSide, true, _noDataFillPaint);
                x += rectSide + 4;

                x += DrawMoveButtons(ref res, xStart, x, yOffset, _valueLabelTextPaint, inArea);

                // The row rectangle is added before the tooltip, so hovering the tooltip area
                // itself does not count as hovering the label.
                labelRects.Add(new SKRect(xStart, yOffset - rectHeight, x, yOffset + _valueLabelTextPaint.FontMetrics.Descent));

                if (_noDataHovered)
                {
                    var text = ProgramCore.Localizer["OINoData"];
                    var width = (int)Math.Ceiling(_valueLabelTextPaint.MeasureText(text)) + 8f;
                    var backgroundRect = new SKRect(x, yOffset - rectHeight, x + width, yOffset + 4);
                    var backgroundPaint = RenderInfo.GetFillPaint(
                        vm,
                        ThemeSettings.Instance.Global.HoveredControlButtonBackgroundColor,
                        true);
                    DrawRoundRectCommand.Add(res, backgroundRect, 4, backgroundPaint);
                    DrawTextCommand.Add(res, text, x + 4, yOffset, _valueLabelTextPaint, false);
                    x += width + 4;
                }

                return;
            }

            // Exchange icons appear when data is aggregated, when more than one OI indicator is on
            // the chart, or when the configured exchange differs from the chart symbol's base
            // exchange; each base exchange is drawn once.
            if (settings.Exchanges.Length != 0 &&
                (isAggregated || ShowSettingsRecommendation() ||
                    ExchangeTypeUtility.GetBaseExchangeType(vm.Symbol.Exchange) != settings.Exchanges[0]))
            {
                foreach (var exchangeSymbol in settings.Symbols.Select(symbol => ExchangeTypeUtility.GetBaseExchangeType(symbol.Exchange)).Distinct())
                {
                    if (ExchangeIcons.TryGetValue(exchangeSymbol, out var svg))
                    {
                        DrawSVGCommand.Add(res, svg, x + buttonSize / 2f, centerY, buttonSize, true, null);
                        x += buttonSize + 4;
                    }
                }
            }

            // Value text is left out when no kline or candle matches the inspected time.
            var value = GetHoveredValueText(vm, settings, inArea);
            if (value != null)
            {
                DrawTextCommand.Add(res, value, x, yOffset, _valueLabelTextPaint, false);
                x += (int)Math.Ceiling(_valueLabelTextPaint.MeasureText(value));
                x += 4;
            }

            x += DrawMoveButtons(ref res, xStart, x, yOffset, _valueLabelTextPaint, inArea);

            labelRects.Add(new SKRect(xStart, yOffset - rectHeight, x, yOffset + _valueLabelTextPaint.FontMetrics.Descent));
        }

        if (!settings.ShowOHLC)
        {
            return;
        }

        // The OHLC row needs the cursor inside this area; with no current time nothing more is
        // drawn.
        x = _chart.RootArea.ChartArea.MainPanel.GetLabelOffset(yOffset, rectHeight);

        var currentTime = inArea ? vm.CurrentTime : 0L;
        if (currentTime == 0 || _valueLabelTextPaint == null)
        {
            return;
        }

        var displayInterval = ToOpenInterestInterval(vm.TimeFrame);
        var candles = GetCombinedSnapshot(displayInterval);

        // Finds the candle at the cursor time: an exact start match, or on sub-minute charts the
        // one-minute candle whose span contains it; the scan stops at the first later candle.
        OiCandle? candle = null;
        foreach (var item in candles)
        {
            if (item.StartTime == currentTime ||
                (vm.TimeFrame < KlineIntervalType.OneMinute &&
                    item.StartTime <= currentTime &&
                    item.StartTime + (int)displayInterval * 1000L > currentTime))
            {
                candle = item;
                break;
            }

            if (item.StartTime > currentTime)
            {
                break;
            }
        }

        if (candle == null)
        {
            return;
        }

        x = _chart.RootArea.ChartArea.MainPanel.GetLabelOffset(yOffset, rectHeight);

        // Formats open, high, low and close in the configured measure, in the same order as
        // OhlcLabels.
        var details = new[]
        {
            FormatValue((decimal)(settings.MeasureUnit == Measure.USDT ? candle.Value.OpenUsdt : candle.Value.OpenCoin)),
            FormatValue((decimal)(settings.MeasureUnit == Measure.USDT ? candle.Value.HighUsdt : candle.Value.HighCoin)),
            FormatValue((decimal)(settings.MeasureUnit == Measure.USDT ? candle.Value.LowUsdt : candle.Value.LowCoin)),
            FormatValue((decimal)(settings.MeasureUnit == Measure.USDT ? candle.Value.CloseUsdt : candle.Value.CloseCoin)),
        };

        x += 4;
        yOffset += rectHeight;
        var ohlcStart = x;

        // Each label is followed directly by its value; the cached label width includes the margin
        // before the value.
        for (var i = 0; i < OhlcLabels.Length; ++i)
        {
            DrawTextCommand.Add(
                res,
                OhlcLabels[i],
                x,
                yOffset,
                _ohlcLabelTextPaint,
                false);
            x += _ohlcLabelsWidth[i];

            DrawTextCommand.Add(
                res,
                details[i],
                x,
                yOffset,
                _valueLabelTextPaint,
                false);
            x += (int)Math.Ceiling(_valueLabelTextPaint.MeasureText(details[i]));
        }

        labelRects.Add(new SKRect(ohlcStart, yOffset - rectHeight, x, yOffset + _valueLabelTextPaint.FontMetrics.Descent));
    }

    /// <summary>
    /// Returns true as soon as a second OpenInterestIndicator is found in any plot, which makes
    /// exchange icons show to tell them apart.
    /// </summary>
    private bool ShowSettingsRecommendation()
    {
        var count = 0;
        foreach (var plot in _chart.RootArea.ChartArea.Plots.Cast<PlotArea>())
        {
            foreach (var indicator in plot.Indicators)
            {
                if (indicator is OpenInterestIndicator)
                {
                    ++count;
                }

                if (count > 1)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the close of the latest candle at or before the inspected bar, formatted, with a "$"
    /// prefix in USDT mode.
    /// </summary>
    private string? GetHoveredValueText(ChartViewModelNew vm, OpenInterestSettings settings, bool inArea)
    {
        // Inspected time is the cursor time when the pointer is in this area or the plot;
        // otherwise the synced crosshair time, falling back to the last visible bar.
        var time = inArea || Chart.RootArea.ChartArea.IsPointerInPlot
            ? vm.CurrentTime
            : vm.SyncCross?.CurrentTime ?? vm.LastVisibleTime;

        var kline = vm.Klines.GetOnDate(time);
        if (kline == null)
        {
            return null;
        }

        var displayInterval = ToOpenInterestInterval(vm.TimeFrame);
        var candles = GetCombinedSnapshot(displayInterval);
        var isUsdt = settings.MeasureUnit == Measure.USDT;

        // Walks back from the newest candle, so a bar without its own OI candle shows the previous
        // one. E.g. candles at 10:00 and 10:05 with the bar at 10:03 show the 10:00 close.
        for (var i = candles.Count - 1; i >= 0; --i)
        {
            var candle = candles[i];
            if (candle.StartTime > kline.StartTime)
            {
                continue;
            }

            var value = FormatValue((decimal)(isUsdt ? candle.CloseUsdt : candle.CloseCoin));
            return isUsdt ? $"${value}" : value;
        }

        return null;
    }

    /// <summary>
    /// With no data the range is zeroed and the axis goes back to automatic zero limits, but only
    /// when it still had a non-zero span, so key frames are not requested every frame.
    /// </summary>
    private void UpdateRange(bool haveData)
    {
        if (!haveData)
        {
            _minY = 0;
            _maxY = 0;

            var axis = Plot.ValueAxis;
            if (axis.MinCustom != axis.MaxCustom)
            {
                axis.IsManual = false;
                axis.MinCustom = 0;
                axis.MaxCustom = 0;
                Chart.NeedKeyFrame = true;
            }
        }

        // The key frame is requested only when data presence toggles.
        if (_active == haveData)
        {
            return;
        }

        _active = haveData;
        Chart.NeedKeyFrame = true;
    }

    /// <summary>
    /// Builds the area outline from candle closes aligned to visible klines and emits one area
    /// command; the fill reaches from the range top to 20 logical pixels below the range bottom.
    /// </summary>
    private void BuildAreaCommands(
        ref List<IRenderCommand> res,
        ChartRenderOptions options,
        bool isUsdt,
        IReadOnlyList<OiCandle> candles)
    {
        if (Chart.ViewModel is not {} vm)
        {
            return;
        }

        var scale = Chart.Scale;
        var localScale = 1f / scale;

        var klines = options.Klines;
        var valueAxis = Plot.ValueAxis;
        var timeBar = Plot.GetTimeBar();
        // Bar width in physical pixels, at least 1 and forced odd so a bar has a center pixel.
        // E.g. width 4.2 at scale 1.5 gives 6.3, rounded to 6, then 5; the half width is about
        // 1.67 logical.
        var candleBarWidth = Math.Max(1, RoundToInt(vm.TimeBarWidth * scale));
        candleBarWidth = (candleBarWidth & 1) == 0 ? candleBarWidth - 1 : candleBarWidth;
        var halfBarWidth = candleBarWidth * localScale * 0.5f;

        // Pixel positions of the padded range; min and max swap on screen because Y grows
        // downward.
        var maxPixel = ToScaledYPixel((float)_maxY);
        var minPixel = ToScaledYPixel((float)_minY);
        var top = Math.Min(maxPixel, minPixel);
        var bottom = Math.Max(maxPixel, minPixel);
        bottom += 20f * localScale;

        var subMinute = vm.TimeFrame < KlineIntervalType.OneMinute;
        var candleIndex = 0;
        const float tailPadding = 3f;
        // Points closer than 3 physical pixels to the previous one are skipped; the squared
        // distance saves a square root.
        var tailPaddingSquared = (tailPadding * localScale) * (tailPadding * localScale);

        for (var i = 0; i < klines.Length; ++i)
        {
            var kline = klines[i];
            if (kline == null) continue;

            // Sub-minute charts advance to the last candle starting at or before the kline, so
            // each one-minute value covers several bars; other charts need an exact start match.
            if (subMinute)
            {
                while (candleIndex + 1 < candles.Count && candles[candleIndex + 1].StartTime <= kline.StartTime)
                {
                    candleIndex++;
                }
            }
            else
            {
                while (candleIndex < candles.Count && candles[candleIndex].StartTime < kline.StartTime)
                {
                    candleIndex++;
                }
            }

            // No candle at or after this kline remains, so later klines cannot match either.
            if (candleIndex >= candles.Count) break;

            var candle = candles[candleIndex];

            var isMatch = subMinute
                ? candle.StartTime <= kline.StartTime
                : candle.StartTime == kline.StartTime;

            if (!isMatch)
            {
                continue;
            }

            var close = (float)(isUsdt ? candle.CloseUsdt : candle.CloseCoin);

            // Point X is the bar center; the time bar X refers to the bar's right edge, as the
            // candlestick bodies below show.
            var x = timeBar.DataToRect(kline.StartTime) - halfBarWidth;
            var y = ToScaledYPixel(close);

            if (!float.IsFinite(x) || !float.IsFinite(y))
            {
                continue;
            }

            if (_areaPoints.Count > 0)
            {
                var last = _areaPoints[^1];
                var dx = x - last.X;
                var dy = y - last.Y;

                // Keeps X strictly increasing, which HitsArea's binary search and its division by
                // the X step depend on.
                if (dx <= 0 || dx * dx + dy * dy < tailPaddingSquared)
                {
                    continue;
                }
            }

            _areaPoints.Add(new SKPoint(x, y));
        }

        // An area needs at least two points; otherwise no geometry is stored and nothing is drawn.
        if (_areaPoints.Count < 2)
        {
            return;
        }

        // Colour follows the most recent change in close between consecutive candles, starting
        // from the last candle's close versus open. E.g. closes 100, 105, 105 read as rising.
        var latest = candles[candles.Count - 1];
        var latestIsUp = isUsdt ? latest.CloseUsdt >= latest.OpenUsdt : latest.CloseCoin >= latest.OpenCoin;
        for (var i = candles.Count - 1; i > 0; --i)
        {
            var currentValue = isUsdt ? candles[i].CloseUsdt : candles[i].CloseCoin;
            var previousValue = isUsdt ? candles[i - 1].CloseUsdt : candles[i - 1].CloseCoin;
            if (currentValue != previousValue)
            {
                latestIsUp = currentValue > previousValue;
                break;
            }
        }

        // Publishes a copy of the points, because _areaPoints is cleared and reused by the next
        // build.
        Volatile.Write(ref _areaHitGeometry, new AreaHitGeometry(_areaPoints.ToArray(), bottom));

        DrawAreaCommand.Add(
            res,
            _areaPoints,
            top,
            bottom,
            latestIsUp ? AreaUpPrimary : AreaDownPrimary,
            latestIsUp ? AreaUpSecondary : AreaDownSecondary,
            localScale);

        // Maps a value to a pixel-snapped logical Y: rounded in physical pixels, clamped to no
        // less than -10, then divided back by the scale.
        float ToScaledYPixel(float value) =>
            Math.Max(-10, RoundToInt(valueAxis.DataToRectF(value, ScaleType, true) * scale)) * localScale;
    }

    /// <summary>
    /// Builds wicks and bodies for klines with an exact candle match, batching them by colour and
    /// recording a hit rectangle per drawn candle.
    /// </summary>
    private void BuildCandlestickCommands(
        ref List<IRenderCommand> res,
        ChartRenderOptions options,
        bool isUsdt,
        IReadOnlyList<OiCandle> candles)
    {
        if (Chart.ViewModel is not {} vm)
        {
            return;
        }

        var scale = Chart.Scale;
        var localScale = 1f / scale;

        var klines = options.Klines;
        var valueAxis = Plot.ValueAxis;
        var timeBar = Plot.GetTimeBar();
        var candleBarWidth = Math.Max(1, RoundToInt(vm.TimeBarWidth * scale));
        candleBarWidth = (candleBarWidth & 1) == 0 ? candleBarWidth - 1 : candleBarWidth;
        // Bodies span one full bar width to the left of the time-bar X, with the wick at their
        // center.
        var barWidth = candleBarWidth * localScale;
        var halfBarWidth = barWidth * 0.5f;

        // lastX is never raised above 0 here, so the check below only skips candles left of x = 0.
        var lastX = 0;
        var candleIndex = 0;

        for (var i = 0; i < klines.Length; ++i)
        {
            var kline = klines[i];
            if (kline == null) continue;

            while (candleIndex < candles.Count && candles[candleIndex].StartTime < kline.StartTime)
            {
                candleIndex++;
            }

            if (candleIndex >= candles.Count) break;

            var candle = candles[candleIndex];

            // Only exact start-time matches are drawn; klines without an OI candle stay empty.
            if (candle.StartTime == kline.StartTime)
            {
                var open = (float)(isUsdt ? candle.OpenUsdt : candle.OpenCoin);
                var close = (float)(isUsdt ? candle.CloseUsdt : candle.CloseCoin);
                var low = (float)(isUsdt ? candle.LowUsdt : candle.LowCoin);
                var high = (float)(isUsdt ? candle.HighUsdt : candle.HighCoin);

                var isBullish = close >= open;

                var yLow = ToScaledYPixel(low);
                var yHigh = ToScaledYPixel(high);
                var yOpen = ToScaledYPixel(open);
                var yClose = ToScaledYPixel(close);

                var xDate = timeBar.DataToRect(kline.StartTime);

                if (xDate < lastX) continue;

                var wickX = xDate - halfBarWidth;
                var bodyLeft = xDate - barWidth;

                // After the swaps yLow and yOpen hold the larger screen Y, the lower point on
                // screen, whatever the candle direction.
                if (yLow < yHigh)
                {
                    (yLow, yHigh) = (yHigh, yLow);
                }

                if (yOpen < yClose)
                {
                    (yOpen, yClose) = (yClose, yOpen);
                }
                else if (yOpen == yClose)
                {
                    // A flat body is widened by one physical pixel up and down so it stays
                    // visible.
                    yOpen += localScale;
                    yClose -= localScale;
                }

                var wicks = isBullish ? _upWickPoints : _downWickPoints;
                // With wicks hidden and bars under 2 logical pixels wide, a line from open to
                // close stands in for the body.
                if (!OpenInterestSettings.ShowWicks)
                {
                    if (halfBarWidth < 1f)
                    {
                        wicks.Add(new SKPoint(wickX, yOpen));
                        wicks.Add(new SKPoint(wickX, yClose));
                        _currentCandleHitRects[kline.StartTime] = new SKRect(wickX - 1, yClose, wickX + 1, yOpen);
                    }
                }
                else if (yLow != yHigh)
                {
                    // The wick hit rect is 2 pixels wide around the wick; a body drawn below
                    // replaces it with the full-height body rect.
                    var wickHitRect = new SKRect(wickX - 1, yHigh, wickX + 1, yLow);

                    wicks.Add(new SKPoint(wickX, yLow));
                    wicks.Add(new SKPoint(wickX, yHigh));

                    _currentCandleHitRects[kline.StartTime] = wickHitRect;
                }
                else if (halfBarWidth < 1f)
                {
                    // A flat wick is stretched by one physical pixel each way so the candle shows
                    // at narrow widths.
                    wicks.Add(new SKPoint(wickX, yLow + localScale));
                    wicks.Add(new SKPoint(wickX, yHigh - localScale));
                }

                // Bodies are drawn only when the half width reaches 1 logical pixel.
                if (halfBarWidth >= 1f)
                {
                    var bodyRect = new SKRect(bodyLeft, yHigh, xDate, yLow);
                    // The fill sits one physical pixel in from each side of the border rect, so
                    // the border colour shows as a one-pixel outline.
                    var bodyFillRect = new SKRect(bodyLeft + localScale, yOpen - localScale, xDate - localScale, yClose + localScale);
                    var borderRect = new SKRect(bodyLeft, yOpen, xDate, yClose);

                    // Border goes before fill, so the fill covers all but the outline.
                    _filledBodies.Add((borderRect, isBullish ? _upBorderPaint : _downBorderPaint));
                    _filledBodies.Add((bodyFillRect, isBullish ? _upFillPaint : _downFillPaint));

                    _currentCandleHitRects[kline.StartTime] = bodyRect;
                }
            }
        }

        // All wicks of one colour go out as one lines command, taking each pair of points as a
        // segment, and before the bodies so the bodies cover them.
        if (_upWickPoints.Count > 0)
        {
            DrawLinesCommand.Add(res, _upWickPoints.ToArray(), _upWickPen, false);
        }

        if (_downWickPoints.Count > 0)
        {
            DrawLinesCommand.Add(res, _downWickPoints.ToArray(), _downWickPen, false);
        }

        foreach (var (rect, paint) in _filledBodies)
        {
            DrawRectCommand.Add(res, rect, paint);
        }

        float ToScaledYPixel(float value) =>
            Math.Max(-10, RoundToInt(valueAxis.DataToRectF(value, ScaleType, true) * scale)) * localScale;
    }

    /// <summary>
    /// Tests whether a point lies between the area outline and its lower edge, inside the plot and
    /// left of the value axis.
    /// </summary>
    private bool HitsArea(SKPoint point)
    {
        var geometry = Volatile.Read(ref _areaHitGeometry);
        // Points outside the outline's X span miss; the stored geometry always has at least two
        // points.
        if (geometry is null || !Plot.Rect.Contains(point.X, point.Y) ||
            point.X >= Plot.ValueAxis.Rect.Left || point.X < geometry.Points[0].X ||
            point.X > geometry.Points[^1].X)
        {
            return false;
        }

        var low = 0;
        var high = geometry.Points.Length - 1;
        // Binary search for the segment around X: afterwards Points[low].X is at or below X and
        // high is low + 1.
        while (high - low > 1)
        {
            var middle = low + (high - low) / 2;
            if (geometry.Points[middle].X <= point.X)
            {
                low = middle;
            }
            else
            {
                high = middle;
            }
        }

        var first = geometry.Points[low];
        var second = geometry.Points[high];
        // Interpolates the outline Y at X. E.g. points (0,50) and (10,30) at X 5 give 40.
        var lineY = first.Y + (second.Y - first.Y) * ((point.X - first.X) / (second.X - first.X));

        // A hit lies between the line and the lower edge; with lineY 40 and bottom 120, Y values
        // from 40 to 120 hit.
        return point.Y >= Math.Min(lineY, geometry.BottomY) && point.Y <= Math.Max(lineY, geometry.BottomY);
    }

    /// <summary>
    /// Any settings change broadcasts a full open interest update; a measure change also forces a
    /// key frame, since ranges and labels switch units.
    /// </summary>
    private void SettingsOnPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (string.Equals(args.PropertyName, nameof(OpenInterestSettings.MeasureUnit), StringComparison.Ordinal))
        {
            Chart.NeedKeyFrame = true;
        }

        ProgramCore.BusService.SendMessage(
            _chart.ViewModel,
            typeof(ChartViewModelNew),
            ChartViewModelNew.UpdateAllOpenInterestMessage);
    }

    private void SettingsOnOpeninterestSubscribeChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Clears the cache under the lock so the next GetCombinedSnapshot rebuilds it from the new
        // subscription set.
        lock (_sync)
        {
            _combinedCandles = Array.Empty<OiCandle>();
            _cachedSymbols = Array.Empty<Symbol>();
            _cachedSources = Array.Empty<OiCandle[]>();
            _cachedInterval = null;
            _cachedMeasure = null;
        }

        // Subscriptions are refreshed after the cache reset and before the update broadcast.
        Chart.UpdateOISubscribes();

        ProgramCore.BusService.SendMessage(
            _chart.ViewModel,
            typeof(ChartViewModelNew),
            ChartViewModelNew.UpdateAllOpenInterestMessage);
    }
}
