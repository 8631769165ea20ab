/*
 * Computes four market statistics for the chart's symbol and draws them as text. The statistics
 * are hourly turnover, average turnover on the chart timeframe, Pearson correlation of closes with
 * a second symbol, and normalized ATR. CalculateAdditionalData reads kline arrays from the render
 * options, stores each numeric value and caches its formatted text. The OnlyLabel setting then
 * picks one of two renderers: BuildSpecialLayer draws a column of boxes in the bottom-right
 * corner, and DrawLabels draws an inline row of labels. UpdateSettings builds the paints and title
 * widths both renderers use, and settings events raise the chart's update flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;
using SkiaSharp;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Controls.VChart.Settings;
using TradeApp.Core;
using TradeApp.Core.Bus.GeneralMessages.VChart;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.ChartNew.Elements;
using TradeApp.Windows.ChartNew.Settings;
using TradeApp.Windows.DOM.Elements;

namespace TradeApp.Windows.ChartNew.Indicators;

/// <summary>
/// Lifetime is paired: the constructor subscribes to settings events and UnSubscribe must be called
/// to detach them, otherwise the settings object keeps this area alive and keeps raising chart
/// updates.
/// </summary>
internal sealed class LazyScalpIndicator : IndicatorArea
{
    /// <summary>
    /// Short titles indexed the same way as _titleSize: 0 daily volume, 1 average volume, 2 NATR, 3
    /// correlation.
    /// </summary>
    private static readonly string[] _titles = ["DV", "AV", "N", "C"];
    //------------------------------------------------------------------------------
    // Private
    //------------------------------------------------------------------------------
    private readonly ChartIndicator _indicator;
    /// <summary>
    /// Area covered by the previous box column; BuildSpecialLayer clears it before drawing so stale
    /// boxes disappear when rows shrink or vanish.
    /// </summary>
    private SKRect _oldRect; // Старый прямоугольник
    /// <summary>
    /// Compared against ThresholdDayVolume with &gt;= to choose alert paints in both renderers.
    /// </summary>
    private decimal _valVolumeDay; // Дневной объём
    private decimal _valVolumeAverage; // Средний объём
    /// <summary>
    /// Kept for formatting only; correlation has no alert threshold, so it never switches to alert
    /// paints.
    /// </summary>
    private decimal _valCorrelation = decimal.Zero; // Значение корреляции
    private decimal _valNATR = decimal.Zero; // Значение индикатора Natr
    // Тексты для рендеринга
    private string _textVolumeDay = string.Empty;
    /// <summary>
    /// Each text field is set to empty when data is missing, and both renderers skip a statistic
    /// whose text is empty or whitespace.
    /// </summary>
    private string _textNATR = string.Empty;
    private string _textVolumeAverage = string.Empty;
    private string _textCorrelation = string.Empty;
    // Рисовальщики
    private SKPaint? _paintText;
    /// <summary>
    /// Value colour used in label mode when a statistic reaches its threshold; _paintTextOrange
    /// plays the same role for the title.
    /// </summary>
    private SKPaint? _paintTextGreen;
    private SKPaint? _paintTextOrange;
    private SKPaint? _paintTextLabel;
    private SKPaint? _paintTextLabelSmall;
    /// <summary>
    /// Box-mode text and background paints for rows at or above their thresholds.
    /// </summary>
    private SKPaint? _paintTextAlert;
    private SKPaint? _backPaint;
    private SKPaint? _backAlertPaint;
    /// <summary>
    /// Pixel advance after each title, measured in UpdateSettings as title width plus
    /// ControlButtonMarginX.
    /// </summary>
    private int[] _titleSize = new int[4];
    /// <summary>
    /// Gap after each value in label mode, equal to the measured width of two spaces.
    /// </summary>
    private int _space;
    /// <summary>
    /// Extent of the last drawn label row, used by InternalHover to hit-test label mode.
    /// </summary>
    private SKRect _oldLabelRect;

    public LazyScalpIndicator(ChartWindowNew chart, PlotArea parent, ChartIndicator? indicator = null) : base(chart, parent, indicator)
    {
        // The null-forgiving operator means a null indicator fails here, or at the Settings read
        // below, despite the optional parameter.
        _indicator = indicator!;

        // Seeds the clear rectangle with the whole area so the first BuildSpecialLayer wipes it.
        _oldRect = Rect;

        if (indicator!.Settings is LazyScalpSettings lazyScalp)
        {
            // Подписываемся на свойства
            lazyScalp.PropertyChanged += Property_Changed;
            // This event is routed to Chart.UpdateAdditionalSubscribe rather than to a redraw.
            lazyScalp.LazyAdditionalSubscribeChanged += LazyAdditionalSubscribeChanged;
        }
    }
    //------------------------------------------------------------------------------
    /// <inheritdoc />
    public override void UnSubscribe()
    {
        if (_indicator.Settings is LazyScalpSettings lazyScalp)
        {
            lazyScalp.PropertyChanged -= Property_Changed;
            lazyScalp.LazyAdditionalSubscribeChanged -= LazyAdditionalSubscribeChanged;
        }
    }
    //------------------------------------------------------------------------------
    /// <summary>Построить спец. команды рендеринга</summary>
    internal override void BuildSpecialLayer(ref List<IRenderCommand> res, IRenderOptions options)
    {
        // Box mode only; label mode is handled by DrawLabels, so exactly one renderer produces
        // output for a given setting.
        if (_indicator.Settings is not LazyScalpSettings lazyScalp || lazyScalp.OnlyLabel) // Если только лэйбл
        {
            return;
        }

        SKPaint? paint = _paintText;

        if (paint == null)
        {
            // Paints exist only after UpdateSettings has run; until then nothing is drawn and
            // _oldRect is left unchanged.
            return;
        }

        ClearRectCommand.Add(res, _oldRect, SKColors.Transparent);

        // Rows are added bottom-up, so on screen they read, from top: daily volume, average
        // volume, NATR, correlation. The bool marks whether the row uses alert paints.
        List<KeyValuePair<string, bool>> output = new(4);
        List<int> widthList = new(4);
        // Baseline of the bottom row, one padding above the area's bottom edge; each row moves it
        // up by lineHeight.
        float yPos = Rect.Bottom - ThemeSettings.Instance.Global.TextPaddingHeight;

        if (lazyScalp.ShowCorrelation && !string.IsNullOrWhiteSpace(_textCorrelation))
        {
            output.Add(new KeyValuePair<string, bool>(_textCorrelation, false));
        }
        if (lazyScalp.ShowNATR && !string.IsNullOrWhiteSpace(_textNATR))
        {
            output.Add(new KeyValuePair<string, bool>(_textNATR, _valNATR >= lazyScalp.ThresholdNATR));
        }
        if (lazyScalp.ShowAverageVolume && !string.IsNullOrWhiteSpace(_textVolumeAverage))
        {
            output.Add(new KeyValuePair<string, bool>(_textVolumeAverage, _valVolumeAverage >= lazyScalp.ThresholdAverageVolume));
        }
        if (lazyScalp.ShowDailyVolume && !string.IsNullOrWhiteSpace(_textVolumeDay))
        {
            output.Add(new KeyValuePair<string, bool>(_textVolumeDay, _valVolumeDay >= lazyScalp.ThresholdDayVolume));
        }

        int maxWidth = 0;

        foreach (KeyValuePair<string, bool> line in output)
        {
            widthList.Add((int)TextBlobCache.MeasureText(line.Key, paint));
            maxWidth = Math.Max(maxWidth, widthList[^1]);
        }

        // All boxes share the widest text's width plus padding on each side, giving a
        // right-aligned column of equal boxes.
        maxWidth += ThemeSettings.Instance.Global.TextPaddingHeight * 2; // padding

        // Row height is cap height plus top and bottom padding. With padding 3 and cap height 10,
        // each row is 16 px tall.
        float lineHeight = ThemeSettings.Instance.Global.TextPaddingHeight * 2 + paint.FontMetrics.CapHeight;

        for (int i = 0; i < output.Count; ++i)
        {
            // Centres the text in its box. With maxWidth 66 and a text 40 px wide, xOffset is 13.
            int xOffset = maxWidth - widthList[i];
            xOffset /= 2;

            // Рамка
            DrawRectCommand.Add(res, new SKRect(Rect.Right - maxWidth - ThemeSettings.Instance.Global.TextPaddingHeight, yPos - lineHeight, Rect.Right - ThemeSettings.Instance.Global.TextPaddingHeight, yPos), output[i].Value ? _backAlertPaint! : _backPaint!);
            // Текст
            DrawTextCommand.Add(res, output[i].Key, Rect.Right - maxWidth + xOffset - ThemeSettings.Instance.Global.TextPaddingHeight, yPos - ThemeSettings.Instance.Global.TextPaddingHeight, output[i].Value ? _paintTextAlert! : paint);

            yPos -= lineHeight;
        }

        // Records the column's extent, from the final yPos (top of the highest row) down to the
        // area bottom, for the next clear.
        _oldRect = new SKRect(Rect.Right - maxWidth, yPos, Rect.Right, Rect.Bottom);
    }
    //------------------------------------------------------------------------------
    internal override void DrawLabels(ref List<IRenderCommand> res, ref float yOffset, bool inArea)
    {
        // Label mode only, mirroring the OnlyLabel check in BuildSpecialLayer.
        if (_indicator.Settings is not LazyScalpSettings lazyScalp || !lazyScalp.OnlyLabel) // Если не только лэйбл
        {
            return;
        }

        ChartViewModelNew? viewModel = Chart.ViewModel;

        if (viewModel == null)
        {
            return;
        }

        if (_paintTextLabel == null)
        {
            // Paints are built lazily the first time labels are drawn, so label mode works before
            // any explicit settings update.
            UpdateSettings();
        }

        SKPaint? paint = _paintTextLabel;

        if (paint == null)
        {
            return;
        }

        // Row height is 1.5 times cap height rounded up; a cap height of 7 gives 11 px.
        int textHeight = (int)Math.Ceiling(paint.FontMetrics.CapHeight * 1.5);
        // The main panel supplies the x where this label row starts, given the current yOffset and
        // row height.
        float commonAxis = Chart.RootArea.ChartArea.MainPanel.GetLabelOffset(yOffset, textHeight);
        float oldYOffset = yOffset;
        float oldXOffset = commonAxis;
        commonAxis += 4;
        // yOffset is passed by ref: advancing it here moves it to this row's baseline and moves
        // later labels from other areas below this row.
        yOffset += textHeight;

        // Label order, left to right, is daily volume, average volume, NATR, correlation, which is
        // the reverse of the box column's bottom-up order.
        if (lazyScalp.ShowDailyVolume && !string.IsNullOrWhiteSpace(_textVolumeDay))
        {
            bool alert = _valVolumeDay >= lazyScalp.ThresholdDayVolume;

            if (lazyScalp.ShowTitles)
            {
                // At the threshold the title turns orange and the value green; below it they use
                // the small and normal label paints.
                DrawTextCommand.Add(res, _titles[0], commonAxis, yOffset, alert ? _paintTextOrange! : _paintTextLabelSmall!);
                commonAxis += _titleSize[0];
            }

            DrawTextCommand.Add(res, _textVolumeDay, commonAxis, yOffset, alert ? _paintTextGreen! : paint);
            // Advance by the value's rounded-up measured width, then by the gap, so the next title
            // starts after it.
            commonAxis += (int)Math.Ceiling(TextBlobCache.MeasureText(_textVolumeDay, paint));
            commonAxis += _space;
        }

        if (lazyScalp.ShowAverageVolume && !string.IsNullOrWhiteSpace(_textVolumeAverage))
        {
            bool alert = _valVolumeAverage >= lazyScalp.ThresholdAverageVolume;

            if (lazyScalp.ShowTitles)
            {
                DrawTextCommand.Add(res, _titles[1], commonAxis, yOffset, alert ? _paintTextOrange! : _paintTextLabelSmall!);
                commonAxis += _titleSize[1];
            }

            DrawTextCommand.Add(res, _textVolumeAverage, commonAxis, yOffset, alert ? _paintTextGreen! : paint);
            commonAxis += (int)Math.Ceiling(TextBlobCache.MeasureText(_textVolumeAverage, paint));
            commonAxis += _space;
        }

        if (lazyScalp.ShowNATR && !string.IsNullOrWhiteSpace(_textNATR))
        {
            bool alert = _valNATR >= lazyScalp.ThresholdNATR;

            if (lazyScalp.ShowTitles)
            {
                DrawTextCommand.Add(res, _titles[2], commonAxis, yOffset, alert ? _paintTextOrange! : _paintTextLabelSmall!);
                commonAxis += _titleSize[2];
            }

            DrawTextCommand.Add(res, _textNATR, commonAxis, yOffset, alert ? _paintTextGreen! : paint);
            commonAxis += (int)Math.Ceiling(TextBlobCache.MeasureText(_textNATR, paint));
            commonAxis += _space;
        }

        // Correlation always uses the normal paints because it has no threshold.
        if (lazyScalp.ShowCorrelation && !string.IsNullOrWhiteSpace(_textCorrelation))
        {
            if (lazyScalp.ShowTitles)
            {
                DrawTextCommand.Add(res, _titles[3], commonAxis, yOffset, _paintTextLabelSmall!);
                commonAxis += _titleSize[3];
            }

            DrawTextCommand.Add(res, _textCorrelation, commonAxis, yOffset, paint);
            commonAxis += (int)Math.Ceiling(TextBlobCache.MeasureText(_textCorrelation, paint));
            commonAxis += _space;
        }

        // Spans from the starting x and previous yOffset to the final x and baseline, so
        // InternalHover tests the actual drawn width.
        _oldLabelRect = new SKRect(oldXOffset, oldYOffset, commonAxis, yOffset);
    }
    //------------------------------------------------------------------------------
    /// <summary>Расчитать дополнительные данные</summary>
    /// <remarks>Возвращает два bool, первый - нужно обновить метки, второй - нужно обновить вычисленные данные</remarks>
    internal override (bool, bool) CalculateAdditionalData(ChartRenderOptions options)
    {
        if (_indicator.Settings is not LazyScalpSettings lazyScalp)
        {
            return (false, false);
        }

        Symbol? baseSymbol = options.Symbol;
        // The null-conditional operator is redundant here, since the pattern match above already
        // ensured a non-null settings object.
        Symbol? secondSymbol = lazyScalp?.SymbolOfCorrelation;
        ChartViewModelNew? wnd = Chart.ViewModel;

        if (baseSymbol == null || lazyScalp == null || secondSymbol == null || wnd == null)
        {
            return (false, false);
        }

        // Получаем всегда, даже если скрыт объём
        int hashOneHour = baseSymbol.GetHashCode();
        // Additional kline series are looked up by symbol hash code plus a suffix: "OneHour" for
        // hourly candles, or the window's timeframe text for the chart timeframe. keyBase and
        // keySecond differ only in which symbol's hash they use.
        string keyOneHour = hashOneHour.ToString(CultureInfo.InvariantCulture) + "OneHour";

        int hashBaseSymbol = baseSymbol.GetHashCode();
        string keyBase = hashBaseSymbol.ToString(CultureInfo.InvariantCulture) + wnd.TimeFrame.ToString();

        int hashSecondSymbol = secondSymbol.GetHashCode();
        string keySecond = hashSecondSymbol.ToString(CultureInfo.InvariantCulture) + wnd.TimeFrame.ToString();

        // Если данных нет, возвращаем false для Update/Calculate флагов
        if (!options.AdditionalKlines.TryGetValue(keyOneHour, out Kline[]? oneHour) || !options.AdditionalKlines.TryGetValue(keyBase, out Kline[]? baseKlines) || !options.AdditionalKlines.TryGetValue(keySecond, out Kline[]? secondKlines) || baseKlines.Length == 0)
        {
            // Clearing every text hides all rows in both renderers until the data arrives. The
            // (false, false) result means no redraw is requested for this clearing.
            _textCorrelation = _textNATR = _textVolumeAverage = _textVolumeDay = string.Empty;
            return (false, false);
        }

        // Флаг: были ли обновлены текстовые данные
        bool hasChanges = false;

        // 1. Объём за сутки
        if (lazyScalp.ShowDailyVolume)
        {
            decimal volSum = 0;
            int count0 = oneHour.Length;
            // Caps the window at 24 hourly candles. Because the loop starts at i = 1 and stops
            // before p, it reads candles count0-1 down to count0-(p-1). With 30 candles that is
            // the last 23. With zero candles nothing is summed and the value is 0.
            int p = Math.Min(24, count0);

            for (int i = 1; i < p; ++i)
            {
                Kline kl = oneHour[count0 - i];

                // Turnover is volume times close price, so the value is in quote currency rather
                // than in units of the base asset.
                volSum += kl.Volume * kl.ClosePrice;
            }

            _valVolumeDay = volSum;

            string curOutput = wnd.VolumeTextFormat(volSum);

            // Box mode embeds the title in the text. Label mode draws titles separately using
            // _titleSize, so the text stays bare.
            if (lazyScalp.ShowTitles && !lazyScalp.OnlyLabel)
            {
                curOutput = "DV " + curOutput;
            }

            // Ordinal comparison of the formatted text means changes too small to alter the
            // displayed string do not trigger a redraw.
            if (!curOutput.Equals(_textVolumeDay, StringComparison.Ordinal))
            {
                _textVolumeDay = curOutput;
                hasChanges = true;
            }
        }

        // 2. Средний объём
        if (lazyScalp.ShowAverageVolume)
        {
            decimal volSum = 0;
            int realCount = 0;

            // Start at index 2 (2nd to last kline), as the last index is the current unconfirmed one
            for (int i = 2; i < Math.Min(lazyScalp.LengthAverage + 1, baseKlines.Length); ++i)
            {
                Kline kl = baseKlines[^i];

                volSum += kl.Volume * kl.ClosePrice;
                ++realCount;
            }

            // With too few candles the loop never runs. The sum then stays 0 and no division
            // occurs.
            if (realCount > 0)
            {
                volSum /= realCount;
            }

            _valVolumeAverage = volSum;

            string curOutput = wnd.VolumeTextFormat(volSum);

            if (lazyScalp.ShowTitles && !lazyScalp.OnlyLabel)
            {
                curOutput = "AV " + curOutput;
            }

            if (!curOutput.Equals(_textVolumeAverage, StringComparison.Ordinal))
            {
                _textVolumeAverage = curOutput;
                hasChanges = true;
            }
        }

        // 3. Корреляция
        if (lazyScalp.ShowCorrelation)
        {
            int minLength = Math.Min(baseKlines.Length, secondKlines.Length);
            // The period is bounded by both array lengths, so PearsonCorrelation never indexes
            // before the start of either array.
            minLength = Math.Min(minLength, lazyScalp.PeriodOfCorrelation);
            _valCorrelation = PearsonCorrelation(baseKlines, secondKlines, minLength);
            // "0.##" gives at most two decimals with no trailing zeros: 0.8 prints as "0.8", and 1
            // prints as "1".
            string curOutput = _valCorrelation.ToString("0.##", CultureInfo.InvariantCulture);

            if (lazyScalp.ShowTitles && !lazyScalp.OnlyLabel)
            {
                curOutput = "C " + curOutput;
            }

            if (!curOutput.Equals(_textCorrelation, StringComparison.Ordinal))
            {
                _textCorrelation = curOutput;
                hasChanges = true;
            }
        }

        // 4. Нормализованный NATR
        if (lazyScalp.ShowNATR)
        {
            // Returns 0 when there are fewer candles than LengthNATR or an unhandled average type
            // is chosen, so such cases show as "0".
            _valNATR = CalculateNATR(baseKlines, lazyScalp.LengthNATR, lazyScalp.AverageType);
            string curOutput = _valNATR.ToString("0.##", CultureInfo.InvariantCulture);

            if (lazyScalp.ShowTitles && !lazyScalp.OnlyLabel)
            {
                curOutput = "N " + curOutput;
            }

            if (!curOutput.Equals(_textNATR, StringComparison.Ordinal))
            {
                _textNATR = curOutput;
                hasChanges = true;
            }
        }

        // Возвращаем флаги: если только лэйбл — обновляем метки при изменении текста; иначе — пересчитанные данные
        return (lazyScalp.OnlyLabel && hasChanges, !lazyScalp.OnlyLabel && hasChanges);
    }
    //------------------------------------------------------------------------------
    internal override void UpdateSettings()
    {
        if (_indicator.Settings is not LazyScalpSettings settings)
        {
            return;
        }

        // Рисовальщик фона
        _backPaint = RenderInfo.GetFillPaint(Chart.ViewModel!, settings.BackColor);
        _backAlertPaint = RenderInfo.GetFillPaint(Chart.ViewModel!, settings.AlertBackColor);

        // Box text uses the app font size, defaulting to 10. The label paints below default to 11
        // when the app setting is unset.
        _paintText = RenderInfo.GetTextSkPaint(Chart.ViewModel!, settings.TextColor, ProgramCore.ConfigManager.General.AppFontSize ?? 10, Chart.ViewModel!.NormalTypeFace, Chart.ViewModel!.NormalTypeFaceFamilyName);

        _paintTextAlert = RenderInfo.GetTextSkPaint(Chart.ViewModel!, settings.AlertTextColor, ProgramCore.ConfigManager.General.AppFontSize ?? 10, Chart.ViewModel!.NormalTypeFace, Chart.ViewModel!.NormalTypeFaceFamilyName);

        int labelFontSize = ProgramCore.ConfigManager.General.AppFontSize ?? 11;

        _paintTextLabel = RenderInfo.GetTextSkPaint(Chart.ViewModel!, ThemeSettings.Instance.Global.ForeColor, labelFontSize, Chart.ViewModel!.NormalTypeFace, Chart.ViewModel!.NormalTypeFaceFamilyName);

        // Built with the same colour and size as _paintTextLabel; the separate field lets titles
        // take their own paint.
        _paintTextLabelSmall = RenderInfo.GetTextSkPaint(Chart.ViewModel!, ThemeSettings.Instance.Global.ForeColor, labelFontSize, Chart.ViewModel!.NormalTypeFace, Chart.ViewModel!.NormalTypeFaceFamilyName);

        _paintTextGreen = RenderInfo.GetTextSkPaint(Chart.ViewModel!, ThemeSettings.Instance.Global.Fore01AlertColor, labelFontSize, Chart.ViewModel!.NormalTypeFace, Chart.ViewModel!.NormalTypeFaceFamilyName);

        _paintTextOrange = RenderInfo.GetTextSkPaint(Chart.ViewModel!, ThemeSettings.Instance.Global.Fore03AlertColor, labelFontSize, Chart.ViewModel!.NormalTypeFace, Chart.ViewModel!.NormalTypeFaceFamilyName);

        for (int index = 0; index < _titles.Length; ++index)
        {
            // Title widths come from the label paint, so the box-mode paints do not affect label
            // spacing.
            _titleSize[index] = (int)Math.Ceiling(_paintTextLabel.MeasureText(_titles[index])) + ThemeSettings.Instance.Global.ControlButtonMarginX;
        }

        _space = (int)Math.Ceiling(_paintTextLabel.MeasureText("  "));
    }
    //------------------------------------------------------------------------------
    /// <summary>Внутренняя функция проверки позиции курсора мыши</summary>
    protected override IMouseInteractionObject? InternalHover(Point cursorLocation)
    {
        if (_indicator.Settings is LazyScalpSettings lazyScalp && lazyScalp.OnlyLabel)
        {
            // In label mode only the last drawn label row is hoverable.
            return _oldLabelRect.Contains((float)cursorLocation.X, (float)cursorLocation.Y) ? this : null;
        }

        // In box mode a fixed 100 by 100 px square in the area's bottom-right corner is treated as
        // the hover zone, regardless of the column's actual size. Outside it the base class
        // decides.
        SKRect r = new(Rect.Right - 100.0f, Rect.Bottom - 100.0f, Rect.Right, Rect.Bottom);

        return r.Contains((float)cursorLocation.X, (float)cursorLocation.Y) ? this : base.InternalHover(cursorLocation);
    }

    protected override bool InternalDouble(KeyModifiers modifiers, PointerPoint pos)
    {
        // Opening settings requires a main window host for positioning. Returning true still marks
        // the double-click as handled when there is none.
        if (ProgramCore.DockingManager.ActiveWindow?.Host is not global::TradeApp.MainWindow wnd)
        {
            return true;
        }

        // Screen pixel point at the centre of the host window, passed to the settings window for
        // placement.
        PixelPoint pp = new((int)(wnd.Position.X + wnd.Bounds.Width / 2.0), (int)(wnd.Position.Y + wnd.Bounds.Height / 2.0));

        // The window is created and the message sent in a posted callback on the UI thread, after
        // the current input handler returns.
        Dispatcher.UIThread.Post(() =>
        {
            VChartLazyScalpSettingsWindow window = new(Chart, _indicator.Settings as LazyScalpSettings, pp);

            ProgramCore.BusService.SendMessage(Chart.ViewModel!, ProgramCore.DockingManager, new ShowVChartLazyScalpSettingsMessage(Chart.ViewModel, _indicator.Settings as LazyScalpSettings, window, wnd));
        });

        return true;
    }
    //------------------------------------------------------------------------------
    #region Вычисление Natr
    private decimal CalculateNATR(Kline[] klines, int period, AverageType type)
    {
        int length = klines.Length;

        // Needs at least one full period of candles; otherwise NATR is reported as 0.
        if (length < period)
        {
            return decimal.Zero;
        }

        // 1. True Range: TR
        decimal[] trueRange = new decimal[length];
        // The first candle has no previous close, so its true range is just high minus low.
        trueRange[0] = klines[0].HighPrice - klines[0].LowPrice;

        for (int i = 1; i < length; ++i)
        {
            decimal high = klines[i].HighPrice;
            decimal low = klines[i].LowPrice;
            decimal prevClose = klines[i - 1].ClosePrice;

            decimal tr1 = high - low;
            decimal tr2 = Math.Abs(high - prevClose);
            decimal tr3 = Math.Abs(low - prevClose);

            // True range is the largest of the bar range and the two gaps to the previous close.
            // High 105, low 100 and previous close 110 give max(5, 5, 10) = 10.
            trueRange[i] = Math.Max(tr1, Math.Max(tr2, tr3));
        }

        // 2. ATR
        decimal atr = decimal.Zero;

        switch (type)
        {
            case AverageType.SMA:
                {
                    decimal sum = decimal.Zero;

                    // Simple Moving Average (SMA)
                    for (int i = length - period; i < length; ++i)
                    {
                        sum += trueRange[i];
                    }

                    // Plain mean of the last period true ranges only.
                    atr = sum / period;

                    break;
                }

            case AverageType.EMA:
                {
                    // Exponential Moving Average (EMA) — среднее
                    decimal alpha = 2.0m / (period + 1);

                    // Первоначальная EMA
                    decimal ema = decimal.Zero;
                    // Seeded with the mean of the first period values, then smoothed forward
                    // across the rest of the series, so every candle influences the result.
                    for (int i = 0; i < period; ++i)
                    {
                        ema += trueRange[i];
                    }

                    ema /= period;

                    // Последующие значения EMA
                    for (int i = period; i < length; ++i)
                    {
                        ema = (trueRange[i] * alpha) + (ema * (decimal.One - alpha));
                    }

                    atr = ema;

                    break;
                }

            case AverageType.RMA:
                {
                    // Модифицированное среднее
                    decimal firstSum = decimal.Zero;

                    for (int i = 0; i < period; ++i)
                    {
                        firstSum += trueRange[i];
                    }

                    decimal curr = firstSum / period;
                    for (int i = period; i < length; ++i)
                    {
                        // Wilder-style smoothing: the new value keeps (period-1)/period of the old
                        // one. With period 14, old 2.0 and TR 3.0, the result is (26 + 3) / 14,
                        // about 2.071.
                        curr = (curr * (period - 1) + trueRange[i]) / period;
                    }

                    atr = curr;

                    break;
                }

            case AverageType.WMA:
                {
                    // Взвешенное среднее (WMA) — больший вес у более свежих
                    int weightSum = (period * (period + 1)) / 2;
                    decimal atrUnweighted = decimal.Zero;
                    int w = 1;

                    for (int i = length - period; i < length; ++i)
                    {
                        atrUnweighted += trueRange[i] * w;
                        ++w;
                    }

                    atr = atrUnweighted / weightSum;

                    break;
                }
        }

        // 4. Найдём последнюю цену
        decimal lastClose = klines[^1].ClosePrice;

        // Prevents division by zero for a zero last close.
        if (lastClose == decimal.Zero)
        {
            return decimal.Zero;
        }

        // 5. NATR (Normalized ATR) NATR = 100 * ATR / Close
        return 100 * atr / lastClose;
    }
    #endregion
    //------------------------------------------------------------------------------
    #region корреляции
    /// <summary>Расчечитать коэффициент корреляции Пирсона между двумя массивами цен</summary>
    /// <param name="baseKlines">Цены 1 монеты</param>
    /// <param name="secondKlines">Цены 2 монеты</param>
    /// <param name="period">Период (количество последних свечей)</param>
    private decimal PearsonCorrelation(Kline[] baseKlines, Kline[] secondKlines, int period)
    {
        // Zero happens when either array is empty or the configured period is 0; it is reported as
        // no correlation.
        if (period <= 0)
        {
            return decimal.Zero;
        }

        int length0 = baseKlines.Length;
        int length1 = secondKlines.Length;

        // Работаем только с последним "period" элементами
        double sumX = 0, sumY = 0;
        // Both series are aligned by their last elements, so index i pairs the i-th candle back
        // from the end of each array, regardless of differing lengths.
        for (int i = 0; i < period; ++i)
        {
            // Sums are computed in double; the result is converted back to decimal on return.
            sumX += (double)baseKlines[length0 - 1 - i].ClosePrice;
            sumY += (double)secondKlines[length1 - 1 - i].ClosePrice;
        }

        double meanX = sumX / period;
        double meanY = sumY / period;

        double numerator = 0;
        double denomX = 0;
        double denomY = 0;

        for (int i = 0; i < period; ++i)
        {
            double dx = (double)baseKlines[length0 - 1 - i].ClosePrice - meanX;
            double dy = (double)secondKlines[length1 - 1 - i].ClosePrice - meanY;
            numerator += dx * dy;
            denomX += dx * dx;
            denomY += dy * dy;
        }

        double denom = Math.Sqrt(denomX * denomY);
        // The result lies in [-1, 1]. Two identical series give 1. If either series is flat, the
        // denominator is zero and 0 is returned instead of NaN.
        return (decimal)(Math.Abs(denom) <= double.Epsilon ? 0.0 : numerator / denom);
    }
    #endregion
    //------------------------------------------------------------------------------
    private void Property_Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any settings property change marks both labels and indicators for refresh, because
        // either renderer may be affected.
        Chart.NeedUpdateLabels = Chart.NeedUpdateIndicators = true;
    }

    private void LazyAdditionalSubscribeChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Asks the chart to rebuild its additional data subscriptions, which supply the kline
        // series that CalculateAdditionalData reads.
        Chart.UpdateAdditionalSubscribe();
    }
}
