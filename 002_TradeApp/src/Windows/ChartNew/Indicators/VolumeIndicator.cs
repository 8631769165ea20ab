/*
 * Draws one volume column per kline, from the bottom of its area up to the volume's y, and keeps
 * hover rectangles keyed by start time. Each column is coloured by whether its kline closed above
 * its open. UpdateSettings and UpdateFillSettings build the paints, the latter taking its colours
 * from this indicator's VolumeIndicatorSettings. UpdateAll asks the chart view model, over the
 * message bus, to refresh all volumes. DrawLabels prints the volume of the kline at the cross or
 * the last visible one, and a double-click opens the volume settings window.
 */
using TradeApp.Models.Configuration.VChart;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using SkiaSharp;
using TradeApp.Controls;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Controls.VChart.Settings;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Bus.GeneralMessages.VChart;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.ChartNew.Elements;
using TradeApp.Windows.ChartNew.Settings;
using TradeApp.Windows.DOM.Elements;

namespace TradeApp.Windows.ChartNew.Indicators;

internal sealed class VolumeIndicator : IndicatorArea
{
	private readonly ChartIndicator _indicator;

	private readonly ChartWindowNew _chart;

	private readonly Dictionary<long, SKRect> _hitAreas = new Dictionary<long, SKRect>();

	private SKPaint _upFillPaint;

	private SKPaint _downFillPaint;

	private SKPaint _labelPaint;

	private SKPaint _labelSecondPaint;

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

	/// <summary>
	/// Casts the settings of the ChartIndicator passed to the constructor.
	/// </summary>
	internal VolumeIndicatorSettings Settings => (VolumeIndicatorSettings)_indicator.Settings;

	public VolumeIndicator(ChartWindowNew chart, PlotArea parent, ChartIndicator indicator = null)
		: base(chart, parent, indicator)
	{
		_chart = chart;
		base.HoveredCursor = HoveredCursorIntrenal;
		_indicator = indicator;
	}

	internal override void UpdateSettings()
	{
		if (Chart.ViewModel != null)
		{
			UpdateFillSettings();
			int val = ProgramCore.ConfigManager.General.AppFontSize ?? 11;
			_labelPaint = RenderInfo.GetTextSkPaint(Chart.ViewModel, ThemeSettings.Instance.Global.ForeColor, val, Chart.ViewModel.NormalTypeFace, Chart.ViewModel.NormalTypeFaceFamilyName);
			_labelSecondPaint = RenderInfo.GetTextSkPaint(Chart.ViewModel, ThemeSettings.Instance.Global.ForeColor, val, Chart.ViewModel.NormalTypeFace, Chart.ViewModel.NormalTypeFaceFamilyName);
		}
	}

	/// <summary>
	/// Can be called alone to re-read the up and down colours without rebuilding the text paints.
	/// </summary>
	internal void UpdateFillSettings()
	{
		_downFillPaint = RenderInfo.GetFillPaint(Chart.ViewModel, Settings.DownFillColor);
		_upFillPaint = RenderInfo.GetFillPaint(Chart.ViewModel, Settings.UpFillColor);
	}

	internal void UpdateAll()
	{
		ProgramCore.BusService.SendMessage(_chart.ViewModel, typeof(ChartViewModelNew), ChartViewModelNew.UpdateAllVolumesMessage);
	}

	internal override void DrawLabels(ref List<IRenderCommand> res, ref float yOffset, bool inArea)
	{
		ChartViewModelNew viewModel = Chart.ViewModel;
		if (viewModel == null || !VolumeIndicatorSettings.ShowLabels)
		{
			return;
		}
		// Inside this area, or with the pointer elsewhere in the plot, the cross time is used.
		// Otherwise it is the synced cross time if one exists, else the last visible kline's time,
		// so the label shows even when not hovered.
		long currentTime = (inArea ? viewModel.CurrentTime : (Chart.RootArea.ChartArea.IsPointerInPlot ? viewModel.CurrentTime : ((viewModel.SyncCross == null) ? viewModel.LastVisibleTime : viewModel.SyncCross.CurrentTime)));
		Kline kline = viewModel.Klines.GetOnDate(currentTime);
		if (kline == null)
		{
			return;
		}
		SKPaint firstPaint = _labelPaint;
		SKPaint secondPaint = _labelSecondPaint;
		if (firstPaint == null || secondPaint == null)
		{
			return;
		}
		int height = (int)Math.Ceiling(firstPaint.FontMetrics.CapHeight * 1.5);
		float currentHeight = _chart.RootArea.ChartArea.MainPanel.GetLabelOffset(yOffset, height);
		string firstValue = "Volume ";
		string secondValue = viewModel.VolumeTextFormat(kline.Volume);
		currentHeight += 4f;
		yOffset += (float)height;
		// The caption uses the second paint and the value the first, but both widths are measured
		// with the first paint; a 4-unit gap follows before the move buttons.
		DrawTextCommand.Add(res, firstValue, currentHeight, yOffset, secondPaint);
		float firstOffset = currentHeight;
		currentHeight += (float)(int)Math.Ceiling(TextBlobCache.MeasureText(firstValue, firstPaint));
		DrawTextCommand.Add(res, secondValue, currentHeight, yOffset, firstPaint);
		currentHeight += (float)((int)Math.Ceiling(TextBlobCache.MeasureText(secondValue, firstPaint)) + 4);
		DrawMoveButtons(ref res, firstOffset, currentHeight, yOffset, firstPaint, inArea);
	}

	/// <summary>
	/// Draws the main volume figure
	/// </summary>
	protected override void InternalBuildMiddle(ref List<IRenderCommand> res, IRenderOptions options)
	{
		ChartViewModelNew viewModel = Chart.ViewModel;
		if (viewModel == null || !(options is ChartRenderOptions chartRenderOptions))
		{
			return;
		}
		Kline[] klines = chartRenderOptions.Klines;
		// Half the slot width minus one unit; below 0.5, meaning TimeBarWidth under 2, columns are
		// drawn as lines.
		float halfOfW = (float)(viewModel.TimeBarWidth - 1) * 0.5f;
		// As in the price series: key frames redraw all klines and clear the hit areas, while
		// other frames start PatteernLength klines before LastKline and skip slots to its left.
		bool renderVolume = !chartRenderOptions.IsKeyFrame;
		TimeBarArea timeBar = Plot.GetTimeBar();
		ValueAxisArea volumeRender = Plot.ValueAxis;
		// Nothing is drawn without a time bar, axis, klines or last kline, or when the volume
		// range is empty or inverted.
		if (timeBar == null || volumeRender == null || klines == null || chartRenderOptions.LastKline == null || !viewModel.HasData || volumeRender.MaxVolume <= volumeRender.MinVolume)
		{
			return;
		}
		float bottom = base.Rect.Bottom;
		if (!renderVolume)
		{
			_hitAreas.Clear();
		}
		bool isThindWidth = halfOfW < 0.5f;
		int lineLength = 0;
		int istartfrom = 0;
		if (renderVolume)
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
			if (kline != null)
			{
				float dataVolume = (float)kline.Volume;
				int timeBarRect = timeBar.DataToRect(kline.StartTime);
				float timeBarRectF = (float)timeBarRect - halfOfW;
				if (timeBarRect < lineLength)
				{
					continue;
				}
				float currentRect = volumeRender.DataToRectF(dataVolume, ScaleType, MainIndicator);
				// A close equal to the open counts as down.
				SKPaint paint = ((kline.ClosePrice > kline.OpenPrice) ? _upFillPaint : _downFillPaint);
				if (isThindWidth)
				{
					// Thin slots get a smoothed vertical line, with a hit rectangle 2 units wide
					// around it.
					SKRect rect = new SKRect(timeBarRectF - 1f, currentRect, timeBarRectF + 1f, bottom);
					DrawLineCommand.Add(res, new SKPoint(timeBarRectF, currentRect), new SKPoint(timeBarRectF, bottom), paint, useSmooth: true);
					_hitAreas[kline.StartTime] = rect;
					continue;
				}
				// Wide slots are filled from GetVolumeLeft to the slot's right edge, and this
				// rectangle is also the hit area.
				SKRect rectF = new SKRect(timeBar.GetVolumeLeft(timeBarRect), currentRect, timeBarRect, bottom);
				DrawRectCommand.Add(res, rectF, paint);
				_hitAreas[kline.StartTime] = rectF;
			}
		}
	}

	protected override IMouseInteractionObject InternalHover(Point cursorLocation)
	{
		int mouseLocationX = (int)cursorLocation.X;
		int mouseLocationY = (int)cursorLocation.Y;
		// The cursor X picks the kline by start time, and a hit needs the point inside that
		// kline's stored rectangle.
		long key = _chart.RootArea.ChartArea.TimeBar.RectToData(mouseLocationX);
		if (_hitAreas.TryGetValue(key, out var hitRect) && PointMemory(hitRect, mouseLocationX, mouseLocationY))
		{
			return this;
		}
		return base.InternalHover(cursorLocation);
	}

	protected override bool InternalDouble(KeyModifiers modifiers, PointerPoint pos)
	{
		// Returns true, marking the double-click handled, even when the active window's host is
		// not the main window.
		if (!(ProgramCore.DockingManager.ActiveWindow?.Host is global::TradeApp.MainWindow mainWindow))
		{
			return true;
		}
		// Centre of the main window in screen pixels, handed to the settings window for placement.
		PixelPoint centerPoint = new PixelPoint((int)(mainWindow.Position.X + mainWindow.Bounds.Width / 2.0), (int)(mainWindow.Position.Y + mainWindow.Bounds.Height / 2.0));
		// Window creation and the bus message are posted to the UI thread and run after this
		// handler returns.
		Dispatcher.UIThread.Post(delegate
		{
			VChartVolumeSettingsWindow element = new VChartVolumeSettingsWindow(Chart, this, centerPoint);
			ProgramCore.BusService.SendMessage(Chart.ViewModel, ProgramCore.DockingManager, new ShowVChartVolumeSettingsMessage(element, mainWindow, this));
		});
		return true;
	}

	/// <summary>
	/// Containment test inclusive on all four edges, so a point on the right or bottom edge still
	/// counts as a hit.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static bool PointMemory(SKRect rect, float x, float y)
	{
		if (x >= rect.Left && x <= rect.Right && y >= rect.Top)
		{
			return y <= rect.Bottom;
		}
		return false;
	}
}
