/*
 * Renders the main price series of a chart as candles or OHLC bars and answers hover hit tests for
 * them. UpdateSettings builds the paints and label widths from the theme and chart scale, and it
 * must run before drawing because the paint fields start out null. InternalBuildMiddle turns the
 * klines of a ChartRenderOptions into draw commands, snapping every coordinate to device pixels.
 * It also records each drawn kline's rectangle in _hitAreas, keyed by start time. InternalHover
 * converts the cursor X back to a start time and checks that rectangle, while DrawLabels writes
 * the open, high, low and close of the kline under the cross.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using SkiaSharp;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Render.EngineElements;
using TradeApp.Models;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.ChartNew.Elements;
using TradeApp.Windows.ChartNew.Settings;
using TradeApp.Windows.DOM.Elements;

namespace TradeApp.Windows.ChartNew.Indicators;

internal sealed class PriceIndicator : IndicatorArea
{
	private readonly ChartWindowNew _chart;

	/// <summary>
	/// Hit rectangle per kline, keyed by StartTime; cleared and rebuilt on key frames, and only
	/// updated for the redrawn klines on other frames.
	/// </summary>
	private readonly Dictionary<long, SKRect> _hitAreas = new Dictionary<long, SKRect>();

	/// <summary>
	/// Wick points added in pairs (low, then high) during one build, split by direction so each
	/// colour is emitted as a single command.
	/// </summary>
	private readonly List<SKPoint> _upLines = new List<SKPoint>();

	private readonly List<SKPoint> _downLines = new List<SKPoint>();

	/// <summary>
	/// Bar-mode tick points, four per kline: the open tick runs from the body start to the centre,
	/// the close tick from the centre to the right edge.
	/// </summary>
	private readonly List<SKPoint> _upLinesBars = new List<SKPoint>();

	private readonly List<SKPoint> _downLinesBars = new List<SKPoint>();

	/// <summary>
	/// Candle body rectangles with their paint: for each kline the outer border rectangle first,
	/// then the inner fill rectangle.
	/// </summary>
	private readonly List<(SKRect, SKPaint)> _rects = new List<(SKRect, SKPaint)>();

	private SKPaint _downFillPaint;

	private SKPaint _upFillPaint;

	private SKPaint _upLinePaint;

	private SKPaint _downLinePaint;

	private SKPaint _upWickPaint;

	private SKPaint _downWickPaint;

	private SKPaint _labelPaint;

	private SKPaint _labelSecondPaint;

	/// <summary>
	/// Width of each entry in TextBlockLabels plus the theme's button margin, filled by
	/// UpdateSettings and used by DrawLabels to place each value after its letter.
	/// </summary>
	private int[] _valuesWidths = new int[4];

	private static readonly string[] TextBlockLabels = new string[4] { "O", "  H", "  L", "  C" };

	/// <summary>
	/// Shared by all instances; the constructor copies it into HoveredCursor, so assigning
	/// HoveredCursorIntrenal later affects only indicators built afterwards.
	/// </summary>
	private static Cursor hoveredCursor = new Cursor(StandardCursorType.Hand);

	public static Cursor HoveredCursorIntrenal
	{
		get
		{
			return hoveredCursor;
		}
		set
		{
			hoveredCursor = value;
		}
	}

	public PriceIndicator(ChartWindowNew chart, PlotArea parent, ChartIndicator indicator = null)
		: base(chart, parent, indicator)
	{
		CanBeRemoved = false;
		_chart = chart;
		base.HoveredCursor = HoveredCursorIntrenal;
	}

	/// <summary>
	/// For now this is the main indicator, it will draw candles/bars data
	/// </summary>
	protected override void InternalBuildMiddle(ref List<IRenderCommand> res, IRenderOptions options)
	{
		ChartViewModelNew viewModel = Chart.ViewModel;
		if (viewModel == null || !(options is ChartRenderOptions chartRenderOptions) || chartRenderOptions.LastKline == null)
		{
			return;
		}
		_upLines.Clear();
		_downLines.Clear();
		_upLinesBars.Clear();
		_downLinesBars.Clear();
		_rects.Clear();
		PriceScaleContext context = default(PriceScaleContext);
		context.Scale = Chart.Scale;
		// PixelSize is the size of one device pixel in logical units, e.g. Scale 2 gives 0.5.
		context.PixelSize = 1f / context.Scale;
		Kline[] klines = chartRenderOptions.Klines;
		context.ValueAxis = Plot.ValueAxis;
		TimeBarArea timeBar = Plot.GetTimeBar();
		// An empty or inverted price range leaves nothing to map, so nothing is drawn.
		if (!viewModel.HasData || context.ValueAxis.MaxPrice <= context.ValueAxis.MinPrice)
		{
			return;
		}
		// Body width in device pixels, forced odd so the wick falls on a whole middle pixel:
		// TimeBarWidth 6 at Scale 1 gives 6, reduced to 5; at Scale 1.5 it gives 9 and stays 9.
		int vRectWidth = Math.Max(1, VisualArea.FastRound((float)viewModel.TimeBarWidth * context.Scale));
		vRectWidth = (((vRectWidth & 1) == 0) ? (vRectWidth - 1) : vRectWidth);
		float floatVW = (float)vRectWidth * context.PixelSize;
		float rectHalfWidth2 = floatVW * 0.5f;
		// Key frames redraw every kline and rebuild the hit areas; other frames redraw only the
		// newest klines.
		bool renderCandles = !chartRenderOptions.IsKeyFrame;
		bool renderCandleFigure = chartRenderOptions.RenderPrice == RenderType.Candle;
		bool renderBarFigure = chartRenderOptions.RenderPrice == RenderType.Bar;
		if (!renderCandles)
		{
			_hitAreas.Clear();
		}
		bool hasLastCandle = false;
		int lineLength = 0;
		int lineLengthInBar = 0;
		float LastCandleLineY = 0f;
		bool isLastUpCandle = false;
		int istartfrom = 0;
		// Partial frame: start PatteernLength klines before LastKline and skip any kline whose x
		// lies left of LastKline's slot. If LastKline is not in the array, nothing is drawn.
		if (renderCandles)
		{
			lineLength = timeBar.DataToRect(chartRenderOptions.LastKline.StartTime);
			istartfrom = Array.IndexOf(klines, chartRenderOptions.LastKline);
			if (istartfrom == -1)
			{
				return;
			}
			istartfrom = Math.Max(0, istartfrom - timeBar.PatteernLength);
		}
		for (int i = istartfrom; i < klines.Length; i++)
		{
			Kline kline = klines[i];
			if (kline == null)
			{
				continue;
			}
			float kdOpen = VisualArea.DecimToFloat(kline.OpenPrice);
			float kdClose = VisualArea.DecimToFloat(kline.ClosePrice);
			float drLow = VisualArea.DecimToFloat(kline.LowPrice);
			float kdHigh = VisualArea.DecimToFloat(kline.HighPrice);
			bool isUp = kdClose > kdOpen;
			float dPriceLowF = getPriceRectF(drLow, ref context);
			float dPriceHighF = getPriceRectF(kdHigh, ref context);
			float dPriceOpenF = getPriceRectF(kdOpen, ref context);
			float dPriceCloseF = getPriceRectF(kdClose, ref context);
			// timeBarRect is the right edge of the slot; the wick sits half a body width to its
			// left and the body starts a full width to its left.
			int timeBarRect = timeBar.DataToRect(kline.StartTime);
			if (timeBarRect < lineLength)
			{
				continue;
			}
			float timeBarRectF = (float)timeBarRect - rectHalfWidth2;
			float HLineStart = (float)timeBarRect - floatVW;
			// For the last kline, the price line starts at its right edge and lineLength moves to
			// its body start. For candles the line is shifted half a device pixel toward the body:
			// down for up candles, up for down ones.
			if (chartRenderOptions.ShowLastPrice && kline == chartRenderOptions.LastKline)
			{
				hasLastCandle = true;
				float lastCloseY = dPriceCloseF;
				LastCandleLineY = (renderBarFigure ? lastCloseY : ((!isUp) ? (lastCloseY - context.PixelSize * 0.5f) : (lastCloseY + context.PixelSize * 0.5f)));
				lineLength = (int)HLineStart;
				lineLengthInBar = timeBarRect;
				isLastUpCandle = isUp;
			}
			// Screen y grows downward, so after this swap dPriceHighF holds the smaller y, the top
			// of the wick.
			if (dPriceLowF < dPriceHighF)
			{
				float swap = dPriceHighF;
				dPriceHighF = dPriceLowF;
				dPriceLowF = swap;
			}
			// For candles, open and close are ordered so dPriceOpenF holds the larger y; bars keep
			// the real open and close for their ticks. A flat kline gets two device pixels of
			// height: both at 50 with PixelSize 0.5 become 50.5 and 49.5.
			if (dPriceOpenF < dPriceCloseF && !renderBarFigure)
			{
				float j = dPriceCloseF;
				dPriceCloseF = dPriceOpenF;
				dPriceOpenF = j;
			}
			else if (dPriceOpenF == dPriceCloseF)
			{
				dPriceOpenF += context.PixelSize;
				dPriceCloseF -= context.PixelSize;
			}
			List<SKPoint> wickCoords = (isUp ? _upLines : _downLines);
			// A wick is added whenever high and low differ; a flat kline gets a two-pixel stub
			// only when no body will be drawn. The 2-unit-wide hit rectangle stays only if no body
			// follows.
			if (dPriceLowF != dPriceHighF)
			{
				SKRect hitArea = new SKRect(timeBarRectF - 1f, dPriceHighF, timeBarRectF + 1f, dPriceLowF);
				wickCoords.Add(new SKPoint(timeBarRectF, dPriceLowF));
				wickCoords.Add(new SKPoint(timeBarRectF, dPriceHighF));
				_hitAreas[kline.StartTime] = hitArea;
			}
			else if (rectHalfWidth2 < 1f)
			{
				wickCoords.Add(new SKPoint(timeBarRectF, dPriceLowF + context.PixelSize));
				wickCoords.Add(new SKPoint(timeBarRectF, dPriceHighF - context.PixelSize));
			}
			// With less than one unit on each side of the wick, no body or tick is drawn and the
			// kline is only its wick.
			if (!(rectHalfWidth2 >= 1f))
			{
				continue;
			}
			// Full high-to-low extent of the slot, stored as the hover area for klines drawn with
			// a body or ticks.
			SKRect rectBody = new SKRect(HLineStart, dPriceHighF, timeBarRect, dPriceLowF);
			if (renderCandleFigure)
			{
				// The fill rectangle is inset one device pixel on every side and drawn after the
				// border rectangle, leaving a one-pixel border in the line paint.
				SKRect rectBodyInner = new SKRect(HLineStart + context.PixelSize, dPriceOpenF - context.PixelSize, (float)timeBarRect - context.PixelSize, dPriceCloseF + context.PixelSize);
				SKRect rectBodyOuter = new SKRect(HLineStart, dPriceOpenF, timeBarRect, dPriceCloseF);
				_rects.Add((rectBodyOuter, isUp ? _upLinePaint : _downLinePaint));
				_rects.Add((rectBodyInner, isUp ? _upFillPaint : _downFillPaint));
			}
			else if (renderBarFigure)
			{
				List<SKPoint> barCoords = (isUp ? _upLinesBars : _downLinesBars);
				barCoords.Add(new SKPoint(HLineStart, dPriceOpenF));
				barCoords.Add(new SKPoint(timeBarRectF, dPriceOpenF));
				barCoords.Add(new SKPoint(timeBarRectF, dPriceCloseF));
				barCoords.Add(new SKPoint(timeBarRect, dPriceCloseF));
			}
			_hitAreas[kline.StartTime] = rectBody;
		}
		// Wicks are emitted before the body rectangles, so the bodies are drawn over them.
		if (_upLines.Count > 0)
		{
			DrawLinesCommand.Add(res, _upLines.ToArray(), _upWickPaint, true);
		}
		if (_downLines.Count > 0)
		{
			DrawLinesCommand.Add(res, _downLines.ToArray(), _downWickPaint, true);
		}
		foreach (var (rectangle, paint) in _rects)
		{
			DrawRectCommand.Add(res, rectangle, paint);
		}
		if (renderBarFigure)
		{
			if (_upLinesBars.Count > 0)
			{
				DrawLinesCommand.Add(res, _upLinesBars.ToArray(), _upWickPaint, true);
			}
			if (_downLinesBars.Count > 0)
			{
				DrawLinesCommand.Add(res, _downLinesBars.ToArray(), _downWickPaint, true);
			}
		}
		// Last-price line from the last kline's right edge to the right side of this area, in that
		// kline's wick colour.
		if (hasLastCandle)
		{
			DrawLineCommand.Add(res, new SKPoint(lineLengthInBar, LastCandleLineY), new SKPoint(base.Rect.Right, LastCandleLineY), isLastUpCandle ? _upWickPaint : _downWickPaint);
		}
	}

	internal override void DrawLabels(ref List<IRenderCommand> res, ref float yOffset, bool inArea)
	{
		ChartViewModelNew viewModel = Chart.ViewModel;
		if (viewModel == null || !ProgramCore.ConfigManager.Chart.ShowDayExtremes)
		{
			return;
		}
		// Labels appear only while the pointer is inside this area and a current time is set.
		long currentTime = (inArea ? viewModel.CurrentTime : 0L);
		if (currentTime == 0L)
		{
			return;
		}
		Kline kline = viewModel.Klines.GetOnDate(currentTime);
		if (kline == null || _labelPaint == null)
		{
			return;
		}
		// Row height is 1.5 times the font's cap height, rounded up; yOffset moves down by it so
		// later labels go below.
		int height = (int)Math.Ceiling(_labelPaint.FontMetrics.CapHeight * 1.5);
		float currentHeight = _chart.RootArea.ChartArea.MainPanel.GetLabelOffset(yOffset, height);
		string[] valuesForCompare = new string[4]
		{
			viewModel.PriceTextFormat(kline.OpenPrice),
			viewModel.PriceTextFormat(kline.HighPrice),
			viewModel.PriceTextFormat(kline.LowPrice),
			viewModel.PriceTextFormat(kline.ClosePrice)
		};
		// currentHeight is passed as the text's horizontal position and advanced after each text:
		// the letter, then its cached width, then the value, then the value's measured width.
		currentHeight += 4f;
		yOffset += (float)height;
		float firstOffset = currentHeight;
		for (int i = 0; i < TextBlockLabels.Length; i++)
		{
			DrawTextCommand.Add(res, TextBlockLabels[i], currentHeight, yOffset, _labelSecondPaint);
			currentHeight += (float)_valuesWidths[i];
			DrawTextCommand.Add(res, valuesForCompare[i], currentHeight, yOffset, _labelPaint);
			currentHeight += (float)(int)Math.Ceiling(TextBlobCache.MeasureText(valuesForCompare[i], _labelPaint));
		}
		// Move buttons follow the last value after a 4-unit gap.
		DrawMoveButtons(ref res, firstOffset, currentHeight + 4f, yOffset, _labelPaint, inArea);
	}

	/// <summary>
	/// Maps a price to y in logical units snapped to the device pixel grid: at Scale 2, a y of
	/// 100.3 becomes pixel 201 and so 100.5. Values above the area are clamped to 10 device pixels
	/// above it.
	/// </summary>
	private float getPriceRectF(float currentPrice, ref PriceScaleContext context)
	{
		return (float)Math.Max(-10, VisualArea.FastRound(context.ValueAxis.DataToRectF(currentPrice, ScaleType, true) * context.Scale)) * context.PixelSize;
	}

	/// <summary>
	/// Rebuilds all paints from the theme and chart scale. Fills and borders have antialiasing off,
	/// and the wick stroke is WidthBorder divided by Scale, so it measures WidthBorder device
	/// pixels.
	/// </summary>
	internal override void UpdateSettings()
	{
		if (Chart.ViewModel != null)
		{
			_downFillPaint = RenderInfo.GetFillPaint(Chart.ViewModel, ThemeSettings.Instance.Candles.DownFill);
			_upFillPaint = RenderInfo.GetFillPaint(Chart.ViewModel, ThemeSettings.Instance.Candles.UpFill);
			_upFillPaint.IsAntialias = false;
			_downFillPaint.IsAntialias = false;
			_downLinePaint = RenderInfo.GetFillPaint(Chart.ViewModel, ThemeSettings.Instance.Candles.DownBorder);
			_upLinePaint = RenderInfo.GetFillPaint(Chart.ViewModel, ThemeSettings.Instance.Candles.UpBorder);
			_downLinePaint.IsAntialias = false;
			_upLinePaint.IsAntialias = false;
			_downWickPaint = RenderInfo.GetDrawSkPaint(Chart.ViewModel, ThemeSettings.Instance.Candles.DownWick, ThemeSettings.Instance.Candles.WidthBorder / (float)Chart.Scale);
			_upWickPaint = RenderInfo.GetDrawSkPaint(Chart.ViewModel, ThemeSettings.Instance.Candles.UpWick, ThemeSettings.Instance.Candles.WidthBorder / (float)Chart.Scale);
			// Font size falls back to 11 when the app setting is unset.
			int val = ProgramCore.ConfigManager.General.AppFontSize ?? 11;
			_labelPaint = RenderInfo.GetTextSkPaint(Chart.ViewModel, ThemeSettings.Instance.Global.ForeColor, val, Chart.ViewModel.NormalTypeFace, Chart.ViewModel.NormalTypeFaceFamilyName);
			_labelSecondPaint = RenderInfo.GetTextSkPaint(Chart.ViewModel, ThemeSettings.Instance.Global.ForeColor, val, Chart.ViewModel.NormalTypeFace, Chart.ViewModel.NormalTypeFaceFamilyName);
			for (int i = 0; i < TextBlockLabels.Length; i++)
			{
				_valuesWidths[i] = (int)Math.Ceiling(_labelPaint.MeasureText(TextBlockLabels[i])) + ThemeSettings.Instance.Global.ControlButtonMarginX;
			}
		}
	}

	private struct PriceScaleContext
	{
		public ValueAxisArea ValueAxis;

		public float Scale;

		public float PixelSize;
	}

	/// <summary>
	/// Converts the cursor X to a kline start time and reports a hit only if that kline's stored
	/// rectangle contains the point; otherwise it defers to the base hover.
	/// </summary>
	protected override IMouseInteractionObject InternalHover(Point cursorLocation)
	{
		int mouseLocationX = (int)cursorLocation.X;
		int mouseLocationY = (int)cursorLocation.Y;
		long key = _chart.RootArea.ChartArea.TimeBar.RectToData(mouseLocationX);
		if (_hitAreas.TryGetValue(key, out var hitRect) && hitRect.Contains(mouseLocationX, mouseLocationY))
		{
			return this;
		}
		return base.InternalHover(cursorLocation);
	}
}
