/*
 * Draws and drives the vertical value axis beside one plot area of the chart. The axis state is
 * kept per plot in the view model's AxisSettings dictionary, keyed by the plot's settings ID: min
 * and max for the price, volume and custom scales, the manual flag and a data hash. Each accessor
 * adds a default entry when the key is missing. ReCalculateAxis collects min and max values from
 * the plot's indicators, and CalculateWidth then picks a rounded label step, fills Labels by pixel
 * row and sets the axis width; InternalBuildBackground later draws those labels. The first
 * indicator's scale type decides which range is used for labels, the crosshair readout and
 * dragging. UpdateSettings must create the paints first, because width and label code returns
 * early while they are null.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Render.EngineElements;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.ChartNew.Indicators;
using TradeApp.Windows.ChartNew.Settings;
using TradeApp.Windows.DOM.Elements;

namespace TradeApp.Windows.ChartNew.Elements
{
	/// <summary>
	///     Вісь значень індикаторів
	/// </summary>
	internal sealed class ValueAxisArea : VisualArea
	{
		// Кеш для замикання — клас рівня Type, не генерується знову при кожному виклику CalculateWidth
		private static class FormatCache
		{
			/// <summary>
			/// Null until CalculateWidth first formats open-interest labels; it is assigned there
			/// with ??= and the same delegate is reused on every later call.
			/// </summary>
			public static FormatDelegate? OpenInterest;
		}

		/// <summary>
		/// Shared by all instances, but the constructor copies the reference into each instance, so
		/// replacing it later only affects axes constructed afterwards.
		/// </summary>
		public static Cursor HoveredCursorInternal { get; set; } = new(StandardCursorType.SizeNorthSouth);

		/// <summary>
		/// The chart window gives access to the view model, and the parent plot supplies both the
		/// indicators and the settings ID that selects this axis's AxisSettings entry.
		/// </summary>
		public ValueAxisArea(ChartWindowNew chart, PlotArea parent) : base(parent, "PlotArea")
		{
			this.HoveredCursor = HoveredCursorInternal;
			this.InteractionCursor = HoveredCursorInternal;
			this.ChartWindow = chart;
			this.PlotArea = parent;
		}

		# region property

		/// <summary>
		/// Hides the base member and reads or writes the same backing field that ReCalculateAxis
		/// and CalculateWidth set; it is 0 when the plot has no scaled indicator.
		/// </summary>
		public new int CalcWidth
		{
			get => this.CalcWidthInternal;

			set => this.CalcWidthInternal = value;
		}

		/// <summary>
		/// Compared in ReCalculateAxis against a hash of the current symbol and time frame to tell
		/// whether a manual range still belongs to the same data. With no view model, reads give 0
		/// and writes are dropped.
		/// </summary>
		public int DataHash
		{
			get
			{
				var viewModel = this.ChartWindow.ViewModel;
				if (viewModel is null)
				{
					return 0;
				}

				if (!viewModel.AxisSettings.ContainsKey(key: this.PlotArea.PlotSettings.ID))
				{
					viewModel.AxisSettings.TryAdd(key: this.PlotArea.PlotSettings.ID, value: new ValueAxisSettings());
				}

				return viewModel.AxisSettings[key: this.PlotArea.PlotSettings.ID].DataHash;
			}
			set
			{
				var viewModel = this.ChartWindow.ViewModel;
				if (viewModel is null)
				{
					return;
				}

				if (!viewModel.AxisSettings.ContainsKey(key: this.PlotArea.PlotSettings.ID))
				{
					viewModel.AxisSettings.TryAdd(key: this.PlotArea.PlotSettings.ID, value: new ValueAxisSettings());
				}

				viewModel.AxisSettings[key: this.PlotArea.PlotSettings.ID].DataHash = value;
			}
		}

		/// <summary>
		/// Upper end of the price range for this plot. Like every range property below, a missing
		/// AxisSettings entry is created with defaults before the read or write, and without a view
		/// model it reads zero and ignores writes.
		/// </summary>
		public decimal MaxPrice
		{
			get
			{
				var viewModel = this.ChartWindow.ViewModel;
				if (viewModel is null)
				{
					return decimal.Zero;
				}

				if (!viewModel.AxisSettings.ContainsKey(key: this.PlotArea.PlotSettings.ID))
				{
					viewModel.AxisSettings.TryAdd(key: this.PlotArea.PlotSettings.ID, value: new ValueAxisSettings());
				}

				return viewModel.AxisSettings[key: this.PlotArea.PlotSettings.ID].MaxPrice;
			}
			set
			{
				var viewModel = this.ChartWindow.ViewModel;
				if (viewModel is null)
				{
					return;
				}

				if (!viewModel.AxisSettings.ContainsKey(key: this.PlotArea.PlotSettings.ID))
				{
					viewModel.AxisSettings.TryAdd(key: this.PlotArea.PlotSettings.ID, value: new ValueAxisSettings());
				}

				viewModel.AxisSettings[key: this.PlotArea.PlotSettings.ID].MaxPrice = value;
			}
		}

		/// <summary>
		/// Lower end of the price range; RectToData and DataToRect map it to the bottom edge of the
		/// rect.
		/// </summary>
		public decimal MinPrice
		{
			get
			{
				var viewModel = this.ChartWindow.ViewModel;
				if (viewModel is null)
				{
					return decimal.Zero;
				}

				if (!viewModel.AxisSettings.ContainsKey(key: this.PlotArea.PlotSettings.ID))
				{
					viewModel.AxisSettings.TryAdd(key: this.PlotArea.PlotSettings.ID, value: new ValueAxisSettings());
				}

				return viewModel.AxisSettings[key: this.PlotArea.PlotSettings.ID].MinPrice;
			}
			set
			{
				var viewModel = this.ChartWindow.ViewModel;
				if (viewModel is null)
				{
					return;
				}

				if (!viewModel.AxisSettings.ContainsKey(key: this.PlotArea.PlotSettings.ID))
				{
					viewModel.AxisSettings.TryAdd(key: this.PlotArea.PlotSettings.ID, value: new ValueAxisSettings());
				}

				viewModel.AxisSettings[key: this.PlotArea.PlotSettings.ID].MinPrice = value;
			}
		}

		/// <summary>
		/// Upper end of the range used by Volume-scaled indicators.
		/// </summary>
		public decimal MaxVolume
		{
			get
			{
				var viewModel = this.ChartWindow.ViewModel;
				if (viewModel is null)
				{
					return decimal.Zero;
				}

				if (!viewModel.AxisSettings.ContainsKey(key: this.PlotArea.PlotSettings.ID))
				{
					viewModel.AxisSettings.TryAdd(key: this.PlotArea.PlotSettings.ID, value: new ValueAxisSettings());
				}

				return viewModel.AxisSettings[key: this.PlotArea.PlotSettings.ID].MaxVolume;
			}
			set
			{
				var viewModel = this.ChartWindow.ViewModel;
				if (viewModel is null)
				{
					return;
				}

				if (!viewModel.AxisSettings.ContainsKey(key: this.PlotArea.PlotSettings.ID))
				{
					viewModel.AxisSettings.TryAdd(key: this.PlotArea.PlotSettings.ID, value: new ValueAxisSettings());
				}

				viewModel.AxisSettings[key: this.PlotArea.PlotSettings.ID].MaxVolume = value;
			}
		}

		/// <summary>
		/// Lower end of the Volume range, mapped to the bottom edge of the rect.
		/// </summary>
		public decimal MinVolume
		{
			get
			{
				var viewModel = this.ChartWindow.ViewModel;
				if (viewModel is null)
				{
					return decimal.Zero;
				}

				if (!viewModel.AxisSettings.ContainsKey(key: this.PlotArea.PlotSettings.ID))
				{
					viewModel.AxisSettings.TryAdd(key: this.PlotArea.PlotSettings.ID, value: new ValueAxisSettings());
				}

				return viewModel.AxisSettings[key: this.PlotArea.PlotSettings.ID].MinVolume;
			}
			set
			{
				var viewModel = this.ChartWindow.ViewModel;
				if (viewModel is null)
				{
					return;
				}

				if (!viewModel.AxisSettings.ContainsKey(key: this.PlotArea.PlotSettings.ID))
				{
					viewModel.AxisSettings.TryAdd(key: this.PlotArea.PlotSettings.ID, value: new ValueAxisSettings());
				}

				viewModel.AxisSettings[key: this.PlotArea.PlotSettings.ID].MinVolume = value;
			}
		}
		/// <summary>
		/// Upper end of the range used by Custom-scaled indicators.
		/// </summary>
		public decimal MaxCustom
		{
			get {
				var viewModel = this.ChartWindow.ViewModel;
				if (viewModel is null) {
					return decimal.Zero;
				}

				if (!viewModel.AxisSettings.ContainsKey(key: this.PlotArea.PlotSettings.ID)) {
					viewModel.AxisSettings.TryAdd(key: this.PlotArea.PlotSettings.ID, value: new ValueAxisSettings());
				}

				return viewModel.AxisSettings[key: this.PlotArea.PlotSettings.ID].MaxCustom;
			}
			set {
				var viewModel = this.ChartWindow.ViewModel;
				if (viewModel is null) {
					return;
				}

				if (!viewModel.AxisSettings.ContainsKey(key: this.PlotArea.PlotSettings.ID)) {
					viewModel.AxisSettings.TryAdd(key: this.PlotArea.PlotSettings.ID, value: new ValueAxisSettings());
				}

				viewModel.AxisSettings[key: this.PlotArea.PlotSettings.ID].MaxCustom = value;
			}
		}

		/// <summary>
		/// Lower end of the Custom range; CalculateWidth also treats decimal.MaxValue here as "no
		/// range".
		/// </summary>
		public decimal MinCustom
		{
			get {
				var viewModel = this.ChartWindow.ViewModel;
				if (viewModel is null) {
					return decimal.Zero;
				}

				if (!viewModel.AxisSettings.ContainsKey(key: this.PlotArea.PlotSettings.ID)) {
					viewModel.AxisSettings.TryAdd(key: this.PlotArea.PlotSettings.ID, value: new ValueAxisSettings());
				}

				return viewModel.AxisSettings[key: this.PlotArea.PlotSettings.ID].MinCustom;
			}
			set {
				var viewModel = this.ChartWindow.ViewModel;
				if (viewModel is null) {
					return;
				}

				if (!viewModel.AxisSettings.ContainsKey(key: this.PlotArea.PlotSettings.ID)) {
					viewModel.AxisSettings.TryAdd(key: this.PlotArea.PlotSettings.ID, value: new ValueAxisSettings());
				}

				viewModel.AxisSettings[key: this.PlotArea.PlotSettings.ID].MinCustom = value;
			}
		}

		/// <summary>
		/// Maps a pixel row to the formatted value drawn at that row. CalculateWidth replaces the
		/// whole dictionary rather than editing it in place.
		/// </summary>
		internal Dictionary<int, string> Labels { get; private set; } = new(capacity: 32);

		/// <summary>
		/// Set by both ChangeScale overloads and cleared by a double click; while it is set,
		/// ReCalculateAxis stops replacing the range of the displayed scale.
		/// </summary>
		internal bool IsManual
		{
			get
			{
				var viewModel = this.ChartWindow.ViewModel;
				if (viewModel is null)
				{
					return false;
				}

				if (!viewModel.AxisSettings.ContainsKey(key: this.PlotArea.PlotSettings.ID))
				{
					viewModel.AxisSettings.TryAdd(key: this.PlotArea.PlotSettings.ID, value: new ValueAxisSettings());
				}

				return viewModel.AxisSettings[key: this.PlotArea.PlotSettings.ID].IsManual;
			}
			set
			{
				var viewModel = this.ChartWindow.ViewModel;
				if (viewModel is null)
				{
					return;
				}

				if (!viewModel.AxisSettings.ContainsKey(key: this.PlotArea.PlotSettings.ID))
				{
					viewModel.AxisSettings.TryAdd(key: this.PlotArea.PlotSettings.ID, value: new ValueAxisSettings());
				}

				viewModel.AxisSettings[key: this.PlotArea.PlotSettings.ID].IsManual = value;
			}
		}
		# endregion


		# region event handlers

		/// <summary>
		/// Outside a drag the base handler decides; during a drag the event is always reported as
		/// handled.
		/// </summary>
		public override bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
		{
			if (!this.InInteraction)
			{
				return base.OnMouseMove(modifiers: modifiers, pos: pos);
			}

			// Moves under 1 px from the press point, or above or below the axis rect, are
			// swallowed without rescaling. Distance is measured from the press point, not the
			// previous move.
			if (Math.Abs(this._mouseDownPos.Y - pos.Position.Y) < 1 ||
				pos.Position.Y < this.Rect.Top || pos.Position.Y > this.Rect.Bottom)
			{
				return true;
			}

			this.ChangeScale(position: pos);
			return true;
		}
		# endregion


		# region public methods

		/// <summary>
		/// Scans indicators into three buckets (price, volume, custom), then writes the ranges that
		/// are not held manually and recomputes the width.
		/// </summary>
		internal void ReCalculateAxis()
		{
			// The sentinels start inverted, so any real value replaces them; if a pair is still at
			// its sentinels after the loop, no indicator of that scale type exists.
			var priceHigh = decimal.MinValue;
			var priceLow = decimal.MaxValue;
			var volumeHigh = decimal.MinValue;
			var volumeLow = decimal.MaxValue;
			var customHigh = decimal.MinValue;
			var customLow = decimal.MaxValue;
			if (this.Parent is not PlotArea parentPlot)
			{
				return;
			}

			var indicators = parentPlot.Indicators;
			var indicatorsCount = indicators.Count;

			// The first indicator sets the scale shown on the axis, and only that scale's manual
			// range is protected below.
			var targetScaleType = indicatorsCount == 0 ? IndicatorScaleType.None : indicators[0].ScaleType;
			for (var i = 0; i < indicatorsCount; i++)
			{
				var indicator = indicators[i];
				// Each indicator widens only the bucket of its own scale type; indicators with
				// None scale add nothing.
				var (min, max) = indicator.CalculateMinMax();
				if (indicator.ScaleType == IndicatorScaleType.Price)
				{
					if (min < priceLow)
					{
						priceLow = min;
					}

					if (max > priceHigh)
					{
						priceHigh = max;
					}
				}
				else if (indicator.ScaleType == IndicatorScaleType.Volume)
				{
					if (min < volumeLow)
					{
						volumeLow = min;
					}

					if (max > volumeHigh)
					{
						volumeHigh = max;
					}
				}
				else if (indicator.ScaleType == IndicatorScaleType.Custom)
				{
					if (min < customLow) {
						customLow = min;
					}

					if (max > customHigh) {
						customHigh = max;
					}
				}
			}

			var viewModel = this.ChartWindow.ViewModel;
			// When rendering is inactive the computed extremes are discarded and nothing is
			// stored, including the width.
			if (viewModel?.RenderActive != true)
			{
				return;
			}

			// Changing the symbol or the time frame changes this hash, so the stored DataHash no
			// longer matches and the range is reset even in manual mode. IsManual is not cleared
			// here, so the newly stored range is then held on later passes.
			var currentDataHash = HashCode.Combine(value1: viewModel.Symbol?.GetHashCode() ?? 0, value2: viewModel.TimeFrame.GetHashCode());
			bool hasPrice = priceLow != decimal.MaxValue && priceHigh != decimal.MinValue;
			bool hasVolume = volumeLow != decimal.MaxValue && volumeHigh != decimal.MinValue;
			bool hasCustom = customLow != decimal.MaxValue && customHigh != decimal.MinValue;

			// The stored price range is kept only when all three hold: the axis is manual, price
			// is the displayed scale, and the data hash is unchanged. Scales that are not
			// displayed always follow the data.
			if (hasPrice && (!this.IsManual || targetScaleType != IndicatorScaleType.Price || this.DataHash != currentDataHash))
			{
				this.MinPrice = priceLow;
				this.MaxPrice = priceHigh;
				this.DataHash = currentDataHash;
			}

			if (hasVolume && (!this.IsManual || targetScaleType != IndicatorScaleType.Volume || this.DataHash != currentDataHash))
			{
				this.MinVolume = volumeLow;
				this.MaxVolume = volumeHigh;
				this.DataHash = currentDataHash;
			}

			if (hasCustom && (!this.IsManual || targetScaleType != IndicatorScaleType.Custom || this.DataHash != currentDataHash)) {
				this.MinCustom = customLow;
				this.MaxCustom = customHigh;
				this.DataHash = currentDataHash;
			}

			// With nothing to show, the width collapses to 0 and Labels keep their previous
			// content.
			if (indicatorsCount == 0 || targetScaleType == IndicatorScaleType.None)
			{
				this.CalcWidthInternal = 0;
				return;
			}

			this.CalculateWidth();
		}

		/// <summary>
		/// Rebuilds every paint from the theme and the view model's typeface; InternalBuildLabels
		/// calls it lazily while CrossInfoPaintText is still null.
		/// </summary>
		internal void UpdateSettings()
		{
			if (this.ChartWindow.ViewModel == null)
			{
				return;
			}

			// The configured application font size is used, or 11 when it is unset.
			int baseFontSize = ConfigManager.General.AppFontSize ?? 11;
			this.CrossInfoPaintText = RenderInfo.GetTextSkPaint(
				model: this.ChartWindow.ViewModel,
				color: ThemeSettings.Instance.Axis.ForeColor,
				size: baseFontSize,
				typeFace: this.ChartWindow.ViewModel.NormalTypeFace,
				familyName: this.ChartWindow.ViewModel.NormalTypeFaceFamilyName);
			// The icon size follows the text size rounded up, with a minimum of 1; for example, a
			// text size of 11.3 gives 12.
			this.NotificationIconSize = Math.Max(val1: 1, val2: (int)Math.Ceiling(this.CrossInfoPaintText?.TextSize ?? baseFontSize));

			this.PriceUpCrossTextPaint = RenderInfo.GetTextSkPaint(
				model: this.ChartWindow.ViewModel,
				color: ThemeSettings.Instance.Axis.UpTextColor,
				size: baseFontSize,
				typeFace: this.ChartWindow.ViewModel.NormalTypeFace,
				familyName: this.ChartWindow.ViewModel.NormalTypeFaceFamilyName);
			this.PriceDownCrossTextPaint = RenderInfo.GetTextSkPaint(
				model: this.ChartWindow.ViewModel,
				color: ThemeSettings.Instance.Axis.DownTextColor,
				size: baseFontSize,
				typeFace: this.ChartWindow.ViewModel.NormalTypeFace,
				familyName: this.ChartWindow.ViewModel.NormalTypeFaceFamilyName);
			this.LastKlineUpTextPaint = RenderInfo.GetTextSkPaint(
				model: this.ChartWindow.ViewModel,
				color: ThemeSettings.Instance.Candles.UpBorder,
				size: baseFontSize,
				typeFace: this.ChartWindow.ViewModel.NormalTypeFace,
				familyName: this.ChartWindow.ViewModel.NormalTypeFaceFamilyName);
			this.LastKlineDownTextPaint = RenderInfo.GetTextSkPaint(
				model: this.ChartWindow.ViewModel,
				color: ThemeSettings.Instance.Candles.DownBorder,
				size: baseFontSize,
				typeFace: this.ChartWindow.ViewModel.NormalTypeFace,
				familyName: this.ChartWindow.ViewModel.NormalTypeFaceFamilyName);
			this.CrossTextPaint = RenderInfo.GetTextSkPaint(
				model: this.ChartWindow.ViewModel,
				color: ThemeSettings.Instance.Axis.CrossTextColor,
				size: baseFontSize,
				typeFace: this.ChartWindow.ViewModel.NormalTypeFace,
				familyName: this.ChartWindow.ViewModel.NormalTypeFaceFamilyName);

			this.ChartBackgroundPaint = RenderInfo.GetFillPaint(
				model: this.ChartWindow.ViewModel,
				color: ThemeSettings.Instance.Axis.BackColor,
				skia: false);
			this.CrossInfoFillPaint = RenderInfo.GetFillPaint(
				model: this.ChartWindow.ViewModel,
				color: ThemeSettings.Instance.Axis.ScaleColor,
				skia: false);

			this.PriceDownFillPaint = RenderInfo.GetFillPaint(
				model: this.ChartWindow.ViewModel,
				color: ThemeSettings.Instance.Axis.DownBackColor,
				skia: false);
			this.PriceUpFillPaint = RenderInfo.GetFillPaint(
				model: this.ChartWindow.ViewModel,
				color: ThemeSettings.Instance.Axis.UpBackColor,
				skia: false);

			// 1-px stroke paints used to outline the last visible candle's label in the candle's
			// border colour.
			this.KlineUpDrawPaint = RenderInfo.GetDrawSkPaint(
				model: this.ChartWindow.ViewModel,
				color: ThemeSettings.Instance.Candles.UpBorder,
				w: 1.0f,
				pe: 0f);
			this.KlineDownDrawPaint = RenderInfo.GetDrawSkPaint(
				model: this.ChartWindow.ViewModel,
				color: ThemeSettings.Instance.Candles.DownBorder,
				w: 1.0f,
				pe: 0f);
		}

		/// <summary>
		/// Linear map from a pixel row to a value, with the rect bottom at the minimum and the top
		/// at the maximum. Example: top 0, bottom 200, range 100..200, y 50 gives 100 + 100*150/200
		/// = 175. A flat rect or an empty range returns 0.
		/// </summary>
		internal decimal RectToData(float y, IndicatorScaleType scaleType)
		{
			if (scaleType == IndicatorScaleType.None)
			{
				return 0.0m;
			}

			var upScale = this.MinPrice;
			var downScale = this.MaxPrice;

			if (scaleType == IndicatorScaleType.Volume)
			{
				upScale = this.MinVolume;
				downScale = this.MaxVolume;
			}
			else if (scaleType == IndicatorScaleType.Custom)
			{
				upScale = this.MinCustom;
				downScale = this.MaxCustom;
			}

			var top = this.Rect.Top;
			var bottom = this.Rect.Bottom;
			if (top == bottom || upScale == downScale)
			{
				return 0;
			}

			return upScale + ((((downScale - upScale) * (decimal)(bottom - y)))
				/ (decimal)(bottom - top));
		}

		/// <summary>
		/// Converts a pixel distance into a value distance with no offset or inversion. Example: 20
		/// px on a 200-px rect with a span of 100 gives 10. A flat rect or an empty range returns
		/// 0.
		/// </summary>
		internal decimal ScalarToData(float y, IndicatorScaleType scaleType)
		{
			if (scaleType == IndicatorScaleType.None)
			{
				return 0.0m;
			}

			var upScale = this.MinPrice;
			var downScale = this.MaxPrice;

			if (scaleType == IndicatorScaleType.Volume)
			{
				upScale = this.MinVolume;
				downScale = this.MaxVolume;
			}
			else if (scaleType == IndicatorScaleType.Custom)
			{
				upScale = this.MinCustom;
				downScale = this.MaxCustom;
			}

			var top = this.Rect.Top;
			var bottom = this.Rect.Bottom;
			if (top == bottom || upScale == downScale)
			{
				return 0;
			}

			return ((downScale - upScale) * (decimal)y)
				/ (decimal)(bottom - top);
		}

		/// <summary>
		/// Float inverse of RectToData. When isMainIndicator is false, the range is squeezed into
		/// the bottom quarter of the rect. Example: rect 0..200, range 0..100, value 50 gives row
		/// 100 for a main indicator; otherwise top becomes 150 and the row is 175.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal float DataToRectF(float value, IndicatorScaleType scaleType, bool isMainIndicator = true)
		{
			if (scaleType == IndicatorScaleType.None)
			{
				return 0.0f;
			}

			var upScale = (float)this.MinPrice;
			var downScale = (float)this.MaxPrice;

			if (scaleType == IndicatorScaleType.Volume)
			{
				upScale = (float)this.MinVolume;
				downScale = (float)this.MaxVolume;
			}
			else if (scaleType == IndicatorScaleType.Custom)
			{
				upScale = (float)this.MinCustom;
				downScale = (float)this.MaxCustom;
			}

			var top = isMainIndicator ? this.Rect.Top : (this.Rect.Bottom - (0.25f * this.Rect.Height));
			var bottomF = this.Rect.Bottom;
			var diff = downScale - upScale;
			var height = bottomF - top;
			// -1 places the point just above any rect that starts at row 0; callers receive it
			// instead of an exception for a flat rect or an empty range.
			if (height == 0.0f || diff == 0.0f)
			{
				return -1.0f;
			}

			return bottomF - ((height * (value - upScale)) / diff);
		}

		/// <summary>
		/// Decimal version of DataToRectF used for labels. The row is truncated toward zero by the
		/// int cast, and a flat rect or an empty range gives -1.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal int DataToRect(decimal value, IndicatorScaleType scaleType, bool isMainIndicator = true)
		{
			if (scaleType == IndicatorScaleType.None)
			{
				return 0;
			}

			var upScale = this.MinPrice;
			var downScale = this.MaxPrice;

			if (scaleType == IndicatorScaleType.Volume)
			{
				upScale = this.MinVolume;
				downScale = this.MaxVolume;
			}
			else if (scaleType == IndicatorScaleType.Custom)
			{
				upScale = this.MinCustom;
				downScale = this.MaxCustom;
			}

			var top = isMainIndicator ? this.Rect.Top : (this.Rect.Bottom - (0.25f * this.Rect.Height));
			var bottom = this.Rect.Bottom;
			if (top == bottom || upScale == downScale)
			{
				return -1;
			}

			return (int)(bottom - (double)(((decimal)(bottom - top) * (value - upScale))
														/   (downScale - upScale)));
		}

		/// <summary>
		/// Draws the crosshair readout for row y in the primary scale's format. It returns the
		/// value only for the Price scale and -1 after drawing for other scales, or when nothing
		/// can be drawn.
		/// </summary>
		internal decimal ShowCross(SKCanvas skCanvas, int y)
		{
			var rectText = this.GetFullBounds();
			if (this.PlotArea.Indicators.Count == 0)
			{
				return -1.0m;
			}

			var primaryIndicator = this.PlotArea.Indicators[0];
			if (primaryIndicator.ScaleType == IndicatorScaleType.None)
			{
				return -1.0m;
			}

			if (primaryIndicator.ScaleType == IndicatorScaleType.Price && this.MinPrice == this.MaxPrice)
			{
				return -1.0m;
			}

			if (primaryIndicator.ScaleType == IndicatorScaleType.Volume && this.MinVolume == this.MaxVolume)
			{
				return -1.0m;
			}

			if (primaryIndicator.ScaleType == IndicatorScaleType.Custom && this.MinCustom == this.MaxCustom)
			{
				return -1.0m;
			}

			var viewModel = this.ChartWindow.ViewModel;
			if (viewModel == null)
			{
				return -1.0m;
			}

			var paint = this.CrossTextPaint;
			if (paint == null)
			{
				return -1.0m;
			}

			// Half the cap height, rounded up first: a cap height of 7.4 becomes 8 and then 4. The
			// box extends awhalf+5 on each side (18 px), and the baseline at y+awhalf centres the
			// capitals on y.
			var awhalf = (int)Math.Ceiling(paint.FontMetrics.CapHeight) * 0.5f;
			const int offset = 5;
			var value = this.RectToData(y, primaryIndicator.ScaleType);
			string text;
			if (primaryIndicator.ScaleType == IndicatorScaleType.Price)
			{
				text = viewModel.PriceTextFormat(value);
			}
			else
			{
				// Volume and Custom readouts share the volume format unless the first indicator is
				// open interest, which has its own formatter.
				text = this.PlotArea.Indicators[0] is OpenInterestIndicator
					? OpenInterestIndicator.FormatValue(value)
					: viewModel.VolumeTextFormat(value);
			}

			skCanvas.DrawRect(rect: new SKRect(left: this.Rect.Left,
					top: y - awhalf - offset,
					right: this.Rect.Right,
					bottom: y + awhalf + offset), paint: this.CrossInfoFillPaint);
			skCanvas.DrawText(text: text, x: rectText.Left + 2, y: y + awhalf, paint: paint);
			if (primaryIndicator.ScaleType != IndicatorScaleType.Price)
			{
				return -1.0m;
			}

			return value;
		}

		/// <summary>
		/// Draws straight onto the canvas, only when price is the displayed scale: the last visible
		/// close, then the latest close, then the time-to-next text under it.
		/// </summary>
		internal void InternalBuildLabels(SKCanvas canvas, IRenderOptions options)
		{
			if (this.CrossInfoPaintText == null)
			{
				this.UpdateSettings();
			}

			var paint = this.CrossInfoPaintText;
			if (paint == null)
			{
				return;
			}

			var viewModel = this.ChartWindow.ViewModel;
			if (viewModel == null)
			{
				return;
			}

			if (options is not ChartRenderOptions ChartRenderOptions)
			{
				return;
			}

			var rectText = this.GetFullBounds();
			if (this.PlotArea.Indicators.Count == 0)
			{
				return;
			}

			var primaryIndicator = this.PlotArea.Indicators[0];
			if (primaryIndicator.ScaleType == IndicatorScaleType.None)
			{
				return;
			}

			if (primaryIndicator.ScaleType == IndicatorScaleType.Price && this.MinPrice == this.MaxPrice)
			{
				return;
			}

			if (primaryIndicator.ScaleType == IndicatorScaleType.Volume && this.MinVolume == this.MaxVolume)
			{
				return;
			}

			if (primaryIndicator.ScaleType == IndicatorScaleType.Custom && this.MinCustom == this.MaxCustom)
			{
				return;
			}

			var awhalf = (int)Math.Ceiling(paint.FontMetrics.CapHeight) * 0.5f;
			const int offset = 5;

			// The label for the last visible candle takes the axis background fill, text coloured
			// by candle direction, and an outline in the candle border colour. A close equal to
			// the open counts as down.
			if (ChartRenderOptions is { ShowLastVisiblePrice: true, LastVisibleKline: not null } && primaryIndicator.ScaleType == IndicatorScaleType.Price)
			{
				var y = primaryIndicator.ScaleType == IndicatorScaleType.Price
					? this.DataToRect(value: ChartRenderOptions.LastVisibleKline.ClosePrice, scaleType: primaryIndicator.ScaleType)
					: this.DataToRect(value: ChartRenderOptions.LastVisibleKline.Volume, scaleType: primaryIndicator.ScaleType);
				var text = primaryIndicator.ScaleType == IndicatorScaleType.Price
					? viewModel.PriceTextFormat(ChartRenderOptions.LastVisibleKline.ClosePrice)
					: viewModel.VolumeTextFormat(ChartRenderOptions.LastVisibleKline.Volume);
				canvas.DrawRect(rect: new SKRect(left: this.Rect.Left,
														top: y - awhalf - offset,
														right: this.Rect.Right,
														bottom: y + awhalf + offset),
						paint: this.ChartBackgroundPaint);
				canvas.DrawText(text: text ?? string.Empty, x: rectText.Left + 2, y: y + awhalf,
					paint: ChartRenderOptions.LastVisibleKline.ClosePrice > ChartRenderOptions.LastVisibleKline.OpenPrice ? this.LastKlineUpTextPaint : this.LastKlineDownTextPaint);
				canvas.DrawRect(rect: new SKRect(left: this.Rect.Left,
							top: y - awhalf - offset,
							right: this.Rect.Right,
							bottom: y + awhalf + offset),
					paint: ChartRenderOptions.LastVisibleKline.ClosePrice > ChartRenderOptions.LastVisibleKline.OpenPrice
								? this.KlineUpDrawPaint
								: this.KlineDownDrawPaint);
			}

			var instrumentHeight = 0;
			var lastKline = ChartRenderOptions.LastKline;
			// False when there is no last kline or its close is not above its open; this choice
			// picks all the paints used below.
			var isUp = lastKline is not null && lastKline.ClosePrice > lastKline.OpenPrice;
			var fillPaint = isUp ? this.PriceUpCrossTextPaint : this.PriceDownCrossTextPaint;
			if (ChartRenderOptions is { ShowLastPrice: true, LastKline: not null } && primaryIndicator.ScaleType == IndicatorScaleType.Price && fillPaint is not null)
			{
				var y = primaryIndicator.ScaleType == IndicatorScaleType.Price
					? this.DataToRect(value: ChartRenderOptions.LastKline.ClosePrice, scaleType: primaryIndicator.ScaleType)
					: this.DataToRect(value: ChartRenderOptions.LastKline.Volume, scaleType: primaryIndicator.ScaleType);
				var text = primaryIndicator.ScaleType == IndicatorScaleType.Price
					? viewModel.PriceTextFormat(ChartRenderOptions.LastKline.ClosePrice)
					: viewModel.VolumeTextFormat(ChartRenderOptions.LastKline.Volume);

				canvas.DrawRect(rect: new SKRect(left: this.Rect.Left,
						top: y - awhalf - offset,
						right: this.Rect.Right,
						bottom: y + awhalf + offset), paint: isUp ? this.PriceUpFillPaint : this.PriceDownFillPaint);

				canvas.DrawText(text: text ?? string.Empty, x: rectText.Left + 2, y: y + awhalf,
					paint: isUp ? this.PriceUpCrossTextPaint : this.PriceDownCrossTextPaint);

				// The row just below the last-price box: for example, with y 100 and a cap height
				// of 7.4, the result is 100 + ceil(17.4) = 118, which is where the time-to-next
				// box is centred.
				instrumentHeight = y + (int)Math.Ceiling(fillPaint.FontMetrics.CapHeight + (2 * offset));
			}

			// Not shown for the one-second time frame. Without a last-price label the text sits on
			// the close price row itself.
			if (viewModel.TimeFrame != Braroro.Enums.KlineIntervalType.OneSecond
				&& ChartRenderOptions is { ShowTimeToNext: true, LastKline: not null } && primaryIndicator.ScaleType == IndicatorScaleType.Price)
			{
				var y = instrumentHeight == 0 ? this.DataToRect(value: ChartRenderOptions.LastKline.ClosePrice, scaleType: IndicatorScaleType.Price) : instrumentHeight;
				var text = viewModel.TimeToNext;
				canvas.DrawRect(rect: new SKRect(left: this.Rect.Left,
						top: y - awhalf - offset,
						right: this.Rect.Right,
						bottom: y + awhalf + offset), paint: isUp ? this.PriceUpFillPaint : this.PriceDownFillPaint);
				canvas.DrawText(text: text ?? string.Empty, x: rectText.Left + 2, y: y + awhalf, paint: isUp ? this.PriceUpCrossTextPaint : this.PriceDownCrossTextPaint);
			}
		}

		/// <summary>
		/// Queues a price label as render commands instead of drawing. The row always comes from
		/// the Price scale, and a given colour builds a new fill paint on each call.
		/// </summary>
		internal void RenderLabel(ref List<IRenderCommand> res, decimal price, Color? color = null)
		{
			var viewModel = this.ChartWindow.ViewModel;
			if (viewModel == null) {
				return;
			}

			var paint = this.CrossInfoPaintText;
			if (paint == null)
			{
				return;
			}

			var rectText = this.GetFullBounds();
			var value = this.DataToRect(value: price, scaleType: IndicatorScaleType.Price);
			var text = viewModel.PriceTextFormat(price);
			var awhalf = (int)Math.Ceiling(paint.FontMetrics.CapHeight) * 0.5f;
			const int offset = 5;

			var fillPaint = color is null
				? this.CrossInfoFillPaint
				: RenderInfo.GetFillPaint(model: this.ChartWindow.ViewModel, color: color.Value, skia: false);
			DrawRectCommand.Add(res: res,
				rect: new SKRect(left: this.Rect.Left, top: value - awhalf - offset, right: this.Rect.Right, bottom: value + awhalf + offset),
				paint: fillPaint);
			DrawTextCommand.Add(res: res, text: text, x: rectText.Left + 2, y: value + awhalf, paint: paint);
		}

		/// <summary>
		/// Queues a band between two pixel rows, which are used directly as rect top and bottom.
		/// The default fill is the axis scale colour at alpha 50 out of 255.
		/// </summary>
		internal void RenderRange(ref List<IRenderCommand> res, int price1, int price2, SKPaint? paint = null)
		{
			if (this.CrossInfoFillPaint == null)
			{
				return;
			}

			if (paint == null)
			{
				paint = RenderInfo.GetFillPaint(model: this.ChartWindow.ViewModel,
					color: new Color(
						a: 50, r: this.CrossInfoFillPaint.Color.Red, g: this.CrossInfoFillPaint.Color.Green, b: this.CrossInfoFillPaint.Color.Blue), skia: false);
			}

			DrawRectCommand.Add(res: res,
				rect: new SKRect(left: this.Rect.Left, top: price1, right: this.Rect.Right, bottom: price2), paint: paint);
		}

		/// <summary>
		/// Same band as the queued overload, but drawn straight onto the canvas.
		/// </summary>
		internal void RenderRange(SKCanvas canvas, int price1, int price2, SKPaint? paint = null)
		{
			if (this.CrossInfoFillPaint == null)
			{
				return;
			}

			if (paint == null)
			{
				paint = RenderInfo.GetFillPaint(model: this.ChartWindow.ViewModel,
					color: new Color(
						a: 50, r: this.CrossInfoFillPaint.Color.Red, g: this.CrossInfoFillPaint.Color.Green, b: this.CrossInfoFillPaint.Color.Blue), skia: false);
			}

			canvas.DrawRect(rect: new SKRect(left: this.Rect.Left, top: price1, right: this.Rect.Right, bottom: price2), paint: paint);
		}

		/// <summary>
		/// Queued price label with optional fill and text paints, which fall back to the crosshair
		/// paints. When requested, the icon is shifted left of the axis edge by half its size plus
		/// 2 px and tinted from the fill colour.
		/// </summary>
		internal void RenderLabel(ref List<IRenderCommand> res, decimal price, SKPaint? paint = null, SKPaint? text = null, bool showMobileNotification = false)
		{
			var viewModel = this.ChartWindow.ViewModel;
			if (viewModel is null)
			{
				return;
			}

			var paintText = this.CrossInfoPaintText;
			if (paintText == null)
			{
				return;
			}

			var rectText = this.GetFullBounds();
			var value = this.DataToRect(value: price, scaleType: IndicatorScaleType.Price);
			var strValue = viewModel.PriceTextFormat(price);
			var awhalf = (int)Math.Ceiling(paintText.FontMetrics.CapHeight) * 0.5f;
			const int offset = 5;

			paint ??= this.CrossInfoFillPaint;
			text ??= paintText;
			DrawRectCommand.Add(res: res,
				rect: new SKRect(left: this.Rect.Left, top: value - awhalf - offset, right: this.Rect.Right, bottom: value + awhalf + offset),
				paint: paint);
			DrawTextCommand.Add(res: res, text: strValue, x: rectText.Left + 2, y: value + awhalf, paint: text);
			// The icon needs a fill colour, so it is skipped if no fill paint is available at all.
			if (showMobileNotification && paint is not null) {
				var iconSize = this.NotificationIconSize;
				MobileNotificationIcon.Add(
					res: res,
					x: this.Rect.Left - (iconSize / 2f) - 2,
					y: value,
					size: iconSize,
					paint: RenderInfo.GetBlendPaint(model: viewModel, color: paint.Color));
			}
		}

		/// <summary>
		/// Immediate-mode twin of the queued RenderLabel; the icon command is built and executed at
		/// once.
		/// </summary>
		internal void RenderLabel(SKCanvas canvas, decimal price, SKPaint? paint = null, SKPaint? text = null, bool showMobileNotification = false)
		{
			var viewModel = this.ChartWindow.ViewModel;
			if (viewModel is null)
			{
				return;
			}

			var paintText = this.CrossInfoPaintText;
			if (paintText == null)
			{
				return;
			}

			var rectText = this.GetFullBounds();
			var value = this.DataToRect(value: price, scaleType: IndicatorScaleType.Price);
			var strValue = viewModel.PriceTextFormat(price);
			var awhalf = (int)Math.Ceiling(paintText.FontMetrics.CapHeight) * 0.5f;
			const int offset = 5;

			paint ??= this.CrossInfoFillPaint;
			text ??= paintText;
			canvas.DrawRect(rect: new SKRect(left: this.Rect.Left, top: value - awhalf - offset, right: this.Rect.Right,
					bottom: value + awhalf + offset),
				paint: paint);
			canvas.DrawText(text: strValue, x: rectText.Left + 2, y: value + awhalf, paint: text);
			if (showMobileNotification && paint is not null) {
				this.CreateNotificationIconCommand(model: viewModel, y: value, color: paint.Color).Execute(canvas);
			}
		}

		/// <summary>
		/// Picks a round label step for the displayed range, stores labels by pixel row, and sets
		/// the axis width to the widest label plus padding. For Price and Volume a degenerate range
		/// leaves the old Labels; for Custom it clears them.
		/// </summary>
		internal void CalculateWidth()
		{
			if (this.CrossInfoPaintText == null)
			{
				return;
			}

			var scale = this.PlotArea.Indicators[0].ScaleType;
			if (scale == IndicatorScaleType.None)
			{
				return;
			}

			if (scale == IndicatorScaleType.Price)
			{
				if (this.MinPrice == this.MaxPrice || this.MinPrice == decimal.MaxValue) {
					return;
				}
			}
			else if (scale == IndicatorScaleType.Volume && this.MinVolume == this.MaxVolume)
			{
				return;
			}
			else if (scale == IndicatorScaleType.Custom) {
				if (this.MinCustom == this.MaxCustom || this.MinCustom == decimal.MaxValue) {
					if (this.Labels.Count > 0) {
						this.Labels = new Dictionary<int, string>();
					}
					return;
				}
			}

			if (this.ChartWindow.ViewModel is not { } viewModel)
			{
				return;
			}

			var formatter = scale switch
			{
				IndicatorScaleType.Price => (FormatDelegate)viewModel.PriceTextFormat,
				_ => this.PlotArea.Indicators[0] is OpenInterestIndicator
					? FormatCache.OpenInterest ??= OpenInterestIndicator.FormatValue
					: viewModel.VolumeTextFormat,
			};

			var startScale = scale switch
			{
				IndicatorScaleType.Custom => this.MinCustom,
				IndicatorScaleType.Price => this.MinPrice,
				_ => this.MinVolume,
			};
			var endScale = scale switch
			{
				IndicatorScaleType.Custom => this.MaxCustom,
				IndicatorScaleType.Price => this.MaxPrice,
				_ => this.MaxVolume,
			};
			var rect = this.Rect;
			const int KEEP_LABELS_PADDING = 5;
			// One label slot is 5 cap heights. For example, a 400-px rect with a cap height of 8
			// fits 400/40 = 10 labels.
			var fontSize = (int)Math.Ceiling(this.CrossInfoPaintText.FontMetrics.CapHeight);
			var keepForLabelsHeight = KEEP_LABELS_PADDING * fontSize;
			var maxLabelsCount = (int)(rect.Height / keepForLabelsHeight);

			// The raw step is range / slots; for example, 100..237 over 10 slots gives 13.7.
			var hdelta = maxLabelsCount > 0 ? (endScale - startScale) / maxLabelsCount : endScale;
			if (maxLabelsCount > 0)
			{
				var exp = 0;
				// The loops bring the step into 1..10 while counting the power of ten: 13.7
				// becomes 1.37 with exp 1, and 0.034 becomes 3.4 with exp -2. The > 0 test stops
				// the lower loop for a zero or negative step.
				if (hdelta > decimal.One)
				{
					while (hdelta >= 10)
					{
						hdelta /= 10;
						exp++;
					}
				}
				else
				{
					while (hdelta < decimal.One && hdelta > decimal.Zero)
					{
						hdelta *= 10;
						exp--;
					}
				}

				// Mantissas are snapped to 1, 5 or 10 near those values and otherwise rounded half
				// to even: 1.37 becomes 1 and then 10; 3.4 becomes 3 and then 0.03; 4.6 becomes 5;
				// 2.5 becomes 2.
				if (hdelta > 8.5m) {
					hdelta = 10;
				} else if (hdelta < 1.5m) {
					hdelta = 1;
				} else if (hdelta is > 4 and < 6) {
					hdelta = 5;
				}

				hdelta = Math.Round(d: hdelta, mode: MidpointRounding.ToEven) * Braroro.Utils.NumericUtility.Pow10Decimal(exp);
			}
			else
			{
				// With no room for even one slot, the whole span becomes the step, so at most one
				// label fits.
				hdelta = endScale - startScale;
			}

			// Starts on the first multiple of the step at or above the minimum; for example,
			// 100..237 with step 10 starts at 100 and labels 100 through 230.
			var start = Math.Ceiling(d: startScale / hdelta) * hdelta;

			// Pre-allocate Labels with expected capacity to avoid Dictionary
			// internal array regrowth
			var newLabels = new Dictionary<int, string>(capacity: maxLabelsCount > 0 ? maxLabelsCount + 2 : 8);
			var maxLabelWidth = 0;
			// The maximum itself is excluded. Values that land on an already used pixel row are
			// skipped and the first text is kept, so labels never overlap exactly.
			for (var price = start; price < endScale; price += hdelta)
			{
				var pos = (int)this.DataToRectF(value: (float)price, scaleType: scale);
				if (newLabels.ContainsKey(pos))
				{
					continue;
				}

				var ss = formatter(price);
				newLabels.Add(key: pos, value: ss);

				// Widths are rounded to the nearest pixel: a widest text of 41.6 gives 42, and the
				// width becomes 47 with the padding of 5.
				var w = (int)(TextBlobCache.MeasureText(text: ss, paint: this.CrossInfoPaintText) + 0.5f);
				if (w > maxLabelWidth)
				{
					maxLabelWidth = w;
				}
			}

			this.Labels = newLabels;
			this.CalcWidthInternal = this.LabelPadding + maxLabelWidth;
		}

		/// <summary>
		/// Rescales around the centre of the range captured at mouse down. Since the baseline never
		/// changes during the drag, repeated moves do not compound.
		/// </summary>
		internal void ChangeScale(PointerPoint position)
		{
			if (this.ChartWindow.ViewModel == null || this.PlotArea.Indicators.Count < 1)
			{
				return;
			}

			var scale = this.PlotArea.Indicators[0].ScaleType;
			if (scale == IndicatorScaleType.None)
			{
				return;
			}

			// Example: a baseline of 100..200 and a 50-px drag downward give a factor of about
			// 1.6487 and a span of about 164.87, so the new range is about 67.56..232.44 around
			// the centre 150. Dragging upward gives a factor below 1 and narrows the range.
			double dy = position.Position.Y - this._mouseDownPos.Y;
			var deltaDrag = this._originalMaxValue - this._originalMinValue;
			if (deltaDrag <= 0) {
				return;
			}

			// Показника ексапидіруюча масштабу: кожні 100 px = ×e (≈2.7)
			var zoomFactor = Math.Exp(d: dy * 0.01);

			var newDelta = deltaDrag * (decimal)zoomFactor;
			// Spans larger than MAX_SCALE_DELTA are rejected, and the drag step is ignored.
			if (newDelta < 0 || newDelta > MAX_SCALE_DELTA)
			{
				return;
			}

			newDelta /= 2;
			var center = (this._originalMinValue + this._originalMaxValue) * 0.5m;
			var minVal = center - newDelta;
			var maxVal = center + newDelta;

			// The manual flag is set before the branches, so it stays set even if none of them
			// applies.
			this.IsManual = true;
			if (scale == IndicatorScaleType.Price
				&& this.MinPrice < this.MaxPrice)
			{
				this.MinPrice = minVal;
				this.MaxPrice = maxVal;
				// Label widths depend on the range, so the axis width is recomputed after every
				// accepted change.
				this.CalculateWidth();
				this.ChartWindow.NeedKeyFrame = true;
				return;
			}

			if (scale == IndicatorScaleType.Volume
				&& this.MinVolume < this.MaxVolume)
			{
				this.MinVolume = minVal;
				this.MaxVolume = maxVal;
				this.CalculateWidth();
				this.ChartWindow.NeedKeyFrame = true;
				return;
			}

			if (scale == IndicatorScaleType.Custom
				&& this.MinCustom < this.MaxCustom) {
				this.MinCustom = minVal;
				this.MaxCustom = maxVal;
				this.CalculateWidth();
				this.ChartWindow.NeedKeyFrame = true;
			}
		}

		/// <summary>
		/// Steps the range by a fraction of its span. Price moves both ends inward by span/15 for a
		/// positive direction: 100..200 becomes about 106.67..193.33. Volume and Custom use span/10
		/// with the opposite sign, so 0..100 becomes -10..110.
		/// </summary>
		internal void ChangeScale(int direction)
		{
			if (this.ChartWindow.ViewModel == null || this.PlotArea.Indicators.Count < 1)
			{
				return;
			}

			var scale = this.PlotArea.Indicators[0].ScaleType;
			if (scale == IndicatorScaleType.None)
			{
				return;
			}

			if (scale == IndicatorScaleType.Price
				&& this.MinPrice < this.MaxPrice)
			{
				this.IsManual = true;

				var delta = this.MaxPrice - this.MinPrice;
				delta /= 15 * Math.Sign(value: direction);
				this.MinPrice += delta;
				this.MaxPrice -= delta;
				var deltaCheck = this.MaxPrice - this.MinPrice;
				// If the new span is negative or above MAX_SCALE_DELTA, the same delta is applied
				// in reverse to restore the range, and nothing is redrawn.
				bool scaleOutOfBounds = deltaCheck < 0 || deltaCheck > MAX_SCALE_DELTA;
				if (scaleOutOfBounds)
				{
					this.MinPrice -= delta;
					this.MaxPrice += delta;
					return;
				}

				this.CalculateWidth();
				this.ChartWindow.NeedKeyFrame = true;
				return;
			}

			if (scale == IndicatorScaleType.Volume
				&& this.MinVolume < this.MaxVolume)
			{
				this.IsManual = true;

				var delta = this.MaxVolume - this.MinVolume;
				delta /= 10 * Math.Sign(value: direction);
				this.MinVolume -= delta;
				this.MaxVolume += delta;
				var deltaCheck = this.MaxVolume - this.MinVolume;
				bool scaleOutOfBounds = deltaCheck < 0 || deltaCheck > MAX_SCALE_DELTA;
				if (scaleOutOfBounds)
				{
					this.MaxVolume -= delta;
					this.MinVolume += delta;
					return;
				}

				this.CalculateWidth();
				this.ChartWindow.NeedKeyFrame = true;
				return;
			}

			if (scale == IndicatorScaleType.Custom && this.MinCustom < this.MaxCustom) {
				this.IsManual = true;

				var delta = this.MaxCustom - this.MinCustom;
				delta /= 10 * Math.Sign(value: direction);
				this.MinCustom -= delta;
				this.MaxCustom += delta;
				var deltaCheck = this.MaxCustom - this.MinCustom;
				bool scaleOutOfBounds = deltaCheck < 0 || deltaCheck > MAX_SCALE_DELTA;
				if (scaleOutOfBounds)
				{
					this.MaxCustom -= delta;
					this.MinCustom += delta;
					return;
				}

				this.CalculateWidth();
				this.ChartWindow.NeedKeyFrame = true;
			}
		}
		# endregion


		# region protected methods

		/// <summary>
		/// Clears the axis rect and draws the cached Labels at their rows. Nothing is drawn without
		/// the text paint, with no indicators, or when the rect is shorter than two text lines.
		/// </summary>
		protected override void InternalBuildBackground(ref List<IRenderCommand> res, IRenderOptions options)
		{
			if (this.CrossInfoPaintText == null)
			{
				return;
			}

			var rectText = this.GetFullBounds();
			if (rectText.Height < this.CrossInfoPaintText.FontSpacing * 2)
			{
				return;
			}

			if (this.PlotArea.Indicators.Count == 0)
			{
				return;
			}

			ClearRectCommand.Add(res: res, bounds: rectText, clearColor: ThemeSettings.Instance.Axis.BackColor);
			var awhalf = (int)Math.Ceiling(this.CrossInfoPaintText.FontMetrics.CapHeight) * 0.5f;
			foreach (KeyValuePair<int, string> pair in this.Labels)
			{
				DrawTextCommand.Add(res: res, text: pair.Value, x: rectText.Left + 2, y: pair.Key + awhalf,
					paint: this.CrossInfoPaintText);
			}
		}

		/// <summary>
		/// Claims the hover while the cursor is inside the axis bounds, so the resize cursor
		/// applies there.
		/// </summary>
		protected override IMouseInteractionObject InternalHover(Point cursorLocation)
		{
			return this.GetFullBounds().Contains(x: (float)cursorLocation.X, y: (float)cursorLocation.Y) ? this : base.InternalHover(cursorLocation: cursorLocation);
		}

		protected override bool InternalMouseUp(KeyModifiers modifiers, PointerPoint pos)
		{
			// Ends the drag that InternalMouseDown started; OnMouseMove then falls back to the
			// base behaviour.
			this.InInteraction = false;
			return base.InternalMouseUp(modifiers: modifiers, pos: pos);
		}

		/// <summary>
		/// A left press records the press point and the current range of the displayed scale as the
		/// fixed baseline for ChangeScale(PointerPoint). Other buttons go to the base handler.
		/// </summary>
		protected override bool InternalMouseDown(KeyModifiers modifiers, PointerPoint pos)
		{
			if (pos.Properties.IsLeftButtonPressed) {
				this._mouseDownPos = pos.Position;
				var scale = this.PlotArea.Indicators[0].ScaleType;
				switch (scale) {
					case IndicatorScaleType.Price:
						this._originalMinValue = this.MinPrice;
						this._originalMaxValue = this.MaxPrice;
						break;
					case IndicatorScaleType.Volume:
						this._originalMinValue = this.MinVolume;
						this._originalMaxValue = this.MaxVolume;
						break;
					case IndicatorScaleType.Custom:
						this._originalMinValue = this.MinCustom;
						this._originalMaxValue = this.MaxCustom;
						break;
				}

				this.InInteraction = true;
				return true;
			}

			return base.InternalMouseDown(modifiers: modifiers, pos: pos);
		}

		protected override bool InternalDouble(KeyModifiers modifiers, PointerPoint pos)
		{
			// Clearing the flag lets ReCalculateAxis replace the held range with indicator data
			// again. The width here is still computed from the old range.
			this.IsManual = false;
			this.CalculateWidth();
			this.ChartWindow.RootArea.ReCalculateValueAAxis();
			this.ChartWindow.NeedKeyFrame = true;
			return base.InternalDouble(modifiers: modifiers, pos: pos);
		}

		# endregion

		# region private methods

		/// <summary>
		/// Builds the same tinted icon that the queued RenderLabel adds, placed left of the axis
		/// edge by half the icon size plus 2 px.
		/// </summary>
		private DrawSVGCommand CreateNotificationIconCommand(ChartViewModelNew model, float y, SKColor color)
		{
			var iconSize = this.NotificationIconSize;
			return MobileNotificationIcon.CreateCommand(
				x: this.Rect.Left - (iconSize / 2f) - 2,
				y: y,
				size: iconSize,
				paint: RenderInfo.GetBlendPaint(model: model, color: color));
		}

		# endregion

		# region private fields

		/// <summary>
		/// Upper limit on the span (max minus min) that either ChangeScale overload will accept.
		/// </summary>
		private const decimal MAX_SCALE_DELTA = 1000000000000000m;

		private readonly ChartWindowNew ChartWindow;
		private readonly PlotArea PlotArea;

		/// <summary>
		/// Pixels added to the widest label when CalculateWidth sets the axis width.
		/// </summary>
		private int LabelPadding = 5;
		private int CalcWidthInternal;
		private SKPaint? CrossInfoFillPaint;
		private SKPaint? PriceUpFillPaint;
		private SKPaint? KlineUpDrawPaint;
		private SKPaint? PriceDownFillPaint;
		private SKPaint? KlineDownDrawPaint;

		private SKPaint? CrossInfoPaintText;

		/// <summary>
		/// Stays 1 until UpdateSettings derives it from the text size.
		/// </summary>
		private int NotificationIconSize = 1;
		private SKPaint? LastKlineUpTextPaint;
		private SKPaint? LastKlineDownTextPaint;

		private SKPaint? PriceUpCrossTextPaint;
		private SKPaint? PriceDownCrossTextPaint;

		private SKPaint? CrossTextPaint;

		private SKPaint? ChartBackgroundPaint;

		/// <summary>
		/// The press point and the range snapshot taken in InternalMouseDown, read by
		/// ChangeScale(PointerPoint) for the whole drag.
		/// </summary>
		private Point _mouseDownPos;
		private decimal _originalMaxValue;
		private decimal _originalMinValue;
		# endregion
	}
}
