/*
 * Draws the time axis strip under a chart and converts between candle times and x pixels for the
 * rest of the chart. A CandleSpacing object maps a pixel distance measured leftward from _right
 * (Rect.Right plus a pixel shift) to a candle index and back. OnUpdateBounds builds that spacing;
 * until it has run, the conversions return 0. When time is compressed (all gaps collapsed, or a
 * trading schedule that has sessions), slot arithmetic goes through a cached ChartTimeScale built
 * from the kline times; otherwise it uses calendar arithmetic for the timeframe. UpdateSettings
 * must create the paints before ReCalculateAxis can fill Labels, which InternalBuildBackground
 * then draws; dragging steps the zoom and double-click resets it.
 */
using Avalonia;
using Avalonia.Input;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Product;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Render.EngineElements;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure.Protocol;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.ChartNew.Settings;
using TradeApp.Windows.DOM.Elements;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Windows.ChartNew.Elements;

internal sealed class TimeBarArea : VisualArea
{
    /// <summary>
    /// Shared by every instance; the HoveredCursor setter ignores assignments, so this cursor is
    /// always the one reported.
    /// </summary>
    private static readonly Cursor _cursor = new(StandardCursorType.SizeWestEast);
    private readonly ChartWindowNew _chart;

    private bool _useTradingSchedule;
    private bool _collapseAllGaps;
    /// <summary>
    /// The cached time scale and the values it was built from; GetTimeScale rebuilds it when any of
    /// klines, version, schedule, timeframe or collapse flag differs from these.
    /// </summary>
    private ChartTimeScale? _timeScaleCache;
    private KlinesPages? _timeScaleCacheKlines;
    private TradingSchedule? _timeScaleCacheSchedule;
    private long _timeScaleCacheVersion = -1L;
    private KlineIntervalType _timeScaleCacheTimeFrame;
    private bool _timeScaleCacheCollapseAllGaps;
    /// <summary>
    /// Incremented each time the cached time scale is rebuilt or dropped, so readers can tell that
    /// the time-to-slot mapping has changed.
    /// </summary>
    private long _timeScaleRevision;

    /// <summary>
    /// Position on the time scale of _lastVisibleCandleSlot (the last visible time), kept so
    /// ShiftTime and GetSlotDistance skip a lookup for that time.
    /// </summary>
    private long _lastVisibleTimeAnchor;
    private long _lastVisibleCandleSlot;
    /// <summary>
    /// Pixels by which the right end of the candle layout extends past Rect.Right; SetPixelShift
    /// keeps it at zero or above.
    /// </summary>
    private int _pixelShift;
    private SKPaint? _textSkPaint;
    private SKPaint? _measureTextPaint;
    private SKPaint? _fillPain;
    private SKPaint? _scalesFillPain;
    private CandleSpacing? _candleSpacing;
    private Point _mouseDownPoint;
    private int _mouseDownX;
    /// <summary>
    /// Rect.Right plus _pixelShift; every candle offset from CandleSpacing is subtracted from this
    /// x.
    /// </summary>
    private int _right;
    /// <summary>
    /// Bar width and pattern array the current _candleSpacing was built from; OnUpdateBounds
    /// compares them to detect a zoom change.
    /// </summary>
    private int _patternWidth;
    private int[]? _patterns;
    private int _patteernLength;
    /// <summary>
    /// Static, so turning anchor zoom on or off applies to every time bar at once.
    /// </summary>
    private static bool _anchorZoomEnabled;

    /// <summary>
    /// Axis labels keyed by x pixel; ReCalculateAxis replaces the whole dictionary each time.
    /// </summary>
    private Dictionary<int, string> _labels = new(32);

    public override Cursor HoveredCursor
    {
        get => _cursor;
        set { }
    }

    internal static bool IsAnchorZoomEnabled
    {
        get => _anchorZoomEnabled;
        set => _anchorZoomEnabled = value;
    }

    internal bool UseTradingSchedule
    {
        get => _useTradingSchedule;
        set
        {
            // Setting the same value is a no-op; a real change asks the chart for a full redraw
            // because all x positions move.
            if (_useTradingSchedule == value) return;
            _useTradingSchedule = value;
            _chart.NeedKeyFrame = true;
        }
    }

    internal bool CollapseAllGaps
    {
        get => _collapseAllGaps;
        set
        {
            if (_collapseAllGaps == value) return;
            _collapseAllGaps = value;
            _chart?.NeedKeyFrame = true;
        }
    }

    internal long TimeScaleRevision
    {
        get => _timeScaleRevision;
        private set => _timeScaleRevision = value;
    }

    internal int PixelShift
    {
        get => _pixelShift;
        private set => _pixelShift = value;
    }

    /// <summary>
    /// Decides whether GetTimeScale returns a scale: true when all gaps are collapsed, or when the
    /// schedule is used and the symbol's schedule has sessions.
    /// </summary>
    internal bool IsTimeCompressed => CollapseAllGaps ||
        (UseTradingSchedule && _chart.ViewModel?.Symbol?.TradingSchedule is { HasSessions: true });

    internal Dictionary<int, string> Labels
    {
        get => _labels;
        set => _labels = value;
    }

    internal int PatteernLength
    {
        get => _patteernLength;
        private set => _patteernLength = value;
    }

    public TimeBarArea(ChartWindowNew chart, VisualArea? parent) : base(parent, nameof(TimeBarArea))
    {
        // _chart is assigned before CollapseAllGaps, so the setter's redraw request reaches the
        // chart when the Prop default turns the flag on.
        _chart = chart;
        InteractionCursor = _cursor;
        CollapseAllGaps = ProductContext.Current.IsProp;
    }

    public override bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
    {
        // Outside a drag the move is passed to the base class; during a drag it changes the bar
        // width in steps.
        if (!InInteraction)
            return base.OnMouseMove(modifiers, pos);

        var delta = _mouseDownPoint.X - pos.Position.X;
        // Moves under 8 pixels from the reference point are consumed without effect; e.g. a 20 px
        // drag to the left gives delta +20, one step in direction +1, and then another 8 px is
        // needed for the next step.
        if (Math.Abs(delta) < 8)
            return true;

        var direction = Math.Sign(delta);
        // The zoom stays anchored at the x where the button was pressed, while the reference point
        // moves to the current position so each further 8 px yields one more step.
        _chart.RootArea.ChangePointWidth(direction, _mouseDownX);
        _mouseDownPoint = pos.Position;
        return true;
    }

    /// <summary>
    /// Spans the parent's full width but only this strip's height; it is empty when there is no
    /// parent, and InternalHover uses it as the hover region.
    /// </summary>
    public override SKRect GetFullBounds()
    {
        var parent = Parent;
        return parent is null
            ? SKRect.Empty
            : new SKRect(parent.Rect.Left, Rect.Top, parent.Rect.Right, Rect.Bottom);
    }

    /// <summary>Возвращает X начала новой торговой сессии (первая свеча после паузы), или false,
    /// если свеча с этим временем не первая в сессии (или схема не активна / нет сессий).
    /// Используется как обратный маркер в Prop: серверная линия периода в конце сессии рисуется
    /// одновременно с инверсной линией в её начале (астрономически те же секунды сервера).</summary>
    internal bool TryGetSessionStartX(long time, out float x)
    {
        x = 0;
        var ts = GetTimeScale();
        if (!ProductContext.Current.IsProp || !CollapseAllGaps || ts == null ||
            !ts.TryGetPreviousTime(time, out var prev) ||
            !PropServerTimeConverter.IsNewTradingDay(prev, time))
            return false;
        // The boundary between the two slots: e.g. previous center 100 and this center 110 give x
        // = 105.
        x = (DataToRectCenter(prev) + DataToRectCenter(time)) / 2f;
        return true;
    }

    /// <summary>
    /// Moves a time by a number of candle slots; negative slots move back.
    /// </summary>
    internal long ShiftTime(long time, long slots)
    {
        var kt = _chart.ViewModel?.TimeFrame;
        var ts = GetTimeScale();
        // Without a time scale, or for a zero shift, calendar arithmetic for the timeframe is
        // used, and with no timeframe the time comes back unchanged.
        if (ts is null || slots == 0)
        {
            if (kt is null) return time;
            return KlineIntervalTypeUtility.ShiftTime(kt.Value, time, slots);
        }

        // GetTimeScale has already refreshed the anchor for the current last visible time, so
        // comparing against _lastVisibleCandleSlot here is current; the result is the time found
        // at the shifted position.
        var position = time == _lastVisibleCandleSlot ? _lastVisibleTimeAnchor : ts.GetPosition(time);
        return ts.GetTimeAtPosition(position + slots);
    }

    /// <summary>
    /// Slot count from `from` to `to`, positive when `to` is later; it returns 0 when there is
    /// neither a scale nor a timeframe.
    /// </summary>
    internal long GetSlotDistance(long from, long to)
    {
        var kt = _chart.ViewModel?.TimeFrame;
        var ts = GetTimeScale();
        if (ts is null)
        {
            if (kt is null) return 0L;
            return KlineIntervalTypeUtility.GetSlotDistance(kt.Value, from, to);
        }

        var fromPosition = from == _lastVisibleCandleSlot ? _lastVisibleTimeAnchor : ts.GetPosition(from);
        var toPosition = to == _lastVisibleCandleSlot ? _lastVisibleTimeAnchor : ts.GetPosition(to);
        return toPosition - fromPosition;
    }

    internal long[] GetTimesBefore(long time, int count)
    {
        var ts = GetTimeScale();
        if (ts is not null)
            return ts.GetTimesBefore(time, count);

        // Fallback result is ascending and excludes `time`: i - count runs from -count to -1, so
        // for count 3 the entries lie 3, 2 and 1 slots before `time`; with no timeframe every
        // entry equals `time`.
        var kt = _chart.ViewModel?.TimeFrame;
        var res = new long[count];
        for (int i = 0; i < count; ++i)
            res[i] = kt is null ? time : KlineIntervalTypeUtility.ShiftTime(kt.Value, time, i - count);
        return res;
    }

    /// <summary>
    /// Zoom is a two-level index: CurrentIndexWidth picks a bar width from SpacingIndexes, and
    /// SpacingIndex picks one of that width's spacing patterns in SpacingDict.
    /// </summary>
    internal void ChangeDataSize(float direction, int? anchorX = null)
    {
        var ds = _chart?.ViewModel;
        if (ds == null || ChartViewModelNew.SpacingIndexes == null)
            return;

        var currentIndex = ds.CurrentIndexWidth;
        var spacingIndex = ds.SpacingIndex;
        // A positive direction first lowers SpacingIndex; at 0 it moves to the next width and
        // starts at that width's last pattern, e.g. with width index 2, spacing 0 and four
        // patterns at width 3, it becomes width 3, spacing 3.
        if (direction > 0)
        {
            if (spacingIndex > 0)
            {
                --spacingIndex;
            }
            else if (currentIndex < ChartViewModelNew.SpacingIndexes.Count - 1)
            {
                ++currentIndex;
                spacingIndex = ChartViewModelNew.SpacingDict[ChartViewModelNew.SpacingIndexes[currentIndex]].Count - 1;
            }
        }
        else
        {
            // The other direction raises SpacingIndex up to the current width's last pattern, then
            // moves to the previous width at pattern 0; at either end of the table nothing
            // changes.
            if (spacingIndex < ChartViewModelNew.SpacingDict[ChartViewModelNew.SpacingIndexes[currentIndex]].Count - 1)
            {
                ++spacingIndex;
            }
            else if (currentIndex > 0)
            {
                spacingIndex = 0;
                --currentIndex;
            }
        }
        if (currentIndex > ChartViewModelNew.SpacingIndexes.Count - 1)
            currentIndex = ChartViewModelNew.SpacingIndexes.Count - 1;
        else if (currentIndex < 0)
            currentIndex = 0;

        var renderInfo = _chart?.Info;
        if (renderInfo == null)
            return;

        // An unchanged pair means the zoom is already at its limit, so the view is left untouched.
        if (currentIndex == ds.CurrentIndexWidth &&
            spacingIndex == ds.SpacingIndex)
            return;

        // The render lock spans the index change, the spacing rebuild and the new LastVisibleTime,
        // so drawing never runs between them.
        renderInfo.RenderLock.Enter();
        try
        {
            var anchorTime = 0L;
            var anchorRight = 0f;
            var lastVisibleTime = ds.GetLastVisibleTime();
            // Anchor zoom keeps the candle under the pointer in place; it needs the feature on, an
            // anchor inside this strip's x range, an existing spacing and a positive last visible
            // time.
            var useAnchorZoom =
                IsAnchorZoomEnabled &&
                anchorX.HasValue &&
                _candleSpacing is not null &&
                anchorX.Value >= Rect.Left &&
                anchorX.Value <= Rect.Right &&
                lastVisibleTime > 0;

            if (useAnchorZoom)
            {
                // Before the change, finds which candle is under the anchor (counted back from the
                // last visible one) and the x of its center.
                var anchorDistance = _candleSpacing!.GetIndex(_right - (long)anchorX!.Value);
                anchorTime = ShiftTime(lastVisibleTime, -anchorDistance);
                anchorRight = _right - _candleSpacing.GetOffset(anchorDistance) - GetHalfBarWidth(ds);
            }

            ds.SpacingIndex = spacingIndex;
            ds.CurrentIndexWidth = currentIndex;
            // Rebuilds _candleSpacing for the new indexes; a new pattern also resets the pixel
            // shift to 0, so _right equals Rect.Right below.
            OnUpdateBounds();
            if (useAnchorZoom && _candleSpacing is not null)
            {
                // Distance from the right edge to where the anchor candle must now sit; SplitUp
                // turns it into whole candles plus leftover pixels, which become the new last
                // visible time and pixel shift.
                var targetWidth = (long)Math.Round(
                    (int)Rect.Right - anchorRight - GetHalfBarWidth(ds),
                    MidpointRounding.AwayFromZero);
                var (candleShift, pixelShift) = _candleSpacing.SplitUp(targetWidth);
                ds.LastVisibleTime = ShiftTime(anchorTime, candleShift);
                SetPixelShift(pixelShift);
                return;
            }

            ds.LastVisibleTime = ds.LastVisibleTime;
        }
        finally
        {
            renderInfo.RenderLock.Exit();
        }
    }

    /// <summary>
    /// Until this runs the paints are null and ReCalculateAxis, GetHeight and the background build
    /// return early; _measureTextPaint and _scalesFillPain serve the crosshair label.
    /// </summary>
    internal void UpdateSettings()
    {
        if (_chart.ViewModel == null)
            return;
        _measureTextPaint = RenderInfo.GetTextSkPaint(
            _chart.ViewModel,
            ThemeSettings.Instance.Axis.CrossTextColor,
            ConfigManager.General.AppFontSize.Value,
            _chart.ViewModel.NormalTypeFace,
            _chart.ViewModel.NormalTypeFaceFamilyName);

        _fillPain = RenderInfo.GetFillPaint(_chart.ViewModel,
            ThemeSettings.Instance.Axis.BackColor);
        _scalesFillPain = RenderInfo.GetFillPaint(_chart.ViewModel,
            ThemeSettings.Instance.Axis.ScaleColor);

        _textSkPaint = RenderInfo.GetTextSkPaint(
            _chart.ViewModel,
            ThemeSettings.Instance.Axis.ForeColor,
            ConfigManager.General.AppFontSize.Value,
            _chart.ViewModel.NormalTypeFace,
            _chart.ViewModel.NormalTypeFaceFamilyName);
    }

    /// <summary>
    /// Rebuilds Labels for the visible range; it stops early without a view model, with a negative
    /// last visible time, an empty range or no text paint.
    /// </summary>
    internal void ReCalculateAxis()
    {
        var ds = _chart.ViewModel;
        if (ds == null)
            return;
        var lastVisibleTime = ds.ActualLastVisibleTime;
        if (lastVisibleTime < 0)
            return;
        var firstVisibleTime = KlineIntervalTypeUtility.ShiftTime(ds.TimeFrame, lastVisibleTime, -ds.VisibleCount);
        if (lastVisibleTime == firstVisibleTime)
            return;

        var textPaint = _textSkPaint;
        if (textPaint == null)
            return;

        // первая шкала
        var hInSpaces = 5; // сколько пробелов должно быть между подписями в шкале времени
        var maxTimeTextWidth = (int)Math.Ceiling(textPaint.MeasureText("WWWWW")); // 5 - подписи в формате 21:30 или 10.02

        // Monthly candles: steps left from the right edge by 2.5 label widths (e.g. a 40 px sample
        // gives 5 * 40 / 2 = 100 px) and labels the candle under each step as "MMM yy" with no
        // time zone shift; TryAdd keeps the first label per x.
        if (ds.TimeFrame == KlineIntervalType.OneMonth)
        {
            // месяца и выше, подписываем всё
            var timeTextWidth = Math.Max(1, hInSpaces * maxTimeTextWidth / 2);

            var res = new Dictionary<int, string>();
            var x = (int)Rect.Right;
            while (x > Rect.Left)
            {
                var t = RectToData(x);
                var n = DataToRect(t) - (ds.TimeBarWidth - 1) / 2;
                var dt = DateTimeUtility.ConvertFromMilliseconds(t);
                if (ds.TimeFrame != KlineIntervalType.OneMonth)
                    dt = dt.AddHours((int)ConfigManager.General.TimeZone);
                res.TryAdd(n, dt.ToString(ds.TimeFrame == KlineIntervalType.OneMonth ? "MMM yy" : "HH:mm",
                    CultureInfo.InvariantCulture));
                x -= timeTextWidth;
            }

            Labels = res;
            return;
        }

        // 0.5 - это столько подпись составляет от всей ширины выделеного для неё блока
        var timeTextWidthReal = maxTimeTextWidth * 0.5;
        var hInSpacesReal = hInSpaces * timeTextWidthReal;

        var rightPixel = Rect.Width;
        // минимальное расстояние между подписями диктует сжатые по X свечи (почти вертикальные прямо)
        var hPixels = (int)Math.Floor(rightPixel / hInSpacesReal);

        long hDataTime;
        if (hPixels > 0)
        {
            // hDataTime starts as the visible time span divided by the number of labels, i.e.
            // milliseconds per label.
            var visibleCount = _candleSpacing is not null && Rect.Width > 0f
                ? (int)(_candleSpacing.GetIndex((long)Math.Ceiling(Rect.Width)) + 1)
                : ds.VisibleCount;
            hDataTime = (lastVisibleTime -
                         KlineIntervalTypeUtility.ShiftTime(ds.TimeFrame, lastVisibleTime,
                             -visibleCount)) / hPixels;
            // Reduces the step to a single-digit mantissa and a power of ten: 360000 becomes 3
            // with rate 5.
            var rate = 0;
            if (hDataTime > 1)
            {
                while (hDataTime >= 10)
                {
                    hDataTime /= 10L;
                    ++rate;
                }
            }
            else
            {
                while (hDataTime < 1L)
                {
                    hDataTime *= 10L;
                    --rate;
                }
            }

            // Snaps the integer mantissa: 9 becomes 10, 1 stays 1, 5 stays 5, and 2, 3, 4, 6, 7
            // and 8 are kept.
            if ((double)hDataTime > 8.5)
            {
                hDataTime = 10L;
            }
            else if ((double)hDataTime < 1.5)
            {
                hDataTime = 1L;
            }
            else if (hDataTime > 4 && hDataTime < 6)
            {
                hDataTime = 5L;
            }

            // Restores the power of ten, then forces the step to a whole multiple of the timeframe
            // value times 1000; e.g. with a value of 60, 300000 stays 300000 and 250000 would
            // become 240000.
            hDataTime *= NumericUtility.Pow10(rate);
            var hDataTimeMin = (int)ds.TimeFrame * 1000L;
            if (hDataTime < hDataTimeMin)
                hDataTime = hDataTimeMin;
            else
                hDataTime = (hDataTime / hDataTimeMin) * hDataTimeMin;
        }
        else
        {
            // No room for even one label slot: the step becomes the whole last visible time, which
            // yields at most one label.
            hDataTime = lastVisibleTime;
        }

        if (hDataTime <= 0)
            return;

        // Compressed time: candidates come from the time scale, starting one slot past the last
        // visible candle and covering VisibleCount + 1 slots at the chosen step; the zone offset
        // in milliseconds is the hour setting times 3,600,000.
        if (IsTimeCompressed && GetTimeScale() is { } compressedTimeScale)
        {
            var localOffset = (long)ConfigManager.General.TimeZone * 3600000L;
            var labelTimes = compressedTimeScale.GetLabelTimes(
                ShiftTime(lastVisibleTime, 1), ds.VisibleCount + 1, hDataTime, localOffset);
            var compressedLabelPositions = new int[labelTimes.Count];
            for (var i = 0; i < labelTimes.Count; i++)
                compressedLabelPositions[i] = DataToRect(labelTimes[i]) - (ds.TimeBarWidth - 1) / 2;

            // Daily and longer frames show "dd MMM"; otherwise seconds are shown only when the
            // step is not a whole number of minutes.
            var legacyFormat = (int)ds.TimeFrame >= (int)KlineIntervalType.OneDay
                ? "dd MMM"
                : hDataTime % 60000L != 0L ? "HH:mm:ss" : "HH:mm";
            var compressedResult = new Dictionary<int, string>();
            // SelectLabels returns indexes of the candidates that fit between the strip edges with
            // the required spacing, and each is stored under its x position.
            foreach (var labelIndex in ChartTimeScale.SelectLabels(
                labelTimes, compressedLabelPositions, (int)Rect.Left, (int)Rect.Right, hInSpacesReal, hDataTime, localOffset))
            {
                var labelTime = DateTimeUtility.ConvertFromMilliseconds(labelTimes[labelIndex] + localOffset);
                compressedResult.Add(
                    compressedLabelPositions[labelIndex],
                    labelTime.ToString(legacyFormat, CultureInfo.InvariantCulture));
            }
            Labels = compressedResult;
            return;
        }

        // Uncompressed time: labels sit on UTC multiples of the step, counting back from the last
        // visible time floored to the step, e.g. 10:07 with a 5-minute step starts at 10:05, until
        // firstVisibleTime is reached.
        var i2 = lastVisibleTime / hDataTime * hDataTime;
        var num3 = ds.TimeBarWidth - 1;
        var num4 = num3 / 2;
        // Label x is the candle position moved left by (TimeBarWidth - 1) / 2 - 1; a bar width of
        // 7 gives 2 px.
        var hDataTimeR = num4 - 1;
        var result = new Dictionary<int, string>();
        while (i2 > firstVisibleTime)
        {
            var b1 = DataToRect(i2) - hDataTimeR;
            // When two times land on the same pixel the later one, added first, keeps the label.
            if (!result.ContainsKey(b1))
            {
                var dt = DateTimeUtility.ConvertFromMilliseconds(i2);
                var modifier = (int)ConfigManager.General.TimeZone;
                if (modifier != 0)
                    dt = dt.AddHours(modifier);
                result.Add(b1, dt.ToString((int)ds.TimeFrame >= (int)KlineIntervalType.OneDay ? "dd MMM" : "HH:mm",
                    CultureInfo.InvariantCulture));
            }

            i2 -= hDataTime;
        }

        // ленивая версия - лишние проходы
        var maxLabelWidth = 0;
        foreach (var resPair in result)
            maxLabelWidth =
                Math.Max((int)Math.Ceiling(TextBlobCache.MeasureText(resPair.Value, textPaint)),
                    maxLabelWidth);
        Labels = result;
    }

    /// <summary>
    /// Text cap height rounded up plus padding above and below; 0 before UpdateSettings.
    /// </summary>
    internal int GetHeight()
    {
        if (_textSkPaint == null)
            return 0;

        return 2 * ThemeSettings.Instance.Global.TextPaddingHeight + (int)Math.Ceiling(_textSkPaint.FontMetrics.CapHeight);
    }

    /// <summary>
    /// Crosshair time label: a box centered on x and pushed inward so it fits inside the strip.
    /// </summary>
    internal void ShowCross(SKCanvas skCanvas, float x, long date)
    {
        if (_measureTextPaint == null)
            return;

        var dt = DateTimeUtility
            .ConvertFromMilliseconds(date);
        var modifier = (int)ConfigManager.General.TimeZone;
        if (modifier != 0)
            dt = dt.AddHours(modifier);

        var ds = _chart?.ViewModel;
        if (ds == null)
            return;

        var f = ds.DateExtendedFormat(dt, ds.TimeFrame);

        var numberWidth = (int)Math.Ceiling(DrawTextExtraGlyphCommand.MeasureText(f, _measureTextPaint)) / 2;

        // Half the box width: half the text width plus padding; e.g. 60 px of text and 4 px
        // padding give 34, so x = 10 is moved to 34 and the box spans 0 to 68.
        var border = numberWidth + ThemeSettings.Instance.Global.TextPaddingHeight;

        float align;

        if (x < border)
            align = border;
        else if (Rect.Right - x < border)
            align = (int)(Rect.Right - border);
        else
            align = x;

        skCanvas.DrawRect(
            new SKRect(align - border, Rect.Top, align + border, Rect.Bottom),
            _scalesFillPain);

        DrawTextExtraGlyphCommand.Draw(skCanvas, f,
            align - numberWidth, Rect.Bottom - ThemeSettings.Instance.Global.TextPaddingHeight, _measureTextPaint);
    }

    /// <summary>
    /// Закрашиваю часовой диапазон, при Area нового окна
    /// Закрашиваю в границах date1 и date2
    /// </summary>
    /// <param name="canvas"> ссылка на окно в котором происходит закраска </param>
    /// <param name="date1"> начальное смещение </param>
    /// <param name="date2"> конечное смещение </param>
    /// <param name="paint"> настройки закраски </param>
    internal void RenderRange(SKCanvas canvas, int date1, int date2, SKPaint paint = null)
    {
        // Without a paint the axis background color at alpha 50 is used; before UpdateSettings
        // nothing is drawn.
        if (paint == null)
        {
            if (_fillPain == null)
                return;
            var c = _fillPain.Color;
            paint = RenderInfo.GetFillPaint(_chart.ViewModel,
                new Avalonia.Media.Color(50, c.Red, c.Green, c.Blue));
        }
        canvas.DrawRect(new SKRect(date1, Rect.Top, date2, Rect.Bottom), paint);
    }
    /// <summary>
    /// Закрашиваю часовой диапазон, при Area нового окна, добавление в список выходного окна
    /// Закрашиваю в границах date1 и date2
    /// </summary>
    /// <param name="res"> список выходного окна </param>
    /// <param name="date1"> начальное смещение </param>
    /// <param name="date2"> конечное смещение </param>
    /// <param name="paint"> настройки закраски </param>
    internal void RenderRange(ref List<IRenderCommand> res, int date1, int date2, SKPaint paint = null)
    {
        // Same default paint as the canvas overload; here the rectangle goes into the command list
        // instead of being drawn.
        if (paint == null)
        {
            if (_fillPain == null)
                return;
            var c = _fillPain.Color;
            paint = RenderInfo.GetFillPaint(_chart.ViewModel,
                new Avalonia.Media.Color(50, c.Red, c.Green, c.Blue));
        }
        DrawRectCommand.Add(res, new SKRect(date1, Rect.Top, date2, Rect.Bottom), paint);
    }

    /// <summary>
    /// Adds a boxed time label at the candle for `time` to the command list, clamped like the
    /// crosshair label, using the axis paints unless others are given.
    /// </summary>
    internal int RenderLabel(ref List<IRenderCommand> res, long time, SKPaint paint = null, SKPaint text = null)
    {
        if (paint == null)
        {
            paint = _fillPain;
        }

        if (text == null)
        {
            text = _textSkPaint;
        }

        var dt = DateTimeUtility
            .ConvertFromMilliseconds(time);
        var modifier = (int)ConfigManager.General.TimeZone;
        if (modifier != 0)
            dt = dt.AddHours(modifier);

        var ds = _chart?.ViewModel;
        if (ds == null)
            return 0;

        var f = ds.DateExtendedFormat(dt, ds.TimeFrame);

        var numberWidth = (int)Math.Ceiling(DrawTextExtraGlyphCommand.MeasureText(f, text)) / 2;

        var border = numberWidth + ThemeSettings.Instance.Global.TextPaddingHeight;

        int align;

        // The unclamped candle x is returned, so callers get the true position even when the box
        // was pushed inward; 0 is returned when there is no view model.
        int originalAlign = DataToRect(time, true);
        var r = originalAlign;

        if (originalAlign < border)
            align = border;
        else if (Rect.Right - originalAlign < border)
            align = (int)(Rect.Right - border);
        else
            align = originalAlign;

        DrawRectCommand.Add(res,
            new SKRect(align - border, Rect.Top, align + border, Rect.Bottom),
            paint);

        DrawTextExtraGlyphCommand.Add(res, f,
            align - numberWidth, Rect.Bottom - ThemeSettings.Instance.Global.TextPaddingHeight, text);

        return r;
    }

    /// <summary>
    /// Canvas version of the list overload above, drawing directly and returning the unclamped
    /// candle x in the same way.
    /// </summary>
    internal int RenderLabel(SKCanvas canvas, long time, SKPaint paint = null, SKPaint text = null)
    {
        if (paint == null)
        {
            paint = _fillPain;
        }

        if (text == null)
        {
            text = _textSkPaint;
        }

        var dt = DateTimeUtility
            .ConvertFromMilliseconds(time);
        var modifier = (int)ConfigManager.General.TimeZone;
        if (modifier != 0)
            dt = dt.AddHours(modifier);


        var ds = _chart?.ViewModel;
        if (ds == null)
            return 0;

        var f = ds.DateExtendedFormat(dt, ds.TimeFrame);


        var numberWidth = (int)Math.Ceiling(DrawTextExtraGlyphCommand.MeasureText(f, text)) / 2;

        var border = numberWidth + ThemeSettings.Instance.Global.TextPaddingHeight;

        int align;

        int originalAlign = DataToRect(time, true);
        int r = originalAlign;
        if (originalAlign < border)
            align = border;
        else if (Rect.Right - originalAlign < border)
            align = (int)(Rect.Right - border);
        else
            align = originalAlign;

        canvas.DrawRect(
            new SKRect(align - border, Rect.Top, align + border, Rect.Bottom),
            paint);

        DrawTextExtraGlyphCommand.Draw(canvas, f,
            align - numberWidth, Rect.Bottom - ThemeSettings.Instance.Global.TextPaddingHeight, text);

        return r;
    }

    /// <summary>
    /// Pixel to time: the distance from _right to x becomes a candle index, and the last visible
    /// time is shifted back by that many slots; it returns 0 without a view model or spacing.
    /// </summary>
    internal long RectToData(int x)
    {
        var ds = _chart.ViewModel;
        if (ds == null || _candleSpacing == null)
            return 0;

        var index = _candleSpacing.GetIndex(_right - (long)x);

        return ShiftTime(ds.ActualLastVisibleTime, -index);
    }

    /// <summary>
    /// Returns the earliest and latest candle time under pixel x, which differ only when one pixel
    /// covers several candles; (-1, -1) without a view model.
    /// </summary>
    internal (long, long) RectToDataRange(int x)
    {
        var ds = _chart.ViewModel;
        if (ds == null)
            return (-1, -1);

        var r1 = RectToData(x);
        // With bars wider than one pixel a pixel maps to a single candle, so the point result is
        // used.
        if (_patternWidth > 1)
        {
            return (r1, r1);
        }

        if (_candleSpacing == null)
            return (r1, r1);

        var (firstIndexPixel, lastIndexPixel) = _candleSpacing.GetIndexRange(_right - (long)x);

        // The larger index lies further left, so it gives the earlier time, which comes first in
        // the tuple.
        return (
            ShiftTime(ds.ActualLastVisibleTime, -lastIndexPixel),
            ShiftTime(ds.ActualLastVisibleTime, -firstIndexPixel));
    }

    /// <summary>
    /// Time to pixel: slot distance from the time to the last visible candle, turned into a pixel
    /// offset and subtracted from _right; DataToRectCenter subtracts half a bar from this.
    /// </summary>
    internal int DataToRect(long dateTime, bool needRounds = false)
    {
        var ds = _chart.ViewModel;
        if (ds == null || _candleSpacing == null)
            return 0;

        // Rounding floors the time to the timeframe only for uncompressed time, because a
        // compressed scale works on the actual kline times.
        if (needRounds && !IsTimeCompressed)
            dateTime = KlineIntervalTypeUtility.FloorTime(ds.TimeFrame, dateTime);

        var time = GetSlotDistance(dateTime, ds.ActualLastVisibleTime);

        return _right - (int)_candleSpacing.GetOffset(time);
    }

    /// <summary>
    /// Seamless left boundary for volume bars: the center of the candle before the right-most full slot.
    /// </summary>
    internal int GetVolumeLeft(int right)
    {
        if (_candleSpacing == null)
            return 0;

        return _right - (int)_candleSpacing.GetVolumeLeftOffset(_right - (long)right);
    }

    /// <summary>
    /// Splits a pixel distance into whole candles and leftover pixels; (0, 0) before a spacing
    /// exists.
    /// </summary>
    internal (long, int) SplitShift(long pixels)
    {
        return _candleSpacing?.Split(pixels) ?? (0, 0);
    }

    internal void SetPixelShift(int pixels, bool recalculateAxis = false)
    {
        // Negative shifts are clamped to 0; an unchanged value returns at once without touching
        // the axis bounds.
        pixels = Math.Max(0, pixels);

        if (_pixelShift == pixels)
            return;

        _pixelShift = pixels;

        _right = (int)Rect.Right + pixels;

        // Reports how many candles fit: the index at the strip width plus the shift, plus one,
        // e.g. width 800 with shift 5 asks for the index at 805 px.
        if (_candleSpacing != null && Rect.Width > 0)
            _chart.ViewModel?.CalcAxisBounds((int)(_candleSpacing.GetIndex((long)Math.Ceiling(Rect.Width) + pixels) + 1));

        if (recalculateAxis)
            ReCalculateAxis();
    }

    internal float DataToRectCenter(long dateTime, bool needRounds = false)
    {
        var ds = _chart.ViewModel;
        if (ds == null)
            return 0f;

        // A zero pattern length means bounds were never computed, so the spacing is built now and
        // this call returns 0.
        if (_patteernLength == 0)
        {
            OnUpdateBounds(); // _candleSpacing == null
            return 0f;
        }

        return DataToRect(dateTime, needRounds) - GetHalfBarWidth(ds);
    }

    /// <summary>
    /// Runs on every bounds change and after zoom changes; it recomputes _right and keeps the view
    /// model's visible count current.
    /// </summary>
    protected override void OnUpdateBounds()
    {
        base.OnUpdateBounds();

        var ds = _chart?.ViewModel;
        if (ds == null)
            return;

        _right = (int)Rect.Right + _pixelShift;

        var currPatternWidth = ds.TimeBarWidth;
        var currPatterns = ChartViewModelNew.SpacingDict[currPatternWidth];

        // Clamps SpacingIndex when the new width has fewer patterns than the old one, e.g. index 4
        // with three patterns becomes 2.
        if (currPatterns.Count <= ds.SpacingIndex)
            ds.SpacingIndex = currPatterns.Count - 1;

        var currPattern = currPatterns[ds.SpacingIndex];

        // The spacing is rebuilt only when the width or the pattern array (compared by reference)
        // changes, and a rebuild drops any pixel shift.
        if (_candleSpacing == null || _patternWidth != currPatternWidth || _patterns != currPattern)
        {
            _candleSpacing = new CandleSpacing(currPatternWidth, currPattern);
            _pixelShift = 0;
            _right = (int)Rect.Right;
            _patternWidth = currPatternWidth;
            _patterns = currPattern;
            PatteernLength = currPattern.Length;
        }
        var visibleCount = _candleSpacing is not null && Rect.Width > 0f
            ? (int)(_candleSpacing.GetIndex((long)Math.Ceiling(Rect.Width) + _pixelShift) + 1)
            : 0;
        ds.CalcAxisBounds(visibleCount);
    }

    /// <summary>
    /// Clears the strip across the parent's full width with the axis background and draws each
    /// label at its x, one padding above the bottom; nothing is drawn before UpdateSettings.
    /// </summary>
    protected override void InternalBuildBackground(ref List<IRenderCommand> res, IRenderOptions options)
    {
        // --- основной фон
        if (_textSkPaint == null)
            return;
        if (Parent == null)
            return;
        var p = new SKRect(Parent.Rect.Left, Rect.Top, Parent.Rect.Right, Rect.Bottom);
        ClearRectCommand.Add(res, p, ThemeSettings.Instance.Axis.BackColor);
        foreach (var pair in Labels)
        {
            DrawTextCommand.Add(res, pair.Value, pair.Key,
                p.Bottom - ThemeSettings.Instance.Global.TextPaddingHeight, _textSkPaint, true);
        }
    }

    protected override void InternalBuildMiddle(ref List<IRenderCommand> res, IRenderOptions options)
    {
    }

    protected override IMouseInteractionObject? InternalHover(Point cursorLocation)
    {
        // Any point in the full-width strip hovers this area, not only its own Rect.
        return GetFullBounds().Contains((float) cursorLocation.X, (float) cursorLocation.Y) ? this : base.InternalHover(cursorLocation);
    }

    protected override bool InternalMouseUp(KeyModifiers modifiers, PointerPoint pos)
    {
        InInteraction = false;
        return base.InternalMouseUp(modifiers, pos);
    }

    protected override bool InternalMouseDown(KeyModifiers modifiers, PointerPoint pos)
    {
        // A left press starts a drag: _mouseDownX stays fixed as the zoom anchor while
        // _mouseDownPoint moves as the drag goes on.
        if (pos.Properties.IsLeftButtonPressed)
        {
            _mouseDownPoint = pos.Position;
            _mouseDownX = (int)pos.Position.X;
            InInteraction = true;

            return true;
        }

        return base.InternalMouseDown(modifiers, pos);
    }

    /// <summary>
    /// Double-click resets the width index to 7; SpacingIndex is left as is and OnUpdateBounds
    /// clamps it if that width has fewer patterns.
    /// </summary>
    protected override bool InternalDouble(KeyModifiers modifiers, PointerPoint pos)
    {
        var ds = _chart.ViewModel;
        if (ds != null)
        {
            ds.CurrentIndexWidth = 7;
            _chart.RootArea.ReCalculateValueAAxis();
            _chart.NeedKeyFrame = true;
        }

        return base.InternalDouble(modifiers, pos);
    }

    /// <summary>
    /// When time is not compressed it returns null and drops any cached scale, bumping the revision
    /// once; otherwise it returns the cached scale, rebuilt when its inputs change.
    /// </summary>
    private ChartTimeScale? GetTimeScale()
    {
        var ds = _chart.ViewModel;
        if (ds == null || !IsTimeCompressed)
        {
            if (_timeScaleCache != null)
            {
                _timeScaleCache = null;
                _timeScaleRevision++;
            }
            return null;
        }

        var klines = ds.Klines;
        var schedule = UseTradingSchedule ? ds.Symbol?.TradingSchedule : null;
        var timeFrame = ds.TimeFrame;
        var version = klines.TimeScaleVersion;
        var changed = false;
        if (_timeScaleCache == null || _timeScaleCacheKlines != klines ||
            _timeScaleCacheVersion != version || _timeScaleCacheSchedule != schedule ||
            _timeScaleCacheTimeFrame != timeFrame || _timeScaleCacheCollapseAllGaps != CollapseAllGaps)
        {
            _timeScaleCache = new ChartTimeScale(klines.GetTimes(), timeFrame, schedule, CollapseAllGaps);
            _timeScaleCacheKlines = klines;
            _timeScaleCacheVersion = version;
            _timeScaleCacheSchedule = schedule;
            _timeScaleCacheTimeFrame = timeFrame;
            _timeScaleCacheCollapseAllGaps = CollapseAllGaps;
            changed = true;
            _timeScaleRevision++;
        }
        // The anchor position is refreshed after a rebuild or when the last visible time moves,
        // which ShiftTime and GetSlotDistance rely on.
        if (changed || _lastVisibleCandleSlot != ds.ActualLastVisibleTime)
        {
            _lastVisibleCandleSlot = ds.ActualLastVisibleTime;
            _lastVisibleTimeAnchor = _timeScaleCache.GetPosition(_lastVisibleCandleSlot);
        }
        return _timeScaleCache;
    }

    /// <summary>
    /// Bar width in device pixels (scaled and rounded, at least 1) forced to an odd count so the
    /// bar has a middle pixel, then back to logical units and halved: width 6 at scale 1 gives 5
    /// and 2.5; at scale 1.5 it gives 9, 6 and 3.
    /// </summary>
    private float GetHalfBarWidth(ChartViewModelNew ds)
    {
        float num = ds.TimeBarWidth;
        num = Math.Max(1, (int)MathF.Round(num * _chart.Scale, MidpointRounding.ToEven));
        if (num % 2 == 0)
        {
            num -= 1;
        }

        num /= _chart.Scale;
        return num / 2;
    }
}
