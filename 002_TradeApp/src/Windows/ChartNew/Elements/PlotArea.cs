/*
 * Renders and drives one pane of the chart, with its indicator sub-areas and a value axis, next to
 * the time bar that the parent ChartArea shares across panes. Rendering has four stages. The
 * background, middle, trades and levels stages append render commands to a list.
 * InternalDrawForeground paints straight onto the canvas each frame: the draft drawing, hovered
 * objects, the ruler and the order hover highlight. The build methods fill the hit rectangles
 * _orderPaintRects and _dealPaintRects, and InternalHover reads them back, so hover only matches
 * what the last build produced. Mouse handlers switch _mode between cross, drag, ruler, draw and
 * level placement, and they snapshot axis state at drag start so every later move is computed from
 * that snapshot. Moving indicators between panes edits the layout's plot list and broadcasts the
 * new layout on the message bus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using EnumsNET;
using SkiaSharp;
using Svg.Skia;
using TradeApp.Controls;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core;
using TradeApp.Core.Converters.XAML;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Render.EngineElements;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.ChartNew.Indicators;
using TradeApp.Windows.ChartNew.Settings;
using TradeApp.Windows.DOM.Elements;
using TradeApp.Windows.DOM.Enums;
using Braroro.Enums;
using Braroro.Utils;
using Point = Avalonia.Point;
using DashStyle = TradeApp.Core.Enums.DashStyle;

namespace TradeApp.Windows.ChartNew.Elements
{
    /// <summary>
    /// One pane of the chart. Its sub-areas are the indicator areas and one ValueAxisArea, and all
    /// horizontal positions come from the parent's TimeBar. Indicators[0] decides the scale type
    /// used by dragging, the cross and the ruler.
    /// </summary>
    internal sealed class PlotArea : VisualArea
    {
        /// <summary>
        /// Pixel radius of the magnet snap. GetNeatestPrice accepts a candle price only when its
        /// screen y is strictly less than this many pixels from the cursor y.
        /// </summary>
        internal const int MagnetRange = 60;

        /// <summary>
        /// Arrowheads for the ruler axes, built once in the static constructor with the tip at the
        /// origin. The foreground translates the canvas to the ruler edge before drawing one, then
        /// translates back, so the tip lands exactly on that edge.
        /// </summary>
        private static readonly SKPath _chevronLeftPath;
        private static readonly SKPath _chevronRightPath;
        private static readonly SKPath _chevronUpPath;
        private static readonly SKPath _chevronDownPath;

        /// <summary>
        /// Icons parsed once from inline SVG markup. BuildTradesLayer draws _closeBidSvg for sell
        /// trades and _openBidSvg for every other trade. _volumeSvg follows the last text token of
        /// each order label group.
        /// </summary>
        private static readonly SKSvg _closeBidSvg;
        private static readonly SKSvg _openBidSvg;
        private static readonly SKSvg _volumeSvg;

        /// <summary>
        /// Shared by every pane and returned as the cursor while in cross mode.
        /// </summary>
        private static Cursor _crossCursor;

        private readonly ChartArea _parent;
        /// <summary>
        /// True while the pointer is over this pane. InternalEnter and UpdateCross set it and
        /// InternalLeave clears it. DrawLabels passes it to each indicator so label buttons can
        /// react to hover.
        /// </summary>
        private bool _isMouseOver;
        /// <summary>
        /// Watermark cache: _fShadowTextPaint, _fLeft, _fWidth and _fTitle are rebuilt only when
        /// the symbol title changes or the price area width moves by more than half a pixel. _fTop
        /// is recomputed on every background build.
        /// </summary>
        private SKPaint? _fShadowTextPaint;
        private float _fLeft;
        private float _fTop;
        private string? _fTitle;
        private float _fWidth;
        /// <summary>
        /// Most paints below are created by UpdateSettings and stay null until it runs. Several
        /// build methods return early or skip a group when the paint they need is still null.
        /// </summary>
        private SKPaint? _gridPaint;
        private SKPaint? _sessionStartLinePaint;
        private SKPaint? _crossPaint;
        private SKPaint? _crossTextPaint;
        private SKPaint? _rulerPaint;
        private SKPaint? _rulerFillPaint;
        private SKPaint? _rulerShadowPaint;
        private SKPaint? _rulerSubFillPaint;
        private SKPaint? _fillLimitOrderHoverPaint;
        /// <summary>
        /// Anchor point. It holds the pointer position where a drag started, or the fixed corner of
        /// the ruler.
        /// </summary>
        private Point _oldMove;
        /// <summary>
        /// Current interaction mode. It selects the cursor, the branch taken on mouse down and
        /// move, and whether hovering returns the pane itself.
        /// </summary>
        private ActiveMode _mode;
        /// <summary>
        /// True when draw mode was entered through a held hotkey. In that case InternalMouseUp
        /// starts a fresh drawing object after each completed one instead of leaving draw mode, and
        /// releasing the key ends the mode.
        /// </summary>
        private bool _hotkeyDrawMode;
        /// <summary>
        /// Drag snapshot taken on mouse down and re-taken on re-entry: the last visible time, the
        /// time bar pixel shift, and below, the value axis minimum and maximum. OnMouseMove always
        /// derives the new view from these plus the total pointer offset since the anchor, so small
        /// moves do not accumulate rounding error.
        /// </summary>
        private long _oldTime;
        private int _forMove;
        private decimal _offsetMin;
        private decimal _offsetMax;
        /// <summary>
        /// Current pointer position, the moving corner of the ruler. While this equals _oldMove the
        /// ruler is treated as not yet stretched and is not drawn.
        /// </summary>
        private Point _rulerPoint;
        /// <summary>
        /// Deal marker hit rectangles keyed by trade, replaced wholesale on each BuildTradesLayer
        /// run. InternalHover tests them to return TradeObject.
        /// </summary>
        private Dictionary<Trade, SKRect>? _dealPaintRects;
        /// <summary>
        /// Order hit rectangles keyed by aggregated order, replaced on each BuildHorizontalLines
        /// run. Each rectangle covers only the small square around the volume icon of a label
        /// group, not the whole label.
        /// </summary>
        private Dictionary<VisualOrder, SKRect>? _orderPaintRects;
        private SKPaint? _pnlPositiveFillPaint;
        private SKPaint? _bgPnlPositiveFillPaint;
        private SKPaint? _pnlNegativeFillPaint;
        private SKPaint? _bgPnlNegativeFillPaint;
        private SKPaint? _shortLoFillPaint;
        private SKPaint? _longLoFillPaint;
        private SKPaint? _stoFillPaint;
        private SKPaint? _stlFillPaint;
        private SKPaint? _tplFillPaint;
        private SKPaint? _shortLoBorderPaint;
        private SKPaint? _longLoBorderPaint;
        private SKPaint? _stoBorderPaint;
        private SKPaint? _stlBorderPaint;
        private SKPaint? _tplBorderPaint;
        private SKPaint? _drawTextPaint;
        private SKPaint? _longLoHTextPaint;
        private SKPaint? _shortLoHFillPaint;
        private SKPaint? _shortLoHTextPaint;
        private SKPaint? _longLoHFillPaint;
        private SKPaint? _fBackMinPnLShadowPaint;
        private SKPaint? _fBackMaxPnLShadowPaint;
        private SKPaint? _backDealPositionNegativeFillPaint;
        private SKPaint? _backDealPositionPositiveFillPaint;
        private SKPaint? _positionSplitPaint;
        private SKPaint? _dealPositonPnlPaint;
        /// <summary>
        /// Last pointer position seen by OnMouseMove. The foreground uses it to preview the drawing
        /// or level under construction at the cursor.
        /// </summary>
        private Point _lastCursorPointCustomPlot;
        private readonly ChartWindowNew _chart;
        private readonly ChartPlot _plotSettings;

        /// <summary>
        /// Reusable hover targets. InternalHover writes the order or trade under the cursor into
        /// them and returns the object, so no allocation happens per hover.
        /// </summary>
        internal OrderObject OrderObject { get; set; }
        internal TradeObject TradeObject { get; set; }
        internal ChartPlot PlotSettings => _plotSettings;
        /// <summary>
        /// Drawing under construction in Draw mode. Each left click passes a point to it, the
        /// foreground previews it at the cursor, and it is cleared once CompleteCreation reports
        /// true.
        /// </summary>
        internal ChartDrawingObject? DrawElement { get; set; }
        internal SKPaint? BackTextPaint { get; set; }
        /// <summary>
        /// Level under construction in DrawLevel mode. A single left click gives it its point and
        /// submits it, then it is cleared.
        /// </summary>
        internal LevelElement? DrawLevel { get; set; }

        internal ValueAxisArea ValueAxis { get; }
        /// <summary>
        /// Indicator areas in drawing order. The price indicator comes first when this is the main
        /// pane, then regular custom indicators, then the label-only ones, which are also kept
        /// separately in LabelsOnly.
        /// </summary>
        internal List<IndicatorArea> Indicators { get; }
        internal List<IndicatorArea> LabelsOnly { get; }
        internal ChartWindowNew Chart => _chart;

        /// <summary>
        /// Builds the static geometry and icons. Each chevron is an open V of length 5 and
        /// half-width 4 whose tip sits at the origin. For example, the left chevron runs from
        /// (5,-4) to (0,0) to (5,4), so it points left.
        /// </summary>
        static PlotArea()
        {
            const int chevronLength = 5;
            const int chevronHalfWidth = 4;

            _chevronLeftPath = new SKPath();
            _chevronLeftPath.MoveTo(chevronLength, -chevronHalfWidth);
            _chevronLeftPath.LineTo(0f, 0f);
            _chevronLeftPath.LineTo(chevronLength, chevronHalfWidth);
            _chevronLeftPath.Close();

            _chevronRightPath = new SKPath();
            _chevronRightPath.MoveTo(-chevronLength, -chevronHalfWidth);
            _chevronRightPath.LineTo(0f, 0f);
            _chevronRightPath.LineTo(-chevronLength, chevronHalfWidth);
            _chevronRightPath.Close();

            _chevronUpPath = new SKPath();
            _chevronUpPath.MoveTo(-chevronHalfWidth, chevronLength);
            _chevronUpPath.LineTo(0f, 0f);
            _chevronUpPath.LineTo(chevronHalfWidth, chevronLength);
            _chevronUpPath.Close();

            _chevronDownPath = new SKPath();
            _chevronDownPath.MoveTo(-chevronHalfWidth, -chevronLength);
            _chevronDownPath.LineTo(0f, 0f);
            _chevronDownPath.LineTo(chevronHalfWidth, -chevronLength);
            _chevronDownPath.Close();

            // The markup is encoded to UTF-8 and read from a memory stream that is disposed once
            // Load returns. The parsed picture stays inside the SKSvg instance.
            _closeBidSvg = new SKSvg();
            var svgText = "<svg width=\"16\" height=\"16\" viewBox=\"-2.5 0 16 16\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\"><path fill-rule=\"evenodd\" clip-rule=\"evenodd\" d=\"M6.16317 8L9.88376 2.3801C10.5581 1.36157 9.8277 0.0021504 8.6062 0.0021504H2.39605C1.17455 0.0021504 0.444196 1.36158 1.11849 2.3801L4.83908 8L6.16317 8ZM6.05928 7.80662H4.94297L1.27974 2.27335C0.690546 1.38338 1.32872 0.195529 2.39605 0.195529H8.6062C9.67353 0.195529 10.3117 1.38338 9.72251 2.27335L6.05928 7.80662Z\" fill=\"#8188A0\" /><path d=\"M5.5002 7.4375L9.16343 1.90422C9.45802 1.45924 9.13894 0.865317 8.60527 0.865317H2.39512C1.86145 0.865317 1.54237 1.45924 1.83696 1.90423L5.5002 7.4375Z\" fill=\"#D20F0F\" /><path fill-rule=\"evenodd\" clip-rule=\"evenodd\" d=\"M5.50078 7.43712L1.83755 1.90385C1.54295 1.45886 1.86204 0.864938 2.3957 0.864938H8.60586C9.13953 0.864938 9.45861 1.45886 9.16402 1.90385L5.50078 7.43712ZM4.94263 7.80664L6.05894 7.80664L9.72217 2.27337C10.3114 1.3834 9.67319 0.195549 8.60586 0.195549H2.3957C1.32838 0.195549 0.690203 1.3834 1.27939 2.27337L4.94263 7.80664Z\" fill=\"#CED4E8\" /></svg>";
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(svgText)))
            {
                _closeBidSvg.Load(stream);
            }

            _openBidSvg = new SKSvg();
            svgText = "<svg width=\"16\" height=\"16\" viewBox=\"-2.5 -8 16 16\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\"><path fill-rule=\"evenodd\" clip-rule=\"evenodd\" d=\"M6.15984 -0.00195307L9.8837 5.6229C10.5576 6.64084 9.82768 7.99948 8.60689 7.99948H2.39126C1.17046 7.99948 0.44053 6.64084 1.11444 5.6229L4.8383 -0.00195312L6.15984 -0.00195307ZM6.05586 0.191596H4.94229L1.27583 5.72975C0.687097 6.61902 1.32477 7.80593 2.39126 7.80593H8.60689C9.67337 7.80593 10.311 6.61902 9.72232 5.72975L6.05586 0.191596Z\" fill=\"#8188A0\"/><path d=\"M5.49962 0.560547L9.16608 6.0987C9.46093 6.54408 9.14157 7.13852 8.60743 7.13852H2.3918C1.85767 7.13852 1.5383 6.54407 1.83316 6.0987L5.49962 0.560547Z\" fill=\"#007B1B\"/><path fill-rule=\"evenodd\" clip-rule=\"evenodd\" d=\"M5.50051 0.560018L1.83405 6.09817C1.53919 6.54355 1.85856 7.13799 2.3927 7.13799H8.60833C9.14246 7.13799 9.46183 6.54355 9.16697 6.09817L5.50051 0.560018ZM4.94373 0.191406L6.0573 0.191406L9.72376 5.72956C10.3125 6.61883 9.67481 7.80574 8.60833 7.80574H2.3927C1.32621 7.80574 0.688537 6.61883 1.27726 5.72956L4.94373 0.191406Z\" fill=\"#CED4E8\"/></svg>";
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(svgText)))
            {
                _openBidSvg.Load(stream);
            }

            _volumeSvg = new SKSvg();
            svgText = "<svg width=\"10\" height=\"10\" viewBox=\"0 0 10 10\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\"><path fill-rule=\"evenodd\" clip-rule=\"evenodd\" d=\"M8.11937 0.322885C8.54952 -0.107628 9.24683 -0.107628 9.67699 0.322885C10.107 0.75341 10.1071 1.45102 9.67699 1.88148L6.55687 5.00355L9.66917 8.11781C10.099 8.54826 10.099 9.24596 9.66917 9.6764C9.23906 10.1069 8.54172 10.1068 8.11156 9.6764L4.99925 6.56214L1.8889 9.6764C1.45875 10.1069 0.760459 10.1069 0.330306 9.6764C-0.0994127 9.24596 -0.0994473 8.54823 0.330306 8.11781L3.44163 5.00355L0.322494 1.88148C-0.107575 1.45104 -0.107421 0.753415 0.322494 0.322885C0.752646 -0.107628 1.44996 -0.107628 1.88011 0.322885L4.99925 3.44398L8.11937 0.322885Z\" fill=\"black\"/></svg>";
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(svgText)))
            {
                _volumeSvg.Load(stream);
            }

            // The drag cursor is built from a bitmap in the application's assets, with its hotspot
            // at the top-left pixel.
            _crossCursor = new Cursor(StandardCursorType.Cross);
            DragCursor = new Cursor(
                BitmapAssetValueConverter.LoadFromAsset("avares://" + Program.DefaultAppName + "/Assets/Cursors/osx_drag_hand.png"),
                PixelPoint.Origin);
        }

        /// <summary>
        /// Text paint for the symbol watermark. It uses the global foreground colour at alpha 20
        /// out of 255 and the requested font size. The watermark search creates it once per probed
        /// size.
        /// </summary>
        private static SKPaint CreateWatermarkPaint(ChartViewModelNew viewModel, int size)
        {
            return RenderInfo.GetTextSkPaint(viewModel, new SKColor(
                 ThemeSettings.Instance.Global.ForeColor.Red,
                 ThemeSettings.Instance.Global.ForeColor.Green,
                 ThemeSettings.Instance.Global.ForeColor.Blue,
                 20)
                 ,
                (float)size, viewModel.NormalTypeFace, viewModel.NormalTypeFaceFamilyName);
        }

        /// <summary>
        /// Cross mode shows the cross cursor and Drag mode the drag hand. Ruler, Draw and DrawLevel
        /// fall back to the default arrow.
        /// </summary>
        public override Cursor? InteractionCursor =>
            _mode switch
            {
                ActiveMode.Cross => _crossCursor,
                ActiveMode.Drag => DragCursor,
                _ => Cursor.Default
            };

        /// <summary>
        /// Same mapping as InteractionCursor, so the cursor does not change between hovering and
        /// interacting.
        /// </summary>
        public override Cursor? HoveredCursor =>
            _mode switch
            {
                ActiveMode.Cross => _crossCursor,
                ActiveMode.Drag => DragCursor,
                _ => Cursor.Default
            };

        /// <summary>
        /// Assigned once in the static constructor and shared by all panes.
        /// </summary>
        internal static Cursor? DragCursor { get; private set; }

        /// <summary>
        /// Конструктор области отрисовки графика.
        /// </summary>
        /// <param name="chart">Ссылка на окно c графиком.</param>
        /// <param name="parent">Родительская область, внутри которой находится данная.</param>
        /// <param name="plotSettings">Настройки области построения.</param>
        public PlotArea(ChartWindowNew chart, ChartArea parent, ChartPlot plotSettings) : base(parent, nameof(PlotArea))
        {
            IsHardHover = true;

            // Both hover wrappers keep a reference back to this pane.
            TradeObject = new TradeObject(this);
            OrderObject = new OrderObject(this);
            _chart = chart;
            _parent = parent;
            _plotSettings = plotSettings;
            Indicators = new List<IndicatorArea>();
            LabelsOnly = new List<IndicatorArea>();

            ValueAxis = new ValueAxisArea(chart, this);

            // Registers the two pane border interaction objects under the Border key, told apart
            // by the boolean flag. InternalHover tests them together with the other interactive
            // elements.
            InteractiveElements.Add(OrderInteractions.Border, new List<IMouseInteractionObject>() { new PlotBorder(chart, this, true), new PlotBorder(chart, this, false) });
            // First pass: only label-only indicators are created here. Creation can return null,
            // and such entries are skipped.
            foreach (var plotIndicator in plotSettings.CustomIndicators)
            {
                if (plotIndicator.Settings?.OnlyLabel == true)
                {
                    var indicator = IndicatorArea.Create(chart, this, plotIndicator);
                    if (indicator is not null)
                    {
                        LabelsOnly.Add(indicator);
                    }
                }
            }
            // Added before any custom indicator so that on the main pane the price indicator is
            // Indicators[0]. Its scale type then drives drag, cross and ruler handling for this
            // pane.
            if (plotSettings.IsMain)
            {
                Indicators.Add(new PriceIndicator(chart, this, null));
            }

            // Second pass over the same settings list: every indicator whose OnlyLabel flag is not
            // true, including those with no settings at all.
            foreach (var plotIndicator in plotSettings.CustomIndicators)
            {
                if (plotIndicator.Settings?.OnlyLabel != true)
                {
                    var indicator = IndicatorArea.Create(chart, this, plotIndicator);
                    if (indicator is not null)
                    {
                        Indicators.Add(indicator);
                    }
                }
            }

            // Label-only indicators go to the end of Indicators. InternalHover walks Indicators
            // backwards, so they are hit-tested before the others.
            if (LabelsOnly.Count > 0)
            {
                Indicators.AddRange(LabelsOnly);
            }

            // Indicators first, value axis last. OnUpdateBounds gives the axis the right strip and
            // the indicators the remaining width.
            SubAreas.AddRange(Indicators);
            SubAreas.Add(ValueAxis);
        }

        /// <summary>
        /// Removes an indicator from this pane's settings. It does nothing when the area does not
        /// belong to the pane or has no source, as with the price indicator. The area list itself
        /// is left untouched: after a successful removal the chart is asked to refresh its panes
        /// and the layout is broadcast.
        /// </summary>
        public void RemoveIndicator(IndicatorArea indicatorArea)
        {
            if (!Indicators.Contains(indicatorArea))
            {
                return;
            }
            if (indicatorArea.Source != null
                && PlotSettings.CustomIndicators.Remove(indicatorArea.Source))
            {
                _chart.NeedRefreshPlots();
                var ivm = _chart.ViewModel;
                if (ivm != null)
                {
                    ProgramCore.BusService.SendMessage(ivm, typeof(ChartViewModelNew), ivm.Layout);
                }
            }
        }
        /// <summary>
        /// Moves an indicator to the pane below. An exclusive swap is tried first. Otherwise the
        /// main price indicator moves by passing the main flag, and any other indicator moves to
        /// the next pane. When this is the last pane, a new half-height pane is appended to receive
        /// it. Example: with panes [A main, B], moving the price down leaves A plain and makes B
        /// main.
        /// </summary>
        public void DownIndicator(IndicatorArea indicatorArea)
        {
            var ivm = _chart.ViewModel;
            if (ivm == null)
            {
                return;
            }
            ChartIndicator? indicator = indicatorArea.Source;
            var indexOfArea = Indicators.IndexOf(indicatorArea);
            var indexOfPlot = ivm.Layout.Plots.IndexOf(PlotSettings);
            if (indexOfArea == -1 || indexOfPlot == -1)
            {
                return;
            }
            // A null target tells TrySwapPlotStates to treat the move as a move of the whole pane,
            // because the main price indicator has no ChartIndicator source.
            var targetIndicator = indicatorArea is PriceIndicator && PlotSettings.IsMain
                ? null
                : indicator;
            if (TrySwapPlotStates(ivm, targetIndicator, indexOfPlot, 1))
            {
                ProgramCore.BusService.SendMessage(_chart.ViewModel,
                    typeof(ChartViewModelNew), ivm.Layout);
                return;
            }
            if (indicatorArea is PriceIndicator && PlotSettings.IsMain)
            {
                PlotSettings.IsMain = false;
                // Last pane: there is no neighbour below, so a new main pane with 50 percent
                // height is appended.
                if (indexOfPlot == ivm.Layout.Plots.Count - 1)
                {
                    ivm.Layout.Plots.Add(new ChartPlot { IsMain = true, HeightPercent = 50 });
                }
                else
                {
                    // Pre-increment turns the pane index into the index of the neighbour below.
                    ivm.Layout.Plots[++indexOfPlot].IsMain = true;
                }
            }
            else
            {
                // The indicator is detached by reference from this pane's settings before it is
                // attached to the destination pane, so it never sits in two panes.
                PlotSettings.CustomIndicators.Remove(indicator!);
                if (indexOfPlot == ivm.Layout.Plots.Count - 1)
                {
                    ivm.Layout.Plots.Add(new ChartPlot { IsMain = false, HeightPercent = 50, CustomIndicators = [indicator!] });
                }
                else
                {
                    ivm.Layout.Plots[++indexOfPlot].CustomIndicators.Add(indicator!);
                }
            }
            // Broadcasts the edited layout to the chart view model type, which applies the new
            // pane arrangement.
            ProgramCore.BusService.SendMessage(_chart.ViewModel, typeof(ChartViewModelNew), ivm.Layout);
        }
        /// <summary>
        /// Mirror of DownIndicator toward the pane above, using direction -1. When this is the
        /// first pane, the new pane is inserted at index 0 instead of appended.
        /// </summary>
        public void UpIndicator(IndicatorArea indicatorArea)
        {
            var ivm = _chart.ViewModel;
            if (ivm == null)
            {
                return;
            }
            ChartIndicator? indicator = indicatorArea.Source;
            var indexOfArea = Indicators.IndexOf(indicatorArea);
            var indexOfPlot = ivm.Layout.Plots.IndexOf(PlotSettings);
            if (indexOfArea == -1 || indexOfPlot == -1)
            {
                return;
            }
            var targetIndicator = indicatorArea is PriceIndicator && PlotSettings.IsMain
                ? null
                : indicator;
            if (TrySwapPlotStates(ivm, targetIndicator, indexOfPlot, -1))
            {
                ProgramCore.BusService.SendMessage(_chart.ViewModel,
                    typeof(ChartViewModelNew), ivm.Layout);
                return;
            }
            if (indicatorArea is PriceIndicator && PlotSettings.IsMain)
            {
                PlotSettings.IsMain = false;
                // First pane: the receiving pane is inserted at the top, which shifts this pane
                // down by one.
                if (indexOfPlot == 0)
                {
                    ivm.Layout.Plots.Insert(0, new ChartPlot { IsMain = true, HeightPercent = 50 });
                }
                else
                {
                    ivm.Layout.Plots[--indexOfPlot].IsMain = true;
                }
            }
            else
            {
                PlotSettings.CustomIndicators.Remove(indicator!);
                if (indexOfPlot == 0)
                {
                    ivm.Layout.Plots.Insert(0, new ChartPlot { IsMain = false, HeightPercent = 50, CustomIndicators = [indicator!] });
                }
                else
                {
                    ivm.Layout.Plots[--indexOfPlot].CustomIndicators.Add(indicator!);
                }
            }
            ProgramCore.BusService.SendMessage(_chart.ViewModel, typeof(ChartViewModelNew), ivm.Layout);
        }

        /// <summary>
        /// Handles moves that involve exclusive indicators, which must keep a pane of their own. It
        /// returns false, meaning the caller should do the ordinary move, unless the moved
        /// indicator is exclusive or the neighbour in the given direction holds one. A true result
        /// means the layout was already changed, or that there was nothing to swap with.
        /// </summary>
        private bool TrySwapPlotStates(ChartViewModelNew viewModel, ChartIndicator? indicator, int index, int direction)
        {
            var plots = viewModel.Layout.Plots;
            var targetIndex = index + direction;
            var targetInRange = targetIndex >= 0 && targetIndex < plots.Count;
            // A null indicator has no composition, so for whole-pane moves only the neighbour's
            // exclusivity matters.
            if (indicator?.Composition != CompositionType.Exclusive
                && (!targetInRange || !plots[targetIndex].ContainsExclusive))
            {
                return false;
            }
            // For a whole-pane move, or an indicator that alone fills a non-main pane, the two
            // panes swap places in the list. At the edge of the list nothing changes but true is
            // still returned, so the caller does not fall back to the ordinary move.
            if (indicator == null || !PlotSettings.IsMain && PlotSettings.CustomIndicators.Count == 1)
            {
                if (targetInRange)
                {
                    (plots[index], plots[targetIndex]) = (plots[targetIndex], plots[index]);
                }
                return true;
            }

            // Otherwise the indicator is taken out into a new half-height pane of its own next to
            // this one. Moving down inserts it at index+1, below this pane. Moving up inserts it
            // at index, which pushes this pane one place down so the new pane sits above it.
            PlotSettings.CustomIndicators.Remove(indicator);
            plots.Insert(direction > 0 ? index + 1 : index, new ChartPlot
            {
                IsMain = false,
                HeightPercent = 50,
                CustomIndicators = [indicator],
            });
            return true;
        }

        /// <summary>
        /// Resizes this pane against its neighbour by a pixel delta and returns whether anything
        /// changed. A top edge trades height with the pane above; otherwise the delta is negated
        /// and traded with the pane below. Heights are stored as percentages of the parent height
        /// minus the time bar.
        /// </summary>
        public bool ChangeHeight(int change, bool isTop)
        {
            if (change == 0)
            {
                return false;
            }
            // Negated so that a positive change on the bottom edge shrinks this pane in favour of
            // the pane below.
            if (!isTop)
            {
                change *= -1;
            }
            var plots = _parent.Plots.ToArray();
            var index = Array.IndexOf(plots, this);
            if (index < 0)
            {
                return false;
            }
            var target = isTop ? index - 1 : index + 1;
            if (target < 0 || target >= plots.Length)
            {
                return false;
            }

            var other = plots[target];
            // If the time bar takes all of the parent height, there is no room to split and
            // percentages cannot be computed.
            var availableHeight = _parent.Rect.Height - _parent.TimeBar.Rect.Height;
            if (availableHeight <= 0)
            {
                return false;
            }
            // Worked example: available height 500 px and change 10 give a 2 percent delta, so
            // panes at 60 and 40 percent become 62 and 38, which is 310 px and 190 px. Each is
            // then checked against its pane's minimum pixel height.
            var deltaPercent = 100f * change / availableHeight;
            var planned = PlotSettings.HeightPercent + deltaPercent;
            var otherPlanned = other.PlotSettings.HeightPercent - deltaPercent;
            var plannedPixels = planned * availableHeight / 100f;
            var otherPlannedPixels = otherPlanned * availableHeight / 100f;
            // The step is rejected whole if either pane would drop below its minimum pixel height
            // or to a non-positive percentage, so the two percentages always move together.
            if (plannedPixels < PlotSettings.MinHeightPixels)
            {
                return false;
            }
            if (otherPlannedPixels < other.PlotSettings.MinHeightPixels)
            {
                return false;
            }
            if (planned <= 0 || otherPlanned <= 0)
            {
                return false;
            }
            PlotSettings.HeightPercent = planned;
            other.PlotSettings.HeightPercent = otherPlanned;
            // A key frame is requested so every stage is rebuilt at the new sizes.
            _chart.NeedKeyFrame = true;
            return true;
        }

        /// <summary>
        /// Starts the ruler with both corners at the pointer. The foreground skips drawing until
        /// the pointer moves away from the anchor.
        /// </summary>
        public void ActivateRuler(Point lastCursorPoint)
        {
            InInteraction = true;
            _mode = ActiveMode.Ruler;
            _oldMove = lastCursorPoint;
            _rulerPoint = lastCursorPoint;
        }

        /// <summary>
        /// Appends deal markers and the highlighted deal's range and result label. It returns false
        /// without adding commands when deals are hidden, when there is no symbol or trade list, or
        /// when UpdateSettings has not yet created the label paint.
        /// </summary>
        public bool BuildTradesLayer(ref List<IRenderCommand> res, IRenderOptions? options)
        {
            var vm = _chart.ViewModel;
            if (!ProgramCore.ConfigManager.Chart.ShowDeals
                || vm?.Symbol is not { } symbol
                || vm.Trades is not { } trades
                || _dealPositonPnlPaint is null)
            {
                return false;
            }

            // Markers are at least 15 px wide even when bars are narrower.
            var pointSize = Math.Max(15, vm.TimeBarWidth);
            var radius = pointSize / 2;

            // The pane area minus the value axis strip. Drawing is clipped to it.
            var plotRect = new SKRect(Rect.Left, Rect.Top, ValueAxis.Rect.Left, Rect.Bottom);
            // The visibility test uses the pane rectangle grown by one marker size on each side.
            // Markers partly outside the clip are still drawn and still get a hit rectangle.
            var visibleRect = new SKRect(plotRect.Left - pointSize, plotRect.Top - pointSize,
                                     plotRect.Right + pointSize, plotRect.Bottom + pointSize);
            var currentRects = new Dictionary<Trade, SKRect>(128);

            // Half a bar width rounded to even, subtracted from the bar position to centre
            // markers. Example: width 7 gives 3.5, rounded to 4. Width 5 gives 2.5, rounded to 2.
            var safeCenterOffset = (int)Math.Round(vm.TimeBarWidth / 2f, MidpointRounding.ToEven);

            // Each SaveCommand is paired with the RestoreCommand at the end, so the clip applies
            // only to this layer.
            var saveState = SaveCommand.Add(res);
            ClipRectCommand.Add(res, plotRect);

            // Only the deal currently set on the view model gets a shaded range. InternalMouseUp
            // clears it again.
            var dealPosition = vm.Deal is null
                ? null
                : PrepareDealRange(vm.Deal);

            // Shades the deal range, from one bar before the open time to the close time and
            // between the open and close prices. The positive P&L fill is used when the sixth
            // tuple item reports a non-negative result, the negative fill otherwise.
            if (dealPosition is { Item1: { } firstDealTime, Item2: { } lastDealTime })
            {
                // Subtracting a bar width pulls the left edge back so the opening bar lies inside
                // the shading.
                var startX = _parent.TimeBar.DataToRect(firstDealTime, true) - vm.TimeBarWidth;
                var endX = _parent.TimeBar.DataToRect(lastDealTime, true);

                var openY = ValueAxis.DataToRect(dealPosition.Item3, IndicatorScaleType.Price, true);
                var targetY = ValueAxis.DataToRect(dealPosition.Item4, IndicatorScaleType.Price, true);

                var topY = Math.Min(openY, targetY);
                var bottomY = Math.Max(openY, targetY);

                var deltaRect = new SKRect(startX, topY, endX, bottomY);

                DrawRectCommand.Add(res, deltaRect, dealPosition.Item6 ? _pnlPositiveFillPaint! : _pnlNegativeFillPaint!);
            }

            // Iterates over an array copy of the trade collection. The ContainsKey guard skips
            // trades equal to one already placed, since Dictionary.Add would throw on a duplicate
            // key.
            foreach (var deal in trades.ToArray())
            {
                if (currentRects.ContainsKey(deal))
                {
                    continue;
                }

                // The trade time in milliseconds and the stored long price are both converted to
                // pixels. The price first goes through the symbol's GetRealPrice.
                var posX = _parent.TimeBar.DataToRect(DateTimeUtility.ConvertToMilliseconds(deal.CreateTime)!.Value, true) - safeCenterOffset;
                var posY = ValueAxis.DataToRect(symbol.GetRealPrice(deal.Price), IndicatorScaleType.Price, true);

                // Trades far outside the pane are skipped, so they neither draw nor register a hit
                // rectangle.
                if (!visibleRect.Contains(posX, posY))
                {
                    continue;
                }

                // The hit rectangle is a square of side twice the radius, centred on the marker,
                // and InternalHover tests against it.
                var targetRect = new SKRect(posX - radius, posY - radius, posX + radius, posY + radius);

                // Sell trades use one icon and every other side uses the other icon. Both are
                // drawn at the marker size.
                DrawSVGCommand.Add(res,
                    deal.Side == OrderSide.Sell ? _closeBidSvg : _openBidSvg,
                    posX, posY, pointSize, true, null);

                currentRects.Add(deal, targetRect);
            }

            // Draws the deal result label at the close time x. The range edges are clamped to the
            // pane so the label stays visible when prices run off-screen.
            if (dealPosition is { Item1: { } P1, Item2: { } P2 })
            {
                var openX = _parent.TimeBar.DataToRect(P2, true);
                var openY = ValueAxis.DataToRect(dealPosition.Item3, IndicatorScaleType.Price, true);
                var targetY = ValueAxis.DataToRect(dealPosition.Item4, IndicatorScaleType.Price, true);

                var topY = Math.Min(openY, targetY);
                // The clamp targets are truncated to whole pixels.
                if (topY < Rect.Top) topY = (int)Rect.Top;

                var bottomY = Math.Max(openY, targetY);
                if (bottomY > Rect.Bottom) bottomY = (int)Rect.Bottom;

                var dealPnlLabelW = DrawTextExtraGlyphCommand.MeasureText(dealPosition.Item5, _dealPositonPnlPaint!)
                    + 2 * ThemeSettings.Instance.Global.TextPaddingHeight;

                // Keeps the label left of the value axis. Example: a label 80 px wide at x 950
                // with the axis at 1000 is moved to x 920.
                if (dealPnlLabelW + openX > ValueAxis.Rect.Left)
                {
                    openX = (int)(ValueAxis.Rect.Left - dealPnlLabelW);
                }
                // Label height is the font cap height plus padding above and below.
                var dealPnlLabelH = _dealPositonPnlPaint!.FontMetrics.CapHeight + 2 * ThemeSettings.Instance.Global.TextPaddingHeight;
                // The label baseline sits above the range for a non-negative result and at the
                // range bottom otherwise. The background box extends one label height above the
                // baseline.
                var dealPnlLabelY = dealPosition.Item6 ? topY - dealPnlLabelH : (float)bottomY;
                DrawRectCommand.Add(res,
                    new SKRect((int)openX,
                               dealPnlLabelY - dealPnlLabelH,
                               openX + dealPnlLabelW,
                               dealPnlLabelY),
                    dealPosition.Item6 ? _bgPnlPositiveFillPaint! : _bgPnlNegativeFillPaint!);


                DrawTextExtraGlyphCommand.Add(res, dealPosition.Item5,
                    openX + ThemeSettings.Instance.Global.TextPaddingHeight,
                    dealPnlLabelY - ThemeSettings.Instance.Global.TextPaddingHeight,
                    _dealPositonPnlPaint!, false);
            }

            // Replaces the previous hit rectangles with those of the markers placed in this pass.
            _dealPaintRects = currentRects;
            RestoreCommand.Add(res, saveState);
            return true;
        }




        /// <summary>
        /// Returns true without further work until a symbol is loaded. The ruler toggle on the
        /// chart can switch between Cross and Ruler in either direction; entering Ruler this way
        /// anchors at the current pointer.
        /// </summary>
        public override bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
        {
            var vm = _chart.ViewModel;
            if (vm == null || vm.Symbol == null)
            {
                return true;
            }

            if (_chart.RulerState && _mode == ActiveMode.Cross)
            {
                InInteraction = true;
                _mode = ActiveMode.Ruler;
                _oldMove = pos.Position;
            }
            else if (!_chart.RulerState && _mode == ActiveMode.Ruler)
            {
                InInteraction = false;
                _mode = ActiveMode.Cross;
            }

            // Stored before any branch so the draft preview in the foreground follows the pointer
            // in every mode.
            _lastCursorPointCustomPlot = pos.Position;

            // In Draw mode only the foreground is refreshed. Points are placed on mouse down.
            if (_mode == ActiveMode.Draw)
            {
                _chart.NeedCalculateForeground = true;
                return true;
            }

            // Panning. The total horizontal offset since the anchor, added to the pixel shift
            // captured at drag start, is split by the time bar into a time shift and a leftover
            // pixel shift.
            if (_mode == ActiveMode.Drag)
            {
                var timeBar = GetTimeBar();
                var (shift, newPixelShift) = timeBar.SplitShift(_forMove + (long)Math.Round(pos.Position.X - _oldMove.X,
                    MidpointRounding.AwayFromZero));
                // The time shift is applied negated to the snapshot time, and the leftover becomes
                // the new pixel shift.
                vm.LastVisibleTime = timeBar.ShiftTime(_oldTime, -shift);
                timeBar.SetPixelShift(newPixelShift, true);

                // With a manually scaled value axis, the vertical offset is converted to data
                // units and added to both snapshot bounds. The range keeps its width and only
                // slides. Which pair of bounds moves depends on Indicators[0]'s scale type.
                if (ValueAxis.IsManual && Indicators.Count > 0)
                {
                    var scale = Indicators[0].ScaleType;
                    var delta = ValueAxis.ScalarToData((int)(pos.Position.Y - _oldMove.Y), scale);
                    switch (scale)
                    {
                        case IndicatorScaleType.Price:
                            ValueAxis.MinPrice = _offsetMin + delta;
                            ValueAxis.MaxPrice = _offsetMax + delta;
                            ValueAxis.CalculateWidth();
                            break;

                        case IndicatorScaleType.Volume:
                            ValueAxis.MinVolume = _offsetMin + delta;
                            ValueAxis.MaxVolume = _offsetMax + delta;
                            ValueAxis.CalculateWidth();
                            break;

                        case IndicatorScaleType.Custom:
                            ValueAxis.MinCustom = _offsetMin + delta;
                            ValueAxis.MaxCustom = _offsetMax + delta;
                            ValueAxis.CalculateWidth();
                            break;
                    }
                }

                // Panning changes every layer, so a full key frame is requested.
                _chart.NeedKeyFrame = true;

                return true;
            }

            // Reached in Cross and Ruler modes and by other modes not handled above. It keeps the
            // moving ruler corner on the pointer.
            _rulerPoint = pos.Position;

            // The ruler is painted in the foreground only, so nothing else is rebuilt.
            if (_mode == ActiveMode.Ruler)
            {
                _chart.NeedCalculateForeground = true;
                return true;
            }
            return base.OnMouseMove(modifiers, pos);
        }

        /// <summary>
        /// Zooms the shared time bar. The optional x is passed on as the anchor.
        /// </summary>
        internal void ChangePointWidth(int direction, int? anchorX = null)
        {
            _parent.TimeBar.ChangeDataSize(direction, anchorX);
        }

        /// <summary>
        /// Recomputes the axis range, then the sub-area rectangles.
        /// </summary>
        internal void ReCalculateAxis()
        {
            ValueAxis.ReCalculateAxis();
            OnUpdateBounds();
        }

        /// <summary>
        /// Exposes the current interaction mode to other chart components.
        /// </summary>
        internal ActiveMode GetMode() => _mode;

        /// <summary>
        /// Draws the crosshair for the pane under the pointer. The vertical line is snapped to the
        /// centre of the bar under the pointer and spans the full bounds. The horizontal line, the
        /// value label, the percent label and the time label are drawn only when the pointer is
        /// inside this pane.
        /// </summary>
        internal void ShowCross(SKCanvas skCanvas, Point lastPosition)
        {
            if (_crossTextPaint == null)
            {
                return;
            }

            var timeBar = GetTimeBar();
            // Converting x to a time and back to the bar centre snaps the vertical line to whole
            // bars.
            var offsetByX = timeBar.RectToData((int)lastPosition.X);

            var horLeft = timeBar.DataToRectCenter(offsetByX, true);

            var fullRect = GetFullBounds();
            var horCenter = (int)lastPosition.Y;
            var horRight = (int)_parent.TimeBar.Rect.Width;

            // Drawn before the containment test, so the vertical line spans this pane even when
            // the pointer is in another one.
            skCanvas.DrawLine(horLeft, fullRect.Top, horLeft, fullRect.Bottom, _crossPaint);

            // Pointer outside this pane: only the vertical line is shown, and the function returns
            // without drawing the time label.
            if (!Rect.Contains((float)lastPosition.X, (float)lastPosition.Y))
            {
                return;
            }

            skCanvas.DrawLine(fullRect.Left, horCenter, horRight, horCenter, _crossPaint);
            var scalePrice = ValueAxis.ShowCross(skCanvas, horCenter);

            // Percent distance of the cursor price from the last close. Both must be positive,
            // which also avoids a division by zero.
            if (scalePrice > 0 && _chart.Options?.LastKline?.ClosePrice is { } closePrice and > 0)
            {
                // Worked example: close 100 and cursor 101.234 give 1.234 × 10000 / 100 = 123.4.
                // This rounds to 123, and dividing by 100 shows 1.23%.
                var deltaPercent = Math.Round((scalePrice - closePrice) * 10_000m / closePrice, MidpointRounding.ToEven) / 100m;
                var deltaText = string.Create(CultureInfo.InvariantCulture, $"{deltaPercent}%");

                var height = 2 + _crossTextPaint.FontMetrics.CapHeight;
                var width = 2 + TextBlobCache.MeasureText(deltaText, _crossTextPaint);

                // The label goes above the horizontal line if there is room, else below it. It
                // goes right of the vertical line if it fits before the axis, else to its left.
                // When neither position fits, -999 marks the label as skipped.
                var top = horCenter - fullRect.Top > height ? horCenter - height - 4 :
                    fullRect.Bottom - horCenter > height ? horCenter + 2 : -999;
                var left = ValueAxis.Rect.Left - horLeft > width ? horLeft + 8 :
                    horLeft - fullRect.Left >= width ? horLeft - width - 8 : -999;
                if (left != -999 && top != -999)
                {
                    skCanvas.DrawText(deltaText, left, top + height, _crossTextPaint);
                }
            }
            // The time label is drawn last so it sits above the lines.
            timeBar.ShowCross(skCanvas, horLeft, offsetByX);
        }

        /// <summary>
        /// Draws a crosshair at a time and value supplied from outside this pane, and only in Cross
        /// mode. A value of decimal.MinValue means no horizontal line. The time is floored to the
        /// current timeframe so the line lands on a bar.
        /// </summary>
        internal void ShowSyncCross(SKCanvas canvas, long time, decimal value)
        {
            var viewModel = _chart.ViewModel;
            if (viewModel == null)
            {
                return;
            }

            if (_mode != ActiveMode.Cross)
            {
                return;
            }

            // The value is converted with Indicators[0]'s scale type, so this pane must have at
            // least one indicator.
            var needToBuildHorizontal = value != decimal.MinValue;

            var fullRect = GetFullBounds();

            var horLineTime = KlineIntervalTypeUtility.FloorTime(viewModel.TimeFrame, time);
            var horLineValue = needToBuildHorizontal
                ? ValueAxis.DataToRect(value, Indicators[0].ScaleType, true)
                : -1;
            var verLineTime = _parent.TimeBar.DataToRectCenter(horLineTime, false);
            var verLen = (int)ValueAxis.Rect.Left;

            // The vertical line and time label appear only when the bar's centre x falls between 0
            // and the left edge of the value axis.
            if (verLineTime >= 0 && verLineTime < verLen)
            {
                canvas.DrawLine(verLineTime, fullRect.Top, verLineTime, fullRect.Bottom, _crossPaint!);
                _parent.TimeBar.ShowCross(canvas, verLineTime, horLineTime);
            }

            // The horizontal line and value label appear only when the value maps inside the pane
            // vertically.
            if (horLineValue >= fullRect.Top && horLineValue <= fullRect.Bottom && needToBuildHorizontal)
            {
                canvas.DrawLine(fullRect.Left, horLineValue, verLen, horLineValue, _crossPaint!);
                ValueAxis.ShowCross(canvas, horLineValue);
            }
        }


        /// <summary>
        /// Обновляет кисти и настройки отрисовки панели.
        /// </summary>
        internal void UpdateSettings()
        {
            // Rebuilds every paint from the current theme and font size, after letting each
            // indicator and the axis update theirs. Line widths are divided by the chart scale.
            // For example, scale 2 turns a width of 1 into 0.5.
            if (_chart.ViewModel == null)
            {
                return;
            }

            foreach (var bar in Indicators)
            {
                bar.UpdateSettings();
            }

            ValueAxis?.UpdateSettings();
            // Fill drawn over an order label's hit rectangle while the pointer is over it.
            _fillLimitOrderHoverPaint = RenderInfo.GetFillPaint(_chart.ViewModel,
                ThemeSettings.Instance.Global.HoveredControlButtonBackgroundColor, false);

            _gridPaint = RenderInfo.GetDrawSkPaint(_chart.ViewModel, ThemeSettings.Instance.Global.GridColor,
                ThemeSettings.Instance.Global.GridWidth / _chart.Scale, 0, true,
                new DashStyleModel(ThemeSettings.Instance.Global.GridStyle));
            _sessionStartLinePaint = RenderInfo.GetDrawSkPaint(_chart.ViewModel, ThemeSettings.Instance.Global.SessionStartLineColor, 1 / _chart.Scale, 0, true);
            _rulerPaint = RenderInfo.GetDrawSkPaint(_chart.ViewModel, ThemeSettings.Instance.Global.RulerColor, 1 / _chart.Scale, 0, true);
            _rulerFillPaint = RenderInfo.GetFillPaint(_chart.ViewModel, ThemeSettings.Instance.Global.RulerColor, false);
            // Translucent ruler fill: the ruler colour at alpha 50, used for the range bands on
            // both axes and the ruler rectangle.
            _rulerSubFillPaint = RenderInfo.GetFillPaint(_chart.ViewModel, Color.FromArgb(50, ThemeSettings.Instance.Global.RulerColor.Red, ThemeSettings.Instance.Global.RulerColor.Green, ThemeSettings.Instance.Global.RulerColor.Blue), false);
            _crossPaint = RenderInfo.GetDrawSkPaint(_chart.ViewModel, ThemeSettings.Instance.Axis.CrossColor,
                ThemeSettings.Instance.Global.CrossWidth / _chart.Scale, 0,
                false, new DashStyleModel(ThemeSettings.Instance.Global.CrossStyle));

            _drawTextPaint = RenderInfo.GetTextSkPaint(_chart.ViewModel, ThemeSettings.Instance.Global.ForeColor, ProgramCore.ConfigManager.General.AppFontSize.GetValueOrDefault(10), _chart.ViewModel.NormalTypeFace, _chart.ViewModel.NormalTypeFaceFamilyName);
            _longLoHTextPaint = RenderInfo.GetTextSkPaint(_chart.ViewModel, ThemeSettings.Instance.Trading.ForeLimitColor, ProgramCore.ConfigManager.General.AppFontSize.GetValueOrDefault(10), _chart.ViewModel.NormalTypeFace, _chart.ViewModel.NormalTypeFaceFamilyName);
            // These two alpha-128 fills are not used as label backgrounds. BuildHorizontalLines
            // passes them as the tint of the volume icon drawn after each order label group.
            _shortLoHFillPaint = RenderInfo.GetFillPaint(_chart.ViewModel, new SKColor(
                ThemeSettings.Instance.Trading.ForeLimitColor.Red,
                ThemeSettings.Instance.Trading.ForeLimitColor.Green,
                ThemeSettings.Instance.Trading.ForeLimitColor.Blue,
                128),
                false);
            _shortLoHTextPaint = RenderInfo.GetTextSkPaint(_chart.ViewModel, ThemeSettings.Instance.Trading.ForeStrategicColor, ProgramCore.ConfigManager.General.AppFontSize.GetValueOrDefault(10), _chart.ViewModel.NormalTypeFace, _chart.ViewModel.NormalTypeFaceFamilyName);
            _longLoHFillPaint = RenderInfo.GetFillPaint(_chart.ViewModel, new SKColor(
                ThemeSettings.Instance.Trading.ForeStrategicColor.Red,
                ThemeSettings.Instance.Trading.ForeStrategicColor.Green,
                ThemeSettings.Instance.Trading.ForeStrategicColor.Blue,
                128),
                false);
            _crossTextPaint = RenderInfo.GetTextSkPaint(_chart.ViewModel, ThemeSettings.Instance.Axis.CrossTextColor, ProgramCore.ConfigManager.General.AppFontSize.GetValueOrDefault(10), _chart.ViewModel.NormalTypeFace, _chart.ViewModel.NormalTypeFaceFamilyName);
            _positionSplitPaint = RenderInfo.GetTextSkPaint(_chart.ViewModel, ThemeSettings.Instance.Trading.ForePositionColor, ProgramCore.ConfigManager.General.AppFontSize.GetValueOrDefault(10), _chart.ViewModel.NormalTypeFace, _chart.ViewModel.NormalTypeFaceFamilyName);
            _dealPositonPnlPaint = RenderInfo.GetTextSkPaint(_chart.ViewModel, ThemeSettings.Instance.Trading.ForePositionColor2, ProgramCore.ConfigManager.General.AppFontSize.GetValueOrDefault(10), _chart.ViewModel.NormalTypeFace, _chart.ViewModel.NormalTypeFaceFamilyName);
            _rulerShadowPaint = RenderInfo.GetTextSkPaint(_chart.ViewModel, ThemeSettings.Instance.Global.RulerTextColor, ProgramCore.ConfigManager.General.AppFontSize.GetValueOrDefault(10), _chart.ViewModel.NormalTypeFace, _chart.ViewModel.NormalTypeFaceFamilyName);
            _fBackMinPnLShadowPaint = RenderInfo.GetDrawSkPaint(_chart.ViewModel, ThemeSettings.Instance.Trading.BackPositionNegativeColor, 1 / _chart.Scale, 0, true, new DashStyleModel(DashStyle.Dash));
            _fBackMaxPnLShadowPaint = RenderInfo.GetDrawSkPaint(_chart.ViewModel, ThemeSettings.Instance.Trading.BackPositionPositiveColor, 1 / _chart.Scale, 0, true, new DashStyleModel(DashStyle.Dash));
            _backDealPositionNegativeFillPaint = RenderInfo.GetFillPaint(_chart.ViewModel, ThemeSettings.Instance.Trading.BackPositionNegativeColor, false);
            _backDealPositionPositiveFillPaint = RenderInfo.GetFillPaint(_chart.ViewModel, ThemeSettings.Instance.Trading.BackPositionPositiveColor, false);
            BackTextPaint = RenderInfo.GetTextSkPaint(_chart.ViewModel, ThemeSettings.Instance.Global.BackColor, ProgramCore.ConfigManager.General.AppFontSize.GetValueOrDefault(10), _chart.ViewModel.NormalTypeFace, _chart.ViewModel.NormalTypeFaceFamilyName);
            // Antialiasing is turned off on the cross paint after it is created.
            _crossPaint.IsAntialias = false;
            _shortLoFillPaint = RenderInfo.GetFillPaint(_chart.ViewModel, ThemeSettings.Instance.Trading.ShortLimitOrderColor, false);
            _longLoFillPaint = RenderInfo.GetFillPaint(_chart.ViewModel, ThemeSettings.Instance.Trading.LongLimitOrderColor, false);
            _stoFillPaint = RenderInfo.GetFillPaint(_chart.ViewModel, ThemeSettings.Instance.Trading.StopOrderColor, false);
            _stlFillPaint = RenderInfo.GetFillPaint(_chart.ViewModel, ThemeSettings.Instance.Trading.SLOrderColor, false);
            _tplFillPaint = RenderInfo.GetFillPaint(_chart.ViewModel, ThemeSettings.Instance.Trading.TPOrderColor, false);
            _shortLoBorderPaint = RenderInfo.GetDrawSkPaint(_chart.ViewModel, ThemeSettings.Instance.Trading.ShortLimitOrderColor, 1 / _chart.Scale, 0, true, new DashStyleModel(DashStyle.Dash));
            _longLoBorderPaint = RenderInfo.GetDrawSkPaint(_chart.ViewModel, ThemeSettings.Instance.Trading.LongLimitOrderColor, 1 / _chart.Scale, 0, true, new DashStyleModel(DashStyle.Dash));
            _stoBorderPaint = RenderInfo.GetDrawSkPaint(_chart.ViewModel, ThemeSettings.Instance.Trading.StopOrderColor, 1 / _chart.Scale, 0, true, new DashStyleModel(DashStyle.Dash));
            _stlBorderPaint = RenderInfo.GetDrawSkPaint(_chart.ViewModel, ThemeSettings.Instance.Trading.SLOrderColor, 1 / _chart.Scale, 0, true, new DashStyleModel(DashStyle.Dash));
            _tplBorderPaint = RenderInfo.GetDrawSkPaint(_chart.ViewModel, ThemeSettings.Instance.Trading.TPOrderColor, 1 / _chart.Scale, 0, true, new DashStyleModel(DashStyle.Dash));
            var backPnlPositiveColor = ThemeSettings.Instance.Trading.BackPnlPositiveColor;
            var backPnlNegativeColor = ThemeSettings.Instance.Trading.BackPnlNegativeColor;
            // The alpha-75 fills shade the deal range in BuildTradesLayer. The opaque alpha-255
            // pair below fills the result label box.
            _pnlPositiveFillPaint = RenderInfo.GetFillPaint(_chart.ViewModel, new SKColor(
                backPnlPositiveColor.Red,
                backPnlPositiveColor.Green,
                backPnlPositiveColor.Blue,
                75),
                false);
            _pnlNegativeFillPaint = RenderInfo.GetFillPaint(_chart.ViewModel, new SKColor(
                backPnlNegativeColor.Red,
                backPnlNegativeColor.Green,
                backPnlNegativeColor.Blue,
                75),
                false);
            _bgPnlPositiveFillPaint = RenderInfo.GetFillPaint(_chart.ViewModel, new SKColor(
                backPnlPositiveColor.Red,
                backPnlPositiveColor.Green,
                backPnlPositiveColor.Blue,
                255),
                false);
            _bgPnlNegativeFillPaint = RenderInfo.GetFillPaint(_chart.ViewModel, new SKColor(
                backPnlNegativeColor.Red,
                backPnlNegativeColor.Green,
                backPnlNegativeColor.Blue,
                255),
                false);
        }

        /// <summary>
        /// The time bar is owned by the parent and shared by all panes.
        /// </summary>
        internal TimeBarArea GetTimeBar() => _parent.TimeBar;

        /// <summary>
        /// Needs ChartRenderOptions, because the order and position data come from it. Level
        /// backgrounds are appended first, then the position and order lines, so the lines draw
        /// over the levels.
        /// </summary>
        internal void BuildLevelsLayer(ref List<IRenderCommand> res, IRenderOptions? options)
        {
            if (options is not ChartRenderOptions barOptions)
            {
                return;
            }
            // Iterates a copy of the list, so level refreshes that rebuild the list are not seen
            // mid-loop.
            var levelInteractions = InteractiveElements.TryGetValue(OrderInteractions.Area, out var existing) ? existing.ToList() : new List<IMouseInteractionObject>();
            foreach (var levelElement in levelInteractions)
            {
                if (levelElement is LevelElement lBar)
                {
                    lBar.RenderBackground(ref res, options);
                }
            }
            BuildHorizontalLines(ref res, barOptions);
        }

        /// <summary>
        /// Stacks indicator label rows from the top margin of the pane, clipped to the pane. Each
        /// indicator advances yPos by reference, and the final y is returned truncated to an int.
        /// </summary>
        internal int DrawLabels(ref List<IRenderCommand> res, IRenderOptions? options)
        {
            var yPos = Rect.Top + ThemeSettings.Instance.Global.ControlButtonMarginY;
            var state = SaveCommand.Add(res);
            ClipRectCommand.Add(res, Rect);
            foreach (var bar in LabelsOnly)
            {
                // Label-only indicators get the top rows. The second loop skips them, because they
                // are also present in Indicators.
                bar.DrawLabelsWithMoveButtons(ref res, ref yPos, _isMouseOver);
            }

            foreach (var bar in Indicators)
            {
                if (!bar.LabelsOnly)
                {
                    bar.DrawLabelsWithMoveButtons(ref res, ref yPos, _isMouseOver);
                }
            }
            RestoreCommand.Add(res, state);
            return (int)yPos;

        }

        /// <summary>
        /// Rebuilds the drawing wrappers for the current symbol while leaving level elements in the
        /// shared Area list. Wrappers are new objects each time, so the selection is carried over
        /// by matching sources. Afterwards the drawings are flagged for update.
        /// </summary>
        internal void RefreshDrawings()
        {
            var vm = _chart.ViewModel;
            // Creates the Area list on first use, because levels and drawings share it.
            if (!(InteractiveElements.TryGetValue(OrderInteractions.Area, out var levelInteractions)))
            {
                levelInteractions = new List<IMouseInteractionObject>();
                InteractiveElements.Add(OrderInteractions.Area, levelInteractions);
            }

            // Only drawing wrappers are removed. A copy drives the loop because the list is
            // modified inside it.
            foreach (var interaction in levelInteractions.Where(x => x is ChartDrawingObject).ToList())
            {
                levelInteractions.Remove(interaction);
            }

            // Without a view model the drawings are simply cleared.
            if (vm == null)
            {
                return;
            }

            // Without a symbol the list is left without drawings and an update is still flagged.
            var symbol = vm.Symbol;
            if (symbol == null)
            {
                _chart.NeedUpdateDrawings = true;
                return;
            }

            // The selection to restore. A drawing just created by this chart overrides it below,
            // so it comes up selected.
            var selectedDrawing = _chart.SelectedDrawing;

            foreach (var eDrawing in symbol.VDrawings)
            {
                var drawingObject = ChartDrawingObject.CreateDrawingObject(eDrawing, this);
                if (_chart.LastCreatedDrawing == eDrawing)
                {
                    selectedDrawing = drawingObject;
                }

                levelInteractions.Add(drawingObject);
            }

            // Selects every new wrapper whose source equals the selected one. If none match, the
            // old selection is deselected, and the chart is left with nothing selected.
            if (selectedDrawing is ChartDrawingObject selectedChartDrawing)
            {
                var selectionKept = false;
                foreach (var interactionObject in levelInteractions)
                {
                    if (interactionObject is not ChartDrawingObject chartDrawingObject)
                    {
                        continue;
                    }

                    if (chartDrawingObject.Source.Equals(selectedChartDrawing.Source))
                    {
                        SetSelectedDrawing(chartDrawingObject, true);
                        selectionKept = true;
                    }
                }

                if (!selectionKept)
                {
                    SetSelectedDrawing(selectedChartDrawing, false);
                }
            }

            _chart.NeedUpdateDrawings = true;
        }

        /// <summary>
        /// Same rebuild as RefreshDrawings, for price level elements. Any exception is logged as a
        /// chart error instead of being thrown to the caller.
        /// </summary>
        internal void RefreshPriceLevels()
        {
            try
            {
                var vm = _chart.ViewModel;
                if (!(InteractiveElements.TryGetValue(OrderInteractions.Area, out var levelInteractions)))
                {
                    levelInteractions = new List<IMouseInteractionObject>();
                    InteractiveElements.Add(OrderInteractions.Area, levelInteractions);
                }

                // Only level elements are removed, so drawings in the shared list stay in place.
                foreach (var interaction in levelInteractions.Where(x => x is LevelElement).ToList())
                {
                    levelInteractions.Remove(interaction);
                }

                if (vm == null)
                {
                    return;
                }

                var symbol = vm.Symbol;
                if (symbol == null)
                {
                    _chart.NeedUpdateLevels = true;
                    return;
                }

                var selectedDrawing = _chart.SelectedDrawing;
                
                // Iterates an array copy of the level snapshot.
                foreach (var priceLevel in symbol.PriceLevels.GetLevelsSnapshot().ToArray())
                {
                    // Levels that are not repeatable, are activated, and are of the SpeedBreakout
                    // or Ratio type get no element on the chart. Every other level does.
                    var isHoverable = priceLevel is
                    {
                        IsRepeatable: false,
                        IsActivated: true,
                        Type: PriceLevelType.SpeedBreakout or PriceLevelType.Ratio
                    };

                    if (!isHoverable)
                    {
                        var levelElement = LevelElement.Create(priceLevel, this);
                        // A level just created by this chart becomes the selection to restore.
                        if (_chart.LastCreatedLevel == priceLevel)
                        {
                            selectedDrawing = levelElement;
                        }

                        levelInteractions.Add(levelElement);
                    }
                }

                // Matching is by source equality, because every element is new after the rebuild.
                if (selectedDrawing is LevelElement selectedLevelDrawing)
                {
                    var selectionKept = false;
                    foreach (var interactionObject in levelInteractions)
                    {
                        if (interactionObject is not LevelElement levelElement)
                        {
                            continue;
                        }

                        if (levelElement.Source.Equals(selectedLevelDrawing.Source))
                        {
                            SetSelectedDrawing(levelElement, true);
                            selectionKept = true;
                        }
                    }

                    if (!selectionKept)
                    {
                        SetSelectedDrawing(selectedLevelDrawing, false);
                    }
                }

                _chart.NeedUpdateLevels = true;
            }
            catch (Exception e)
            {
                // Errors are reported through the log manager.
                ProgramCore.LogManager.Logging(AppNotification.ChartError, e);
            }
        }

        /// <summary>
        /// The argument is not read. The method only flags drawings and the foreground for update.
        /// </summary>
        internal void UpdateDrawing(VDrawingObject eDrawing)
        {
            _chart.NeedUpdateDrawings = true;
            _chart.NeedCalculateForeground = true;
        }

        /// <summary>
        /// The argument is not read. The method only flags levels and the foreground for update.
        /// </summary>
        internal void UpdateLevel(PriceLevel level)
        {
            _chart.NeedUpdateLevels = true;
            _chart.NeedCalculateForeground = true;
        }

        /// <summary>
        /// Appends the backgrounds of drawing objects only. Level elements in the same list are
        /// rendered by BuildLevelsLayer.
        /// </summary>
        internal void BuildChartDrawings(ref List<IRenderCommand> res, IRenderOptions? options)
        {
            var interactions = InteractiveElements.TryGetValue(OrderInteractions.Area, out var levelInteractions)
                ? levelInteractions
                : new List<IMouseInteractionObject>();
            if (interactions.Count == 0)
            {
                return;
            }
            foreach (var interaction in interactions)
            {
                if (interaction is ChartDrawingObject drawing)
                {
                    drawing.RenderBackground(ref res, options);
                }
            }
        }

        /// <summary>
        /// Leaves any drawing or level mode: it clears the draft objects, returns to Cross, resets
        /// the chart's draw flags and requests a button update.
        /// </summary>
        internal void DisableDrawMode()
        {
            _hotkeyDrawMode = false;
            DrawElement = null;
            DrawLevel = null;
            _mode = ActiveMode.Cross;
            _chart.DrawAlert = false;
            _chart.DrawObject = null;
            _chart.NeedUpdateButtons = true;
        }

        /// <summary>
        /// Enters Draw mode for a drawing type. With toggle set, calling it while already in Draw
        /// mode turns drawing off, whichever type is active. The type is saved as the last used
        /// line drawing type in the chart configuration.
        /// </summary>
        internal void StartDraw(VDrawingObjectType type, bool toggle = false)
        {
            _hotkeyDrawMode = false;
            // The type is not compared, so a toggle from another drawing type also leaves draw
            // mode.
            if (_mode == ActiveMode.Draw && toggle)
            {
                DisableDrawMode();
                return;
            }

            _mode = ActiveMode.Draw;
            _chart.DrawAlert = false;
            _chart.DrawObject = type;
            _chart.NeedUpdateButtons = true;

            // Saved in the configuration so later sessions can reuse it.
            ProgramCore.ConfigManager.Chart.LastLineDrawingType = type;

            // The returned object is not stored here.
            ChartDrawingObject.CreateDrawingObject(type, this);
        }

        /// <summary>
        /// Magnet search. It scans the bars between minDate and maxDate, one time bar step at a
        /// time, and collects the low, first open, last close and high. Of these it returns the one
        /// whose screen y lies closest to y and strictly within MagnetRange, together with its bar
        /// time. If no bar is found or none is close enough, it returns (-1, -1).
        /// </summary>
        internal (long date, decimal rate) GetNeatestPrice(long minDate, long maxDate, int y)
        {
            // Callers detect the no-result case by a rate of -1 or a date of -1.
            if (_chart.ViewModel is not { } vm)
            {
                return new(-1, -1);
            }

            var near = decimal.MinusOne;
            var nearDate = -1L;
            var timeBar = GetTimeBar();

            var minPrice = decimal.MaxValue;
            var maxPrice = decimal.MinValue;

            var openPrice = decimal.MinusOne;
            var closePrice = decimal.MinusOne;

            var openTime = -1L;
            var minTime = -1L;
            var maxTime = -1L;
            var closeTime = -1L;

            // Both bounds are inclusive, and ShiftTime by one moves to the next bar slot.
            while (minDate <= maxDate)
            {
                var pos = vm.Klines.GetOnDate(minDate);
                // Empty slots, and lookups that return a different bar, are skipped.
                if (pos == null || (pos.StartTime != minDate))
                {
                    minDate = timeBar.ShiftTime(minDate, 1);
                    continue;
                }

                if (pos.LowPrice < minPrice)
                {
                    minPrice = pos.LowPrice;
                    minTime = pos.StartTime;
                }

                if (pos.HighPrice > maxPrice)
                {
                    maxPrice = pos.HighPrice;
                    maxTime = pos.StartTime;
                }

                closePrice = pos.ClosePrice;
                closeTime = pos.StartTime;

                // -1 marks that no open price has been taken yet, so the open comes from the first
                // bar found. The close is overwritten on every bar, so it ends as the last bar's
                // close.
                if (openPrice == decimal.MinusOne)
                {
                    openPrice = pos.OpenPrice;
                    openTime = pos.StartTime;
                }

                minDate = timeBar.ShiftTime(minDate, 1);
            }

            // openTime is set only after at least one bar was read, so the candidate arrays are
            // never built from sentinel values.
            if (openTime != -1)
            {
                var prices = new[] { minPrice, openPrice, closePrice, maxPrice };
                var dates = new[] { minTime, openTime, closeTime, maxTime };
                var ys = new[]
                {
                    ValueAxis.DataToRect(minPrice, IndicatorScaleType.Price, true),
                    ValueAxis.DataToRect(openPrice, IndicatorScaleType.Price, true),
                    ValueAxis.DataToRect(closePrice, IndicatorScaleType.Price, true),
                    ValueAxis.DataToRect(maxPrice, IndicatorScaleType.Price, true)
                };
                // The strict less-than keeps the first of two equally distant candidates, in the
                // order low, open, close, high.
                var distance = double.MaxValue;

                for (var i = 0; i < ys.Length; i++)
                {
                    var dlt = Math.Abs(ys[i] - y);

                    // Example: cursor y 200 and candidate ys 250, 190, 205, 120 give distances 50,
                    // 10, 5, 80. The close at 5 px wins, and the high at 80 is out of range
                    // anyway.
                    if (dlt < MagnetRange)
                    {
                        if (dlt < distance)
                        {
                            distance = dlt;
                            near = prices[i];
                            nearDate = dates[i];
                        }
                    }
                }
            }

            // A price may be found without a date only if none qualifies, since both are assigned
            // together.
            return (nearDate, near);
        }

        /// <summary>
        /// Enters level placement mode. The chart's DrawObject is cleared and DrawAlert is set,
        /// which is how the hotkey logic tells this mode apart from drawing modes.
        /// </summary>
        internal void StartDrawLevel(bool toggle = false)
        {
            _hotkeyDrawMode = false;
            if (_mode == ActiveMode.DrawLevel && toggle)
            {
                DisableDrawMode();
                return;
            }

            // Set before LevelElement.Create, so the mode is already DrawLevel when the element is
            // created.
            _mode = ActiveMode.DrawLevel;
            _chart.DrawAlert = true;
            _chart.DrawObject = null;
            _chart.NeedUpdateButtons = true;
            LevelElement.Create(this);
        }

        /// <summary>
        /// Press-and-hold drawing. A null type stands for level placement. On release, draw mode
        /// ends only if this hotkey mode is still active for the same type. A repeated press for
        /// the active type is ignored.
        /// </summary>
        internal void SetDrawingHotkeyState(VDrawingObjectType? type, bool pressed)
        {
            // Release handling: a release for a different type than the active one does nothing.
            if (!pressed)
            {
                if (_hotkeyDrawMode && _chart.DrawObject == type)
                {
                    DisableDrawMode();
                }
                return;
            }
            // Repeated press, such as key auto-repeat: the draft in progress is kept.
            if (_hotkeyDrawMode && _chart.DrawObject == type)
            {
                return;
            }
            // Clears any previous mode first, so switching keys does not leave a stale draft.
            DisableDrawMode();
            if (type == null)
            {
                StartDrawLevel();
            }
            else
            {
                StartDraw(type.Value);
            }
            // Set after StartDraw or StartDrawLevel, because both reset it to false.
            _hotkeyDrawMode = true;
        }

        /// <summary>
        /// Keeps at most one selected object. A different previously selected object is deselected
        /// first. When isSelected is false, the chart's selection becomes null even if another
        /// object had been selected.
        /// </summary>
        internal void SetSelectedDrawing(ISelectedObject selectedDrawing, bool isSelected = true)
        {
            if (_chart.SelectedDrawing != selectedDrawing
                && _chart.SelectedDrawing != null)
            {
                _chart.SelectedDrawing.IsSelected = false;
            }

            selectedDrawing.IsSelected = isSelected;
            _chart.SelectedDrawing = isSelected ? selectedDrawing : null;
        }

        /// <summary>
        /// Converts the pointer to the time, price or volume shown in labels. Whichever of price
        /// and volume does not apply to the pane's first scale type is set to decimal.MinValue.
        /// With no indicators the scale type falls back to the enum default.
        /// </summary>
        internal void UpdateCross(double pointX, double pointY)
        {
            var vm = _chart.ViewModel;
            if (vm == null)
            {
                return;
            }

            // The time under the pointer comes from the shared time bar.
            var offsetByX = GetTimeBar().RectToData((int)pointX);

            var indicatorScale = Indicators.Count > 0 ? Indicators[0].ScaleType : default;
            if (indicatorScale == IndicatorScaleType.Price)
            {
                var offsetByYScale = ValueAxis.RectToData((float)pointY, IndicatorScaleType.Price);

                vm.CurrentPrice = offsetByYScale;
                vm.CurrentVolume = decimal.MinValue;
            }
            else if (indicatorScale == IndicatorScaleType.Volume)
            {
                var volumeScale = ValueAxis.RectToData((float)pointY, IndicatorScaleType.Volume);

                vm.CurrentPrice = decimal.MinValue;
                vm.CurrentVolume = volumeScale;
            }
            else
            {
                vm.CurrentPrice = decimal.MinValue;
                vm.CurrentVolume = decimal.MinValue;
            }

            // Labels are rebuilt only when the pointer crosses into another bar.
            if (vm.CurrentTime != offsetByX)
            {
                _chart.NeedUpdateLabels = true;
            }

            vm.CurrentTime = offsetByX;

            // Also marks the pointer as over this pane, in case the enter event was not seen.
            if (!_isMouseOver)
            {
                _isMouseOver = true;
            }
        }

        /// <summary>
        /// Reports whether the chart's last pointer position lies on any order label hit rectangle
        /// from the last levels build.
        /// </summary>
        internal bool OrderSelected()
        {
            if (_orderPaintRects == null)
            {
                return false;
            }
            foreach (var (_, rect) in _orderPaintRects)
            {
                if (rect.Contains((float)_chart.LastCursorPoint.X, (float)_chart.LastCursorPoint.Y))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clears the hover flag used by the label buttons.
        /// </summary>
        protected override bool InternalLeave(KeyModifiers modifiers, PointerPoint pos)
        {
            _isMouseOver = false;
            return base.InternalLeave(modifiers, pos);
        }

        /// <summary>
        /// Returns false until a view model exists. If the pointer re-enters during a drag, every
        /// drag snapshot is re-taken, so the pan continues from the entry point without a jump.
        /// </summary>
        protected override bool InternalEnter(KeyModifiers modifiers, PointerPoint pos)
        {
            var viewModel = _chart.ViewModel;
            if (viewModel == null)
            {
                return false;
            }

            // The snapshots match those taken on mouse down and depend on Indicators[0]'s scale
            // type.
            if (_mode == ActiveMode.Drag)
            {
                _oldMove = pos.Position;
                _oldTime = viewModel.GetLastVisibleTime();
                _forMove = GetTimeBar().PixelShift;

                var indicatorScale = Indicators.Count > 0 ? Indicators[0].ScaleType : default;
                if (indicatorScale == IndicatorScaleType.Price)
                {
                    _offsetMin = ValueAxis.MinPrice;
                    _offsetMax = ValueAxis.MaxPrice;
                }
                else if (indicatorScale == IndicatorScaleType.Volume)
                {
                    _offsetMin = ValueAxis.MinVolume;
                    _offsetMax = ValueAxis.MaxVolume;
                }
                else if (indicatorScale == IndicatorScaleType.Custom)
                {
                    _offsetMin = ValueAxis.MinCustom;
                    _offsetMax = ValueAxis.MaxCustom;
                }
            }

            _isMouseOver = true;

            return base.InternalEnter(modifiers, pos);
        }

        /// <summary>
        /// Nothing is handled until the view model has loaded at least one bar.
        /// </summary>
        protected override bool InternalMouseDown(KeyModifiers modifiers, PointerPoint pos)
        {
            var viewModel = _chart.ViewModel;
            var symbol = viewModel?.Symbol;
            if (viewModel == null || viewModel.Klines.LastDate <= 0)
            {
                return false;
            }

            var pointerProperties = pos.Properties;

            // Left button: add a point to the draft drawing, place the draft level, or start
            // panning.
            if (pointerProperties.IsLeftButtonPressed)
            {
                // A point is added only when a draft exists and a symbol is loaded. Otherwise the
                // click falls through to the drag branch.
                if (_mode == ActiveMode.Draw && DrawElement != null && symbol != null)
                {
                    var timeBar = GetTimeBar();
                    var offsetByX = timeBar.RectToData((int)pos.Position.X);

                    // With the magnet on, the time and price are replaced by the nearest candle
                    // extreme when one lies within range. The price falls back to the pointer
                    // value, and the time stays on the pointer bar when no date is found.
                    if (viewModel.UseMagnet)
                    {
                        var (minDate, maxDate) = _parent.TimeBar.RectToDataRange((int)pos.Position.X);
                        var (date, rate) = GetNeatestPrice(minDate, maxDate, (int)pos.Position.Y);
                        var offsetByYScale = rate == decimal.MinusOne
                            ? ValueAxis.RectToData((int)pos.Position.Y, IndicatorScaleType.Price)
                            : rate;
                        if (date != -1)
                        {
                            offsetByX = date;
                        }

                        // Prices are stored as long values via GetLongPrice, using the symbol's
                        // tick size count.
                        DrawElement.SetPoint(new ChartDrawingPoint
                        {
                            Date = offsetByX,
                            TimeFrame = viewModel.TimeFrame,
                            Price = symbol.GetLongPrice(offsetByYScale)
                        }, symbol.TickSizeCount);
                    }
                    else
                    {
                        var offsetByYScale = ValueAxis.RectToData((int)pos.Position.Y, IndicatorScaleType.Price);
                        DrawElement.SetPoint(new ChartDrawingPoint
                        {
                            Date = offsetByX,
                            TimeFrame = viewModel.TimeFrame,
                            Price = symbol.GetLongPrice(offsetByYScale)
                        }, symbol.TickSizeCount);
                    }

                    // When the drawing has all its points, it is committed and the draft is
                    // cleared.
                    if (DrawElement.CompleteCreation())
                    {
                        // Horizontal lines and rays become price levels instead of drawings.
                        // LastCreatedLevel makes the next RefreshPriceLevels select the new level.
                        var createdByButton = DrawElement is HorLineElement or HorRayElement;
                        if (createdByButton)
                        {
                            var priceLevel = CreatePriceLevelByDrawElement(DrawElement.Source, symbol);
                            _chart.LastCreatedLevel = priceLevel;
                            symbol.PriceLevels.Add(priceLevel, false, false);
                        }
                        else
                        {
                            _chart.LastCreatedDrawing = DrawElement.Source;
                            symbol.VDrawings.Add(DrawElement.Source, null);
                        }
                        DrawElement = null;
                    }
                    return true;
                }
                else if (_mode == ActiveMode.DrawLevel && DrawLevel != null && symbol != null)
                {
                    var timeBar = GetTimeBar();
                    var offsetByX = timeBar.RectToData((int)pos.Position.X);

                    if (viewModel.UseMagnet)
                    {
                        var (minDate, maxDate) = _parent.TimeBar.RectToDataRange((int)pos.Position.X);
                        var (date, rate) = GetNeatestPrice(minDate, maxDate, (int)pos.Position.Y);
                        var offsetByYScale = rate == decimal.MinusOne
                            ? ValueAxis.RectToData((int)pos.Position.Y, IndicatorScaleType.Price)
                            : rate;
                        if (date != -1)
                        {
                            offsetByX = date;
                        }

                        DrawLevel.SetPoint(new ChartDrawingPoint
                        {
                            Date = offsetByX,
                            TimeFrame = viewModel.TimeFrame,
                            Price = symbol.GetLongPrice(offsetByYScale)
                        }, symbol.TickSizeCount);
                    }
                    else
                    {
                        var offsetByYScale = ValueAxis.RectToData((int)pos.Position.Y, IndicatorScaleType.Price);
                        DrawLevel.SetPoint(new ChartDrawingPoint
                        {
                            Date = offsetByX,
                            TimeFrame = viewModel.TimeFrame,
                            Price = symbol.GetLongPrice(offsetByYScale)
                        }, symbol.TickSizeCount);
                    }

                    // The level is submitted without awaiting, and the draft is cleared at once.
                    symbol.PriceLevels.AddNewLevelAsync(DrawLevel.Source);
                    DrawLevel = null;
                    return true;
                }
                else
                {
                    // Every other left click starts a pan, including a click in a draw mode with
                    // no draft. The drag snapshots are taken here and used by OnMouseMove.
                    InInteraction = true;
                    _mode = ActiveMode.Drag;
                    _oldMove = pos.Position;
                    _oldTime = viewModel.GetLastVisibleTime();
                    _forMove = GetTimeBar().PixelShift;

                    var indicatorScale = Indicators.Count > 0 ? Indicators[0].ScaleType : default;
                    if (indicatorScale == IndicatorScaleType.Price)
                    {
                        _offsetMin = ValueAxis.MinPrice;
                        _offsetMax = ValueAxis.MaxPrice;
                    }
                    else if (indicatorScale == IndicatorScaleType.Volume)
                    {
                        _offsetMin = ValueAxis.MinVolume;
                        _offsetMax = ValueAxis.MaxVolume;
                    }
                    else if (indicatorScale == IndicatorScaleType.Custom)
                    {
                        _offsetMin = ValueAxis.MinCustom;
                        _offsetMax = ValueAxis.MaxCustom;
                    }
                    return true;
                }
            }

            // A right click while drawing or placing a level cancels it through the view model.
            if (pointerProperties.IsRightButtonPressed && _mode is (ActiveMode.Draw or ActiveMode.DrawLevel))
            {
                viewModel.CancelDraw();
                return true;
            }

            // The middle button starts the ruler at the click point.
            if (pointerProperties.IsMiddleButtonPressed)
            {
                ActivateRuler(pos.Position);
                return true;
            }

            // A right click outside the value axis opens the context menu. It is built and shown
            // in a later UI thread callback, and the click is reported handled at once.
            if (!ValueAxis.Rect.Contains((float)pos.Position.X, (float)pos.Position.Y)
                && UserControlUtility.IsRightButtonClicked(pos, modifiers))
            {
                Dispatcher.UIThread.Post(() =>
                {
                    var window = CreateContextMenu();
                    viewModel.ShowContextMenu(window, pos.Position);
                });
                return true;
            }

            return base.InternalMouseDown(modifiers, pos);
        }

        /// <summary>
        /// Releasing any button clears the highlighted deal and flags the trades layer for update.
        /// If no draft is pending, a hotkey draw mode starts the next draft of the same kind.
        /// Otherwise draw mode ends, which also returns a drag or ruler to Cross.
        /// </summary>
        protected override bool InternalMouseUp(KeyModifiers modifiers, PointerPoint pos)
        {
            var vm = _chart.ViewModel;
            if (vm != null && vm.Deal != null)
            {
                vm.Deal = null;
                _chart.NeedUpdateTrades = true;
            }
            if (DrawElement == null && DrawLevel == null)
            {
                if (_hotkeyDrawMode && _mode == ActiveMode.DrawLevel)
                {
                    LevelElement.Create(this);
                }
                else if (_hotkeyDrawMode && _mode == ActiveMode.Draw && _chart.DrawObject is { } element)
                {
                    ChartDrawingObject.CreateDrawingObject(element, this);
                }
                else
                {
                    DisableDrawMode();
                }
            }
            // Interaction ends on every release, whichever branch ran.
            InInteraction = false;
            return base.InternalMouseUp(modifiers, pos);
        }

        /// <summary>
        /// A double click restores the default chart scale.
        /// </summary>
        protected override bool InternalDouble(KeyModifiers modifiers, PointerPoint pos)
        {
            _chart.ResetScale();
            return base.InternalDouble(modifiers, pos);
        }

        /// <summary>
        /// Middle layer. On key frames, or when the pane holds an exclusive indicator, the whole
        /// pane is cleared. Otherwise, when the last bar is visible, only the area from the
        /// previous bar's x to the right edge is cleared. Grid lines and session lines are drawn
        /// only inside the cleared area.
        /// </summary>
        protected override void InternalBuildMiddle(ref List<IRenderCommand> res, IRenderOptions? options)
        {
            var vm = _chart.ViewModel;
            var rect = GetFullBounds();
            if (vm == null || options is not ChartRenderOptions plotOptions || rect.IsEmpty)
            {
                return;
            }

            // A pane with an exclusive indicator is always cleared in full.
            var exclusiveKeyFrame = plotOptions.IsKeyFrame || PlotSettings.ContainsExclusive;
            float firstSegmentLeft = rect.Left;
            if (exclusiveKeyFrame)
            {
                // Clearing to transparent lets the background layer show through.
                ClearRectCommand.Add(res, rect, SKColors.Transparent);
            }
            else if (plotOptions.LastKline is { } lastKline && vm.ActualLastVisibleTime >= lastKline.StartTime)
            {
                // Partial refresh. The loop steps back in time from the last bar until the x
                // position changes, so times that share the last bar's pixel are cleared as well.
                var timeBar = GetTimeBar();
                var firstSegmentEnd = lastKline.StartTime;
                var firstSegmentEndX = timeBar.DataToRect(lastKline.StartTime, false);
                var clearX = firstSegmentEndX;
                while (clearX == firstSegmentEndX)
                {
                    firstSegmentEnd = timeBar.ShiftTime(firstSegmentEnd, -1);
                    clearX = timeBar.DataToRect(firstSegmentEnd, false);
                }

                firstSegmentLeft = clearX;
                ClearRectCommand.Add(res, new SKRect(clearX, Rect.Top, Rect.Right, Rect.Bottom), SKColors.Transparent);
            }
            else
            {
                // With the last bar off-screen, nothing is cleared. Setting the segment start to
                // the right edge also suppresses the session lines below.
                firstSegmentLeft = rect.Right;
            }
            
            // The fallback paint is used only if UpdateSettings has not run, and its width is not
            // divided by the chart scale.
            if (plotOptions.DrawGrid)
            {
                _gridPaint ??= RenderInfo.GetDrawSkPaint(_chart.ViewModel, ThemeSettings.Instance.Global.GridColor,
                    ThemeSettings.Instance.Global.GridWidth, 0, true, new DashStyleModel(ThemeSettings.Instance.Global.GridStyle));

                if (exclusiveKeyFrame)
                {
                    // Ключевой кадр должен перекрывать все, что собрали индикаторы с других позиций.
                    foreach (var line in _parent.TimeBar.Labels)
                    {
                        var x = line.Key;
                        DrawLineCommand.Add(res, new SKPoint(x, rect.Top),
                            new SKPoint(x, rect.Bottom), _gridPaint, true);
                    }
                }
                else
                {
                    // Non-key frames redraw only the vertical grid lines at or right of the
                    // cleared x, repeating the same step-back search as above.
                    var labels = _parent.TimeBar.Labels;
                    if (plotOptions.LastKline is { } lastKline && vm.ActualLastVisibleTime >= lastKline.StartTime)
                    {
                        var timeBar = GetTimeBar();

                        var firstSegmentEnd = lastKline.StartTime;
                        var firstSegmentEndX = timeBar.DataToRect(lastKline.StartTime, false);
                        var clearX = firstSegmentEndX;
                        while (clearX == firstSegmentEndX)
                        {
                            firstSegmentEnd = timeBar.ShiftTime(firstSegmentEnd, -1);
                            clearX = timeBar.DataToRect(firstSegmentEnd, false);
                        }

                        foreach (var line in labels.Where(line => line.Key >= clearX))
                        {
                            var x = line.Key;
                            DrawLineCommand.Add(res, new SKPoint(x, rect.Top),
                                new SKPoint(x, rect.Bottom), _gridPaint, true);
                        }
                    }
                }
            }

            // Session start lines are drawn only when enabled, when all gaps are collapsed, in the
            // mode where IsPropMode is true, and below the daily timeframe.
            if (ProgramCore.ConfigManager.Chart.ShowSessionStartLine
                && _parent.TimeBar.CollapseAllGaps
                && ChartViewModelNew.IsPropMode
                && vm.TimeFrame < KlineIntervalType.OneDay)
            {
                _sessionStartLinePaint ??= RenderInfo.GetDrawSkPaint(_chart.ViewModel, ThemeSettings.Instance.Global.SessionStartLineColor,
                        1 / _chart.Scale, 0, true);
                foreach (var kline in plotOptions.Klines)
                {
                    // Only lines inside the cleared segment are drawn, so they match the area just
                    // cleared.
                    if (kline != null
                        && _parent.TimeBar.TryGetSessionStartX(kline.StartTime, out var sessionX)
                        && sessionX >= firstSegmentLeft
                        && sessionX < rect.Right)
                    {
                        DrawLineCommand.Add(res, new SKPoint(sessionX, rect.Top),
                            new SKPoint(sessionX, rect.Bottom), _sessionStartLinePaint, true);
                    }
                }
            }
            // The base class appends the sub-areas' middle layers after this pane's clear and
            // grid.
            base.InternalBuildMiddle(ref res, options);
        }

        /// <summary>
        /// Foreground painted straight onto the canvas every frame. It draws the draft drawing or
        /// level at the pointer, with the same magnet snapping as mouse down, then hovered or
        /// interacting objects. In Ruler mode with a stretched ruler it draws the ruler; otherwise
        /// it draws the order hover highlight and stops.
        /// </summary>
        protected override void InternalDrawForeground(SKCanvas canvas, IRenderOptions? options)
        {
            var vm = _chart.ViewModel;
            if (vm == null || options is not ChartRenderOptions || _rulerShadowPaint == null)
            {
                return;
            }

            var symbol = vm.Symbol;
            if (symbol == null)
            {
                return;
            }

            // The draft preview appears only while the pointer is in the chart area.
            if (_mode == ActiveMode.Draw && DrawElement != null && _chart.InArea)
            {
                var offsetByX = _parent.TimeBar.RectToData((int)_lastCursorPointCustomPlot.X);
                if (vm.UseMagnet)
                {
                    var (minDate, maxDate) = _parent.TimeBar.RectToDataRange((int)_lastCursorPointCustomPlot.X);
                    var (date, rate) = GetNeatestPrice(minDate, maxDate, (int)_lastCursorPointCustomPlot.Y);
                    var offsetByYScale = rate == decimal.MinusOne
                        ? ValueAxis.RectToData((int)_lastCursorPointCustomPlot.Y, IndicatorScaleType.Price)
                        : rate;
                    if (date != -1)
                    {
                        offsetByX = date;
                    }

                    DrawElement.RenderForeground(canvas, options, offsetByX, symbol.GetLongPrice(offsetByYScale));
                }
                else
                {
                    var offsetByYScale = ValueAxis.RectToData((int)_lastCursorPointCustomPlot.Y, IndicatorScaleType.Price);
                    DrawElement.RenderForeground(canvas, options, offsetByX, symbol.GetLongPrice(offsetByYScale));
                }
            }
            else if (_mode == ActiveMode.DrawLevel && DrawLevel != null && _chart.InArea)
            {
                var offsetByX = _parent.TimeBar.RectToData((int)_lastCursorPointCustomPlot.X);
                if (vm.UseMagnet)
                {
                    var (minDate, maxDate) = _parent.TimeBar.RectToDataRange((int)_lastCursorPointCustomPlot.X);
                    var (date, rate) = GetNeatestPrice(minDate, maxDate, (int)_lastCursorPointCustomPlot.Y);
                    var offsetByYScale = rate == decimal.MinusOne
                        ? ValueAxis.RectToData((int)_lastCursorPointCustomPlot.Y, IndicatorScaleType.Price)
                        : rate;
                    if (date != -1)
                    {
                        offsetByX = date;
                    }

                    DrawLevel.RenderForeground(canvas, options, offsetByX, symbol.GetLongPrice(offsetByYScale));
                }
                else
                {
                    var offsetByYScale = ValueAxis.RectToData((int)_lastCursorPointCustomPlot.Y, IndicatorScaleType.Price);
                    DrawLevel.RenderForeground(canvas, options, offsetByX, symbol.GetLongPrice(offsetByYScale));
                }
            }

            // Only the Area list holds drawings and levels. Border objects are skipped.
            foreach (var levelInteraction in InteractiveElements)
            {
                if (levelInteraction.Key != OrderInteractions.Area)
                {
                    continue;
                }
                foreach (var levelElement in levelInteraction.Value)
                {
                    // Only the last hovered object and objects being dragged get a foreground. The
                    // -1 arguments ask for no pointer-based preview.
                    if (levelElement is ChartDrawingObject drawing
                        && (ReferenceEquals(levelElement, _chart.LastHovered) || drawing.InInteraction))
                    {
                        drawing.RenderForeground(canvas, options, -1, -1);
                        continue;
                    }

                    if (levelElement is LevelElement level
                        && (ReferenceEquals(levelElement, _chart.LastHovered) || level.InInteraction))
                    {
                        level.RenderForeground(canvas, options, -1, -1);
                    }
                }
            }

            // When not in ruler mode, or the ruler has not been stretched yet, the hovered order
            // label's icon area is highlighted instead, and the ruler is not drawn.
            if (_mode != ActiveMode.Ruler || _oldMove.Y == _rulerPoint.Y && _oldMove.X == _rulerPoint.X)
            {
                if (_orderPaintRects != null)
                {
                    // Only the order currently held by OrderObject is checked, against the last
                    // pointer position.
                    var orderRect = OrderObject.Order is null || !_orderPaintRects.TryGetValue(OrderObject.Order, out var rect)
                        ? SKRect.Empty
                        : rect;
                    if (orderRect.Contains((float)_chart.LastCursorPoint.X, (float)_chart.LastCursorPoint.Y))
                    {
                        canvas.DrawRect(orderRect, _fillLimitOrderHoverPaint);
                    }
                }

                return;
            }

            // The ruler reads prices, so it needs a price-scale pane.
            if (Indicators.Count < 1 || Indicators[0].ScaleType != IndicatorScaleType.Price)
            {
                return;
            }

            var barArea = GetTimeBar();
            if (barArea == null)
            {
                return;
            }

            // The anchor corner is used as is. The moving corner is clamped to the pane vertically
            // and between the pane's left edge and the value axis horizontally.
            var rulerTop = (int)_oldMove.Y;
            var rulerBottom = (int)_rulerPoint.Y;
            if (rulerBottom < Rect.Top)
            {
                rulerBottom = (int)Rect.Top;
            }
            else if (rulerBottom > Rect.Bottom)
            {
                rulerBottom = (int)Rect.Bottom;
            }

            var rulerLeft = (int)_oldMove.X;
            var rulerRight = (int)_rulerPoint.X;
            if (rulerRight < Rect.Left)
            {
                rulerRight = (int)Rect.Left;
            }
            else if (rulerRight > ValueAxis.Rect.Left)
            {
                rulerRight = (int)ValueAxis.Rect.Left;
            }

            // The vertical span is converted to prices and the horizontal span to bar times.
            var topPrice = ValueAxis.RectToData(rulerTop, IndicatorScaleType.Price);
            var bottomPrice = ValueAxis.RectToData(rulerBottom, IndicatorScaleType.Price);

            var firstTime = barArea.RectToData(rulerLeft);
            var lastTime = barArea.RectToData(rulerRight);

            // A zero top price is replaced by 1 so the percentage below cannot divide by zero.
            topPrice = topPrice == 0 ? 1 : topPrice;
            // Worked example: top 200 and bottom 190 give -10 × 10000 / 200 = -500, which divided
            // by 100 shows "-5.00".
            var deltaText = (Math.Round(((bottomPrice - topPrice) * 10000) / topPrice, MidpointRounding.ToEven) / 100)
                .ToString("0.00", CultureInfo.InvariantCulture);

            var left = Math.Min(firstTime, lastTime);
            var right = Math.Max(firstTime, lastTime);

            // Volume across the ruler. With compressed time or a monthly timeframe it is summed
            // over the time range. Otherwise it counts bars from the left time for the slot
            // distance plus one, so both end bars are included.
            var loadMetric = barArea.IsTimeCompressed || vm.TimeFrame == KlineIntervalType.OneMonth
                ? vm.Klines.GetVolumeInRange(left, right)
                : vm.Klines.GetVolume(left, KlineIntervalTypeUtility.GetSlotDistance(vm.TimeFrame, left, right) + 1);

            // Range bands and labels are drawn on both axes.
            ValueAxis.RenderRange(canvas, rulerTop, rulerBottom, _rulerSubFillPaint!);
            ValueAxis.RenderLabel(canvas, topPrice, _rulerFillPaint!, _rulerShadowPaint, false);
            ValueAxis.RenderLabel(canvas, bottomPrice, _rulerFillPaint!, _rulerShadowPaint, false);

            barArea.RenderRange(canvas, rulerLeft, rulerRight, _rulerSubFillPaint!);
            // The time labels' returned x positions become the rectangle edges, and the left edge
            // is pulled back by one bar width.
            rulerLeft = barArea.RenderLabel(canvas, firstTime, _rulerFillPaint!, _rulerShadowPaint) - vm.TimeBarWidth;
            rulerRight = barArea.RenderLabel(canvas, lastTime, _rulerFillPaint!, _rulerShadowPaint);


            // The rectangle keeps the drag direction, so its width or height may be negative. The
            // direction checks below rely on that.
            var rulerRect = new SKRect(rulerLeft, rulerTop, rulerRight, rulerBottom);

            // Рендерим прямоугольник
            canvas.DrawRect(rulerRect, _rulerSubFillPaint!);

            // Рендерим пересекающиеся линии
            canvas.DrawLine(rulerRect.Left, rulerRect.MidY, rulerRect.Right, rulerRect.MidY, _rulerPaint!);
            canvas.DrawLine(rulerRect.MidX, rulerRect.Top, rulerRect.MidX, rulerRect.Bottom, _rulerPaint!);

            // Рендерим маркеры при достаточном прямоугольнике
            if (Math.Abs(rulerRect.Width) >= 5 && Math.Abs(rulerRect.Height) >= 5)
            {
                // Оси X
                canvas.Translate(rulerRight, rulerRect.MidY);
                // Chevrons point in the drag direction: right or left at the moving x edge, down
                // or up at the moving y edge. Each translate is undone immediately.
                canvas.DrawPath(rulerRight > rulerLeft ? _chevronRightPath : _chevronLeftPath, _rulerPaint!);
                canvas.Translate(-rulerRight, -rulerRect.MidY);

                // Оси Y
                canvas.Translate(rulerRect.MidX, rulerBottom);
                canvas.DrawPath(rulerBottom > rulerTop ? _chevronDownPath : _chevronUpPath, _rulerPaint!);
                canvas.Translate(-rulerRect.MidX, -rulerBottom);
            }

            // The volume part is shown only when a positive volume was found.
            var deltaVolumeText = loadMetric > 0
                ? $"{deltaText}%  V {vm.VolumeTextFormat(loadMetric)}"
                : deltaText + "%";
            var deltaWidth = TextBlobCache.MeasureText(deltaVolumeText, _rulerShadowPaint);
            var fCapHeight = _rulerShadowPaint.FontMetrics.CapHeight +
                             2 * ThemeSettings.Instance.Global.TextPaddingHeight;

            // The summary box goes above the ruler when it was dragged upward. When it was dragged
            // downward it goes below, and flips above if it would pass the pane bottom. An upward
            // box that would pass the pane top moves just inside the top edge.
            var fTop1 = Math.Min(rulerRect.Top, rulerRect.Bottom) - fCapHeight - 1;
            if (rulerBottom - rulerTop > 0)
            {
                fTop1 = Math.Max(rulerRect.Top, rulerRect.Bottom) + 1;
                if (fTop1 > Rect.Bottom)
                {
                    fTop1 = Math.Max(rulerRect.Bottom, rulerRect.Top) - fCapHeight - 1;
                }
            }
            else if (fTop1 < Rect.Top)
            {
                fTop1 = Math.Min(rulerRect.Top, rulerRect.Bottom) + 1;
            }

            var fTop2 = fTop1 + fCapHeight;
            // The box is centred on the ruler's middle x and held at least its half-width plus
            // padding from x = 0 and from the pane's right edge.
            var halfWidthText = deltaWidth / 2;
            var minimalPX = halfWidthText + ThemeSettings.Instance.Global.TextPaddingHeight;
            var fLeft = rulerRect.MidX;
            if (fLeft < minimalPX)
            {
                fLeft = minimalPX;
            }
            else if (Rect.Right - fLeft < minimalPX)
            {
                fLeft = (int)(Rect.Right - minimalPX);
            }

            canvas.DrawRect(new SKRect(fLeft - minimalPX, fTop1, fLeft + minimalPX, fTop2), _rulerFillPaint!);
            canvas.DrawText(deltaVolumeText, fLeft - halfWidthText, fTop2 - ThemeSettings.Instance.Global.TextPaddingHeight, _rulerShadowPaint);
        }

        /// <summary>
        /// Background layer. The pane is cleared with the global back colour when it holds the
        /// price indicator, and with the indicator back colour otherwise. Then come the watermark
        /// and the horizontal grid lines at the value axis label positions.
        /// </summary>
        protected override void InternalBuildBackground(ref List<IRenderCommand> res, IRenderOptions? options)
        {
            var viewModel = _chart.ViewModel;
            var rect = GetFullBounds();
            if (viewModel == null || options is not ChartRenderOptions plotOptions || rect.Height <= 0 || rect.Width <= 0)
            {
                return;
            }

            ClearRectCommand.Add(res, rect, Indicators.Exists(x => x is PriceIndicator)
                ? ThemeSettings.Instance.Global.BackColor
                : ThemeSettings.Instance.Indicators.BackColor);

            // The watermark appears only on the pane that holds the price indicator, centred on
            // the first indicator's bounds.
            if (plotOptions != null && plotOptions.Symbol != null && plotOptions.DrawWaterMark)
            {
                if (Indicators.Exists(x => x is PriceIndicator))
                {
                    var indicatorArea = Indicators[0].GetFullBounds();

                    // The font size is recomputed only when there is no cached paint, the title is
                    // blank, the title changed, or the width changed by more than half a pixel.
                    if (_fShadowTextPaint == null || string.IsNullOrWhiteSpace(plotOptions.Symbol.Title) || Math.Abs(indicatorArea.Width - _fWidth) > 0.5 || !plotOptions.Symbol.Title.Equals(_fTitle, StringComparison.Ordinal))
                    {
                        var title = plotOptions.Symbol.Title;
                        // Searches for a font size whose measured title width fits 85 percent of
                        // the area. For example, a 1000 px wide area allows 850 px. Each probe
                        // creates a new watermark paint to measure with.
                        var fontSize = WatermarkFontSize.Find(
                            indicatorArea.Width * 0.85,
                            size => DrawTextExtraGlyphCommand.MeasureText(title!, CreateWatermarkPaint(viewModel, size)),
                            out var textWidth);
                        _fShadowTextPaint = CreateWatermarkPaint(viewModel, fontSize);
                        _fLeft = indicatorArea.MidX - textWidth / 2f;
                        _fWidth = indicatorArea.Width;
                        _fTitle = plotOptions.Symbol.Title;
                    }

                    if (_fShadowTextPaint == null)
                    {
                        return;
                    }

                    var fCapHeight = _fShadowTextPaint.FontMetrics.CapHeight;
                    // The cap height is added to MidY, because text is drawn from its baseline and
                    // this centres the capitals vertically.
                    _fTop = indicatorArea.MidY + fCapHeight / 2f;

                    DrawTextExtraGlyphCommand.Add(res, plotOptions.Symbol.Title!, _fLeft, _fTop, _fShadowTextPaint, false);
                }
            }

            // Horizontal grid lines span the full bounds, including under the value axis.
            if (plotOptions.DrawGrid)
            {
                foreach (var line in ValueAxis.Labels)
                {
                    var y = line.Key;
                    DrawLineCommand.Add(res, new SKPoint(rect.Left, y),
                        new SKPoint(rect.Right, y), _gridPaint!, true);
                }
            }

            base.InternalBuildBackground(ref res, options);
        }

        /// <summary>
        /// Hit-test order: in a draw mode the pane itself, then order label icons, deal markers,
        /// interactive objects in dictionary order, indicators from last to first, other sub-areas,
        /// and finally the pane area left of the value axis.
        /// </summary>
        protected override IMouseInteractionObject? InternalHover(Point cursorLocation)
        {
            if (_chart.ViewModel == null)
            {
                return null;
            }

            // While drawing, the whole pane area left of the axis returns the pane, so clicks
            // reach InternalMouseDown instead of objects below.
            if (_mode is ActiveMode.Draw or ActiveMode.DrawLevel)
            {
                var upperRect = new SKRect(Rect.Left, Rect.Top, Rect.Right - _parent.CalcWidth,
                    Rect.Bottom);
                if (upperRect.Contains((float)cursorLocation.X, (float)cursorLocation.Y))
                {
                    return this;
                }
            }

            // Order hit rectangles are tested only while orders are shown. A match loads the order
            // into OrderObject.
            var ordersPaints = _orderPaintRects;
            if (ordersPaints != null && ProgramCore.ConfigManager.Chart.ShowOrders)
            {
                foreach (var hoveredTrade in ordersPaints)
                {
                    var tradeRect = hoveredTrade.Value;
                    if (tradeRect.Contains((float)cursorLocation.X, (float)cursorLocation.Y))
                    {
                        OrderObject.Order = hoveredTrade.Key;
                        return OrderObject;
                    }
                }
            }
            // Deal markers are tested only while deals are shown. A match loads the trade into
            // TradeObject.
            var dealPaints = _dealPaintRects;
            if (dealPaints != null && ProgramCore.ConfigManager.Chart.ShowDeals)
            {
                foreach (var hoveredTrade in dealPaints)
                {
                    if (hoveredTrade.Value.Contains((float)cursorLocation.X, (float)cursorLocation.Y))
                    {
                        TradeObject.Trade = hoveredTrade.Key;
                        return TradeObject;
                    }
                }
            }

            // Border objects, drawings and levels, tested only when they declare hover support.
            foreach (var area in InteractiveElements)
            {
                foreach (var areaObject in area.Value)
                {
                    if (areaObject.SupportsActions.HasAnyFlags(IMouseInteractionObject.HandledActions.Hover)
                        && areaObject.OnMouseHover(cursorLocation) is { } areaHovered)
                    {
                        return areaHovered;
                    }
                }

            }
            // Walked from the end, so label-only indicators appended last win over overlapping
            // ones.
            for (var i = Indicators.Count - 1; i >= 0; i--)
            {
                if (Indicators[i].OnMouseHover(cursorLocation) is { } indicatorHovered)
                {
                    return indicatorHovered;
                }

            }
            foreach (var subArea in SubAreas)
            {
                if (subArea.SupportsActions.HasAnyFlags(IMouseInteractionObject.HandledActions.Hover)
                    && subArea.OnMouseHover(cursorLocation) is { } subAreaHovered)
                {
                    return subAreaHovered;
                }
            }

            // Any remaining point left of the value axis belongs to the pane itself.
            var bottomRect = new SKRect(Rect.Left, Rect.Top, Rect.Right - _parent.CalcWidth, Rect.Bottom);
            if (bottomRect.Contains((float)cursorLocation.X, (float)cursorLocation.Y))
            {
                return this;
            }
            return base.InternalHover(cursorLocation);
        }

        /// <summary>
        /// Раскладывает вложенные области по границам панели.
        /// </summary>
        protected override void OnUpdateBounds()
        {
            // Lays out sub-areas inside the full bounds. The value axis takes a right strip as
            // wide as the parent's CalcWidth, and indicators take the width left of it.
            var rect = GetFullBounds();
            foreach (var subArea in SubAreas)
            {
                if (subArea == ValueAxis)
                {
                    subArea.SetRect(
                        new SKRect(rect.Right - _parent.CalcWidth, rect.Top, rect.Right,
                                   rect.Bottom));
                    subArea.UpdateBounds();
                }
                else if (subArea is IndicatorArea)
                {
                    subArea.SetRect(new SKRect(rect.Left, rect.Top, rect.Right - _parent.CalcWidth,
                                               rect.Bottom));
                    subArea.UpdateBounds();
                }
                else
                {
                    // Any other sub-area gets the full bounds.
                    subArea.SetRect(GetFullBounds());
                    subArea.UpdateBounds();
                }
            }

            base.OnUpdateBounds();
        }
        /// <summary>
        /// Keeps draw modes while a draft exists. Otherwise the pane falls back to Cross.
        /// </summary>
        protected override void InternalResetDragStates()
        {
            if (DrawElement != null || DrawLevel != null)
            {
                return;
            }

            _mode = ActiveMode.Cross;
        }

        /// <summary>
        /// Sort key for order label groups at one price, smallest first. Other types get 0, stop
        /// orders 2, stop losses 4, sell limit or market 6, buy limit or market 8, take profits 16.
        /// Example: a sell limit and a take profit at one price are laid out limit first, then take
        /// profit.
        /// </summary>
        private static int OrderTypeSortDelta(VisualOrder order)
        {
            var sideDelta = order.Side == OrderSide.Buy ? 1 : -1;
            return order.Type switch
            {
                OrderType.StopLimit or OrderType.StopMarket => 2,
                OrderType.StopLoss or OrderType.AppStopLoss => 4,
                OrderType.Market or OrderType.Limit => 7 + sideDelta,
                OrderType.TakeProfit or OrderType.AppTakeProfit => 16,
                _ => 0
            };
        }

        /// <summary>
        /// Builds the right-click menu. A submenu lists every timeframe, with a check icon on the
        /// current one. Items follow to clear drawings and indicators, and a remove-pane item
        /// appears only on non-main panes. The window event handlers are removed again in
        /// OnContextMenuHide.
        /// </summary>
        private ContextMenuWindow CreateContextMenu()
        {
            var root = new ContextMenuRoot { RootText = { Text = ProgramCore.Localizer["ChartChangeTimeFrameTitle"] } };
            var currentTimeFrame = _chart.ViewModel?.TimeFrame ?? KlineIntervalType.OneMinute;
            var controls = new List<Control> { root };
            // Each timeframe value is boxed into the item's Tag, and IntervalChange reads it back.
            // The label is looked up in the localizer by the enum's description.
            var intervalItems = EnumsNET.Enums.GetValues(typeof(KlineIntervalType), EnumMemberSelection.All)
                .Cast<object>()
                .Select(value => new ContextMenuItem
                {
                    ItemText = { Text = ProgramCore.Localizer[Braroro.Utils.EnumExtension.GetDescription((KlineIntervalType)value)] },
                    Tag = value,
                    IconPath =
                    {
                        Data = (KlineIntervalType)value == currentTimeFrame
                            ? PathsProvider.GetPath("check") as Geometry
                            : null
                    }
                })
                .ToList();
            // Every timeframe item shares one click handler.
            foreach (var item in intervalItems)
            {
                item.OnClick += IntervalChange;
            }
            root.Controls.AddRange(intervalItems);

            var clearDrawingsItem = new ContextMenuItem { ItemText = { Text = ProgramCore.Localizer["ClearDrawingsTitle"] } };
            clearDrawingsItem.OnClick += ClearOrders;
            controls.Add(clearDrawingsItem);

            var clearIndicatorsItem = new ContextMenuItem { ItemText = { Text = ProgramCore.Localizer["ClearIndicatorsTitle"] } };
            clearIndicatorsItem.OnClick += ClearIndicators;
            controls.Add(clearIndicatorsItem);

            // The main pane cannot be removed from the menu.
            if (!PlotSettings.IsMain)
            {
                var removePlotItem = new ContextMenuItem { ItemText = { Text = ProgramCore.Localizer["RemovePlotTitle"] } };
                removePlotItem.OnClick += RemovePlot;
                controls.Add(removePlotItem);
            }

            var window = new ContextMenuWindow(controls, _chart.ViewModel, null, false)
            {
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            // Subscribed per window and unsubscribed when the window hides.
            window.PointerEntered += OnContextMenuPointerEntered;
            window.OnHide += OnContextMenuHide;
            return window;
        }

        /// <summary>
        /// Marks the menu as open once the pointer enters it.
        /// </summary>
        private void OnContextMenuPointerEntered(object? sender, PointerEventArgs e)
        {
            if (sender is not ContextMenuWindow)
            {
                return;
            }
            _chart.IsConextMenuOpened = true;
        }

        /// <summary>
        /// Clears the open flag, detaches both handlers from the hidden window, and asks for a
        /// button refresh.
        /// </summary>
        private void OnContextMenuHide(object? sender, RoutedEventArgs e)
        {
            _chart.IsConextMenuOpened = false;
            if (sender is not ContextMenuWindow window)
            {
                return;
            }
            window.PointerEntered -= OnContextMenuPointerEntered;
            window.OnHide -= OnContextMenuHide;
            _chart.NeedUpdateButtons = true;
        }

        /// <summary>
        /// Draws the position line with its labels, then one line per order price with labels laid
        /// out left to right. Orders are aggregated by price, then by type and side, and the icon
        /// hit rectangles are rebuilt as it goes. It does nothing without a symbol or before
        /// UpdateSettings has created the text paints.
        /// </summary>
        private void BuildHorizontalLines(ref List<IRenderCommand> res, ChartRenderOptions options)
        {
            var symbol = options.Symbol;
            if (symbol == null || _positionSplitPaint == null)
            {
                return;
            }

            var traitPaint = _drawTextPaint;
            if (traitPaint == null)
            {
                return;
            }
            // Format string used for quantities when they are not shown in dollars.
            var stepFormat = symbol.StepSizeFormatSeparated;
            // Order groups keyed by long price. The capacity is the order count, the largest
            // number of distinct prices possible.
            var usesOrderType = new Dictionary<long, List<VisualOrder>>(options.Orders.Count);
            // Fixed left inset in pixels where position and order lines and their labels begin.
            var textOffset = 53;
            // Height of every label box.
            var fCapHeight = traitPaint.FontMetrics.CapHeight + 2 * ThemeSettings.Instance.Global.TextPaddingHeight;

            // The position line is drawn only when a position exists and showing it is enabled.
            if (options.HasPosition && ProgramCore.ConfigManager.Chart.ShowPosition)
            {
                var volumeLonghand = options.PositionVolume;
                var priceLonghand = options.PositionEntryPrice;
                var volumeHeader = string.Empty;
                // When both dollar settings are on, volume is shown as volume times entry price.
                // Below 10, up to two optional decimals are added, so small values keep precision.
                if (ProgramCore.ConfigManager.DOM.VolumeInDollars && ProgramCore.ConfigManager.DOM.OrdersInDollars)
                {
                    volumeLonghand *= priceLonghand;
                    var stepFormatC = NumericUtility.SeparatedThousandsFormat;
                    if (volumeLonghand < 10)
                    {
                        stepFormatC += NumericUtility.DecimalSeparator + "##";
                    }
                    volumeHeader = "$" + volumeLonghand.ToString(stepFormatC, NumericUtility.InvariantCultureInfo).Trim();
                }
                else
                {
                    volumeHeader = volumeLonghand.ToString(stepFormat, NumericUtility.InvariantCultureInfo).Trim();
                }


                // The entry price is converted to pixels. The line is nudged half a pixel up.
                var posPLY = ValueAxis.DataToRect(priceLonghand, IndicatorScaleType.Price, true);

                var labelX = Rect.Left + textOffset;
                var sideLabel = options.PositionLong ? "L" : "S";

                // Dashed line from the label start to the value axis, in the positive colour for a
                // long position and the negative colour for a short one.
                DrawLineCommand.Add(res,
                                    new SKPoint((int)Rect.Left + textOffset, posPLY - 0.5f),
                                    new SKPoint((int)ValueAxis.Rect.Left, posPLY - 0.5f),
                                    options.PositionLong ? _fBackMaxPnLShadowPaint! : _fBackMinPnLShadowPaint!, true);

                // Three adjoining labels follow: side letter, volume, P&L. Each is clipped to its
                // own box while the rounded box drawn inside is 8 px larger at the bottom and on
                // inner sides. Only the top outer corners of the row end up rounded.
                var labelWidth = TextBlobCache.MeasureText(sideLabel, _positionSplitPaint) + 2 * ThemeSettings.Instance.Global.TextPaddingHeight;

                var targetRect = new SKRect(labelX, posPLY - fCapHeight, labelX + labelWidth, posPLY);

                // Save, clip and restore for each label, so the clip does not leak into later
                // commands.
                var state = SaveCommand.Add(res);
                ClipRectCommand.Add(res, targetRect);
                DrawRoundRectCommand.Add(res,
                    new SKRect(targetRect.Left,
                        targetRect.Top, targetRect.Right + 8,
                        targetRect.Bottom + 8),
                    4, 4, options.PositionLong
                        ? _backDealPositionPositiveFillPaint!
                        : _backDealPositionNegativeFillPaint!);
                DrawTextCommand.Add(res, sideLabel, labelX + ThemeSettings.Instance.Global.TextPaddingHeight, posPLY - ThemeSettings.Instance.Global.TextPaddingHeight,
                    _positionSplitPaint, false);
                RestoreCommand.Add(res, state);
                // The next label starts 2 px after this one.
                labelX += labelWidth + 2;

                labelWidth = TextBlobCache.MeasureText(volumeHeader, _positionSplitPaint) + 2 * ThemeSettings.Instance.Global.TextPaddingHeight;

                targetRect = new SKRect(labelX, posPLY - fCapHeight, labelX + labelWidth, posPLY);

                state = SaveCommand.Add(res);
                ClipRectCommand.Add(res, targetRect);
                DrawRoundRectCommand.Add(res,
                    new SKRect(targetRect.Left - 8,
                        targetRect.Top, targetRect.Right + 8,
                        targetRect.Bottom + 8),
                    4, 4, options.PositionLong
                        ? _backDealPositionPositiveFillPaint!
                        : _backDealPositionNegativeFillPaint!);
                DrawTextCommand.Add(res, volumeHeader,
                    labelX + ThemeSettings.Instance.Global.TextPaddingHeight,
                    posPLY - ThemeSettings.Instance.Global.TextPaddingHeight, _positionSplitPaint, false);
                RestoreCommand.Add(res, state);

                // P&L text is formatted per the profit display setting. Its background is positive
                // only for a P&L above zero.
                var pnlDisplay = ProgramCore.ConfigManager.DOM.ProfitDisplay;
                var positionPnl = options.PositionPnl;
                var pnlText = ProfitDisplayTypeExtension.GetProfitText(pnlDisplay, positionPnl);

                labelX += labelWidth + 2;

                labelWidth = DrawTextExtraGlyphCommand.MeasureText(pnlText, _positionSplitPaint) + 2 * ThemeSettings.Instance.Global.TextPaddingHeight;

                targetRect = new SKRect(labelX, posPLY - fCapHeight, labelX + labelWidth, posPLY);

                state = SaveCommand.Add(res);
                ClipRectCommand.Add(res, targetRect);
                DrawRoundRectCommand.Add(res,
                    new SKRect(targetRect.Left - 8,
                        targetRect.Top, targetRect.Right,
                        targetRect.Bottom + 8),
                    4, 4, positionPnl > 0
                        ? _backDealPositionPositiveFillPaint!
                        : _backDealPositionNegativeFillPaint!);
                DrawTextExtraGlyphCommand.Add(res, pnlText,
                    labelX + ThemeSettings.Instance.Global.TextPaddingHeight,
                    posPLY - ThemeSettings.Instance.Global.TextPaddingHeight, _positionSplitPaint, false);
                RestoreCommand.Add(res, state);
            }

            // Aggregation. Limit types take Price and stop or trigger types take StopPrice. Other
            // types, and orders missing that price, stay at 0 and are skipped. Orders at the same
            // price with the same type and side merge into one VisualOrder holding the remaining
            // quantity. Example: buy limits of 5, with 2 executed, and 3 merge to quantity 6 with
            // two related orders.
            foreach (var entry in options.Orders)
            {
                long longPrice = 0;

                switch (entry.Type)
                {
                    case OrderType.Limit:
                        {
                            if (entry.Price != null)
                            {
                                longPrice = entry.Price.Value;
                            }

                            break;
                        }

                    case OrderType.StopMarket:
                    case OrderType.StopLimit:
                    case OrderType.StopLoss:
                    case OrderType.TakeProfit:
                    case OrderType.AppTakeProfit:
                    case OrderType.AppStopLoss:
                        {
                            if (entry.StopPrice != null)
                            {
                                longPrice = entry.StopPrice.Value;
                            }

                            break;
                        }

                    case OrderType.TriggerLimit:
                    case OrderType.TriggerMarket:
                        {
                            if (entry.StopPrice != null)
                            {
                                longPrice = entry.StopPrice.Value;
                            }

                            break;
                        }

                    case OrderType.LimitGTD:
                        {
                            if (entry.Price != null)
                            {
                                longPrice = entry.Price.Value;
                            }

                            break;
                        }
                }

                // A zero price means no drawable price for this order.
                if (longPrice == 0L)
                {
                    continue;
                }
                if (!usesOrderType.TryGetValue(longPrice, out var item))
                {
                    item = [];
                    usesOrderType.Add(longPrice, item);
                }

                // At most one VisualOrder per type and side exists at each price.
                var orderByOrder = item.Find(x => x.Type == entry.Type && x.Side == entry.Side);
                if (orderByOrder == null)
                {
                    // A new aggregate starts with this order's unexecuted quantity.
                    orderByOrder = new VisualOrder
                    {
                        Quantity = entry.Quantity - entry.ExecutedQuantity,
                        Type = entry.Type,
                        Side = entry.Side,
                    };
                    item.Add(orderByOrder);
                    orderByOrder.RelatedOrders.Add(entry);
                    continue;
                }

                orderByOrder.Quantity += entry.Quantity - entry.ExecutedQuantity;
                orderByOrder.RelatedOrders.Add(entry);
            }

            // Layout per price. The line is drawn once, in the border paint of the first group
            // after sorting. Each group's tokens are then placed left to right from the shared x,
            // fRectRight2.
            var orderRects = new Dictionary<VisualOrder, SKRect>();
            foreach (var group in usesOrderType)
            {
                // Group keys are long prices, so they are converted to real prices before being
                // mapped to pixels.
                var deltaOrderType = ValueAxis.DataToRect(symbol.GetRealPrice(group.Key), IndicatorScaleType.Price,
                    true);

                // Groups at the same price are ordered by OrderTypeSortDelta, which fixes the
                // left-to-right label order.
                var orderSortMethod =
                    from x in @group.Value
                    group x by OrderTypeSortDelta(x)
                    into gr
                    orderby gr.Key
                    select gr;
                var fRectRight2 = (int)Rect.Left + textOffset;
                // Only the first group draws the price line.
                var firstLimit = true;
                foreach (var groupedOrder in orderSortMethod)
                {
                    var orders = groupedOrder.ToArray();
                    if (orders.Length == 0) continue;
                    SKPaint? borderPaint;
                    SKPaint? borderFillPaint;
                    SKPaint? borderTextPaint;
                    SKPaint? borderBackPaint;

                    var limitOrderLabel = string.Empty;
                    var doubleStrategy = false;
                    const int Place = 0;
                    // Paints and the leading label come from the first aggregate of the group.
                    switch (orders[Place].Type)
                    {
                        // Good-till-date limit orders show the remaining time as hours:minutes,
                        // taken from the first related order of the first aggregate that has any.
                        // Example: 5 h 7 min left shows "05:07". Expired orders, and orders with
                        // 100 or more hours left, show no time.
                        case OrderType.LimitGTD:
                        {
                            var relatedOrder = orders.FirstOrDefault(x => x.RelatedOrders.Count > 0)?.RelatedOrders.First();
                            if (relatedOrder?.GoodTillTime is { } goodTillTime)
                            {
                                var remaining = goodTillTime - DateTime.UtcNow;
                                if (remaining <= TimeSpan.Zero)
                                {
                                    limitOrderLabel = string.Empty;
                                }
                                else
                                {
                                    var hours = (int)remaining.TotalHours;
                                    limitOrderLabel = hours < 100
                                        ? string.Create(CultureInfo.InvariantCulture, $"{hours:D2}:{remaining.Minutes:D2}")
                                        : string.Empty;
                                }
                            }
                            if (orders[Place].Side == OrderSide.Buy)
                            {
                                borderPaint = _longLoBorderPaint;
                                borderFillPaint = _longLoFillPaint;
                                borderTextPaint = _longLoHTextPaint;
                                borderBackPaint = _shortLoHFillPaint;
                            }
                            else
                            {
                                borderPaint = _shortLoBorderPaint;
                                borderFillPaint = _shortLoFillPaint;
                                borderTextPaint = _longLoHTextPaint;
                                borderBackPaint = _shortLoHFillPaint;
                            }
                            break;
                        }

                        // Trigger orders show an arrow by side, and their label token is drawn
                        // with the extra-glyph text command instead of the plain one.
                        case OrderType.TriggerLimit:
                        case OrderType.TriggerMarket:
                        {
                            var triggerSide = orders[Place].Side;

                            borderPaint = _stoBorderPaint;
                            borderFillPaint = _stoFillPaint;
                            borderTextPaint = _shortLoHTextPaint;
                            borderBackPaint = _longLoHFillPaint;
                            limitOrderLabel = triggerSide == OrderSide.Buy ? "T↑" : "T↓";
                            doubleStrategy = true;
                            break;
                        }

                        case OrderType.StopLoss:
                        case OrderType.AppStopLoss:
                            limitOrderLabel = "SL";
                            borderPaint = _stlBorderPaint;
                            borderFillPaint = _stlFillPaint;
                            borderTextPaint = _shortLoHTextPaint;
                            borderBackPaint = _longLoHFillPaint;
                            break;

                        case OrderType.TakeProfit:
                        case OrderType.AppTakeProfit:
                            limitOrderLabel = "TP";
                            borderPaint = _tplBorderPaint;
                            borderFillPaint = _tplFillPaint;
                            borderTextPaint = _shortLoHTextPaint;
                            borderBackPaint = _longLoHFillPaint;
                            break;

                        case OrderType.StopLimit or OrderType.StopMarket:
                            limitOrderLabel = "STOP";
                            borderPaint = _stoBorderPaint;
                            borderFillPaint = _stoFillPaint;
                            borderTextPaint = _shortLoHTextPaint;
                            borderBackPaint = _longLoHFillPaint;
                            break;

                        default:
                            if (orders[Place].Side == OrderSide.Buy)
                            {
                                borderPaint = _longLoBorderPaint;
                                borderFillPaint = _longLoFillPaint;
                                borderTextPaint = _longLoHTextPaint;
                                borderBackPaint = _shortLoHFillPaint;
                            }
                            else
                            {
                                borderPaint = _shortLoBorderPaint;
                                borderFillPaint = _shortLoFillPaint;
                                borderTextPaint = _longLoHTextPaint;
                                borderBackPaint = _shortLoHFillPaint;
                            }
                            break;
                    }
                    // A group is skipped when its text paint has not been created yet.
                    if (borderTextPaint == null) continue;
                    if (firstLimit)
                    {
                        DrawLineCommand.Add(res,
                            new SKPoint((int)Rect.Left + textOffset, deltaOrderType - 0.5f),
                            new SKPoint((int)ValueAxis.Rect.Left, deltaOrderType - 0.5f),
                            borderPaint!, true);
                        firstLimit = false;
                    }
                    // Up to three tokens: the label, "xN" when N orders were merged, and the total
                    // quantity when positive. Dollar mode multiplies by this price and adds
                    // decimals below 10, as for the position.
                    var quantityTotalGlobal = orders.Sum(o => o.Quantity);
                    var tokenByOrder = new List<string>(3);
                    var limitOrderPartToText = -1;
                    if (!string.IsNullOrWhiteSpace(limitOrderLabel))
                    {
                        tokenByOrder.Add(limitOrderLabel);
                        if (doubleStrategy)
                        {
                            limitOrderPartToText = tokenByOrder.Count - 1;
                        }
                    }

                    if (orders[Place].RelatedOrders.Count > 1)
                    {
                        tokenByOrder.Add($"x{orders[Place].RelatedOrders.Count}");
                    }
                    if (quantityTotalGlobal > 0)
                    {
                        if (ProgramCore.ConfigManager.DOM.VolumeInDollars && ProgramCore.ConfigManager.DOM.OrdersInDollars)
                        {
                            quantityTotalGlobal *= symbol.GetRealPrice(group.Key);
                            var stepFormatC = NumericUtility.SeparatedThousandsFormat;
                            if (quantityTotalGlobal < 10)
                            {
                                stepFormatC += NumericUtility.DecimalSeparator + "##";
                            }
                            tokenByOrder.Add("$ " + quantityTotalGlobal.ToString(stepFormatC, NumericUtility.InvariantCultureInfo).Trim());
                        }
                        else
                        {
                            tokenByOrder.Add(quantityTotalGlobal.ToString(stepFormat, NumericUtility.InvariantCultureInfo).Trim());
                        }
                    }
                    // Each token gets its own clipped box. The first token rounds its left side
                    // and the last token its right side, by the same 8 px overhang trick as the
                    // position labels.
                    for (var i = 0; i < tokenByOrder.Count; i++)
                    {
                        var isForeLabel = i == 0;
                        var isEndLabel = i == tokenByOrder.Count - 1;
                        // The last token is 10 px wider plus padding and is followed by the volume
                        // icon. The icon's fCapHeight-sized square, centred at the icon x, becomes
                        // this group's hit rectangle, keyed by the group's first aggregate.
                        if (i == tokenByOrder.Count - 1)
                        {
                            var tWidth = TextBlobCache.MeasureText(tokenByOrder[i], borderTextPaint) + 2 * ThemeSettings.Instance.Global.TextPaddingHeight;
                            var prepareRectText = new SKRect(fRectRight2, deltaOrderType - fCapHeight, fRectRight2 + ThemeSettings.Instance.Global.TextPaddingHeight + tWidth + 10, deltaOrderType);
                            var state = SaveCommand.Add(res);
                            ClipRectCommand.Add(res, prepareRectText);
                            DrawRoundRectCommand.Add(res,
                                new SKRect(isForeLabel ? prepareRectText.Left : prepareRectText.Left - 8,
                                    prepareRectText.Top, isEndLabel ? prepareRectText.Right : prepareRectText.Right + 8,
                                    prepareRectText.Bottom + 8),
                                4, 4, borderFillPaint!);
                            if (i == limitOrderPartToText)
                            {
                                DrawTextExtraGlyphCommand.Add(res, tokenByOrder[i], fRectRight2 + ThemeSettings.Instance.Global.TextPaddingHeight, deltaOrderType - ThemeSettings.Instance.Global.TextPaddingHeight,
                                    borderTextPaint, false);
                            }
                            else
                            {
                                DrawTextCommand.Add(res, tokenByOrder[i], fRectRight2 + ThemeSettings.Instance.Global.TextPaddingHeight, deltaOrderType - ThemeSettings.Instance.Global.TextPaddingHeight,
                                    borderTextPaint, false);
                            }
                            RestoreCommand.Add(res, state);
                            fRectRight2 += (int)tWidth;
                            // After the last token only 10 px plus 8 px of spacing are reserved
                            // for the icon before the next group.
                            tWidth = 10;

                            var pic = _volumeSvg.Picture;
                            if (pic is not null)
                            {
                                DrawSVGCommand.Add(res, _volumeSvg, fRectRight2 + 5,
                                    deltaOrderType - fCapHeight / 2, (int)pic.CullRect.Width,
                                    true, borderBackPaint);
                            }
                            // The hit square is centred 5 px right of the token end, where the
                            // icon is drawn.
                            var area = fCapHeight / 2;
                            orderRects.Add(orders[0], new SKRect(fRectRight2 + 5 - area, deltaOrderType - fCapHeight,
                                fRectRight2 + 5 + area, deltaOrderType));

                            fRectRight2 += (int)tWidth + 8;
                        }
                        else
                        {
                            // A middle token advances by its width plus 2 px plus padding.
                            var tWidth = TextBlobCache.MeasureText(tokenByOrder[i], borderTextPaint) + 2 * ThemeSettings.Instance.Global.TextPaddingHeight;
                            var prepareRectText = new SKRect(fRectRight2, deltaOrderType - fCapHeight, fRectRight2 + tWidth, deltaOrderType);
                            var state = SaveCommand.Add(res);
                            ClipRectCommand.Add(res, prepareRectText);
                            DrawRoundRectCommand.Add(res,
                                new SKRect(isForeLabel ? prepareRectText.Left : prepareRectText.Left - 8,
                                    prepareRectText.Top, isEndLabel ? prepareRectText.Right : prepareRectText.Right + 8,
                                    prepareRectText.Bottom + 8),
                                4, 4, borderFillPaint!);
                            if (i == limitOrderPartToText)
                            {
                                DrawTextExtraGlyphCommand.Add(res, tokenByOrder[i], fRectRight2 + ThemeSettings.Instance.Global.TextPaddingHeight, deltaOrderType - ThemeSettings.Instance.Global.TextPaddingHeight,
                                    borderTextPaint, false);
                            }
                            else
                            {
                                DrawTextCommand.Add(res, tokenByOrder[i], fRectRight2 + ThemeSettings.Instance.Global.TextPaddingHeight, deltaOrderType - ThemeSettings.Instance.Global.TextPaddingHeight,
                                    borderTextPaint, false);
                            }
                            RestoreCommand.Add(res, state);
                            fRectRight2 += (int)tWidth + 2 + ThemeSettings.Instance.Global.TextPaddingHeight;
                        }
                    }
                }


            }

            // Published at the end, so hover keeps using the previous rectangles until the new set
            // is complete.
            _orderPaintRects = orderRects;
        }

        /// <summary>
        /// Converts a finished horizontal line or ray into a simple chart-sourced price level. It
        /// takes the price, timeframe and style from the first point. A ray also keeps the first
        /// point's date as TimePoint.
        /// </summary>
        private PriceLevel CreatePriceLevelByDrawElement(VDrawingObject drawing, Symbol symbol)
        {
            var priceLevel = new PriceLevel(PriceLevelType.Simple, symbol.TickSizeCount)
            {
                SymbolName = symbol.Name,
                ExchangeType = symbol.Exchange,
                SymbolType = symbol.Type,
                PriceLong = drawing.Points[0].Price,
                Color = drawing.Color,
                Thick = drawing.Thick,
                DashStyle = drawing.DashStyle,
                TimeFrame = drawing.Points[0].TimeFrame,
                Source = PriceLevelSourceType.Chart
            };

            if (drawing.Type == VDrawingObjectType.HorRay)
            {
                priceLevel.TimePoint = drawing.Points[0].Date;
            }

            return priceLevel;
        }

        /// <summary>
        /// Handler for the clear-drawings menu item. It asks the view model to remove all drawings.
        /// </summary>
        private void ClearOrders(object? sender, RoutedEventArgs rea)
        {
            _chart.ViewModel?.ClearAllDrawings();
        }

        /// <summary>
        /// The boxed timeframe is read from the clicked item's Tag, and OneMinute is used if the
        /// sender or tag is not as expected.
        /// </summary>
        private void IntervalChange(object? sender, RoutedEventArgs e)
        {
            _chart.ViewModel?.ChangeTimeFrame((sender as ContextMenuItem)?.Tag as KlineIntervalType? ?? KlineIntervalType.OneMinute);
        }

        /// <summary>
        /// Removes this pane's settings from the layout and broadcasts it. The chart refresh is
        /// requested whether or not a view model exists.
        /// </summary>
        private void RemovePlot(object? sender, RoutedEventArgs e)
        {
            var vm = _chart.ViewModel;
            if (vm != null)
            {
                vm.Layout.Plots.Remove(PlotSettings);
                ProgramCore.BusService.SendMessage(vm, typeof(ChartViewModelNew), vm.Layout);
            }
            _chart.NeedRefreshPlots();
        }

        /// <summary>
        /// Удалить индикаторы графика.
        /// </summary>
        private void ClearIndicators(object? sender, RoutedEventArgs e)
        {
            // Delegates to the view model.
            _chart.ViewModel?.ClearIndicators();
        }

        /// <summary>
        /// Собирает временной и ценовой диапазон сделки и подпись с её результатом.
        /// </summary>
        private Tuple<long?, long?, decimal, decimal, string, bool>? PrepareDealRange(Deal deal)
        {
            // Builds the highlighted deal's time window, average open and close prices, label text
            // and win flag. It returns null when no label part is enabled in the P&L settings, so
            // no shading or label is drawn either.
            var viewModel = _chart.ViewModel;
            if (viewModel == null)
            {
                return null;
            }
            var customs = new List<string>();
            var symbol = deal.Symbol;
            var trades = viewModel.Trades;
            // Trade times are matched on a coarser grid, 1000 ms for one exchange type and 100 ms
            // for all others.
            var timeStep = symbol.Exchange == ExchangeType.GateIo ? 1000 : 100;

            // Open time is floored to the step. Close time is floored, then pushed one step later.
            // Example with 100 ms: open 1234567 becomes 1234500, and close 1234567 becomes
            // 1234600.
            var openTime = DateTimeUtility.ConvertToMilliseconds(deal.OpenTime) / timeStep * timeStep;
            var closeTime = DateTimeUtility.ConvertToMilliseconds(deal.CloseTime) / timeStep * timeStep + timeStep;

            // Totals per side in long units: price times quantity, and quantity.
            long buyAmount = 0;
            long buyQuantity = 0;
            long sellAmount = 0;
            long sellQuantity = 0;
            // Only trades inside the window count. The average is amount divided by quantity using
            // integer division. Example: buys of 100 at 10 and 200 at 13 give 3600 / 300 = 12.
            if (trades != null)
            {
                foreach (var trade in trades)
                {
                    var tradeTime = DateTimeUtility.ConvertToMilliseconds(trade.CreateTime);
                    if (tradeTime < openTime || tradeTime > closeTime)
                    {
                        continue;
                    }
                    if (trade.Side == OrderSide.Buy)
                    {
                        buyAmount += trade.Price * trade.Quantity;
                        buyQuantity += trade.Quantity;
                    }
                    else if (trade.Side == OrderSide.Sell)
                    {
                        sellAmount += trade.Price * trade.Quantity;
                        sellQuantity += trade.Quantity;
                    }
                }
            }

            buyAmount = Math.Abs(buyAmount);
            buyQuantity = Math.Abs(buyQuantity);
            sellAmount = Math.Abs(sellAmount);
            sellQuantity = Math.Abs(sellQuantity);

            // The open price is the average of the deal's own side: buys for a long deal, sells
            // for a short one. With no such trades in the window it falls back to the deal's
            // stored open price.
            var openPrice = deal.Side == OrderSide.Buy
                ? buyQuantity == 0 ? deal.OpenPrice : (decimal)(buyAmount / buyQuantity)
                : sellQuantity == 0 ? deal.OpenPrice : (decimal)(sellAmount / sellQuantity);
            // The close price is the average of the opposite side, with the same fallback to the
            // deal's stored close price.
            var closePrice = deal.Side == OrderSide.Sell
                ? buyQuantity == 0 ? deal.ClosePrice : (decimal)(buyAmount / buyQuantity)
                : sellQuantity == 0 ? deal.ClosePrice : (decimal)(sellAmount / sellQuantity);

            // Label parts are added in a fixed order, each only when enabled: direction, duration,
            // money result, percent result.
            if (ProgramCore.ConfigManager.Chart.PnlSettings.Contains(ChartPnLSettingsType.Direction))
            {
                customs.Add(deal.Side == OrderSide.Buy ? "long" : "short");
            }
            if (ProgramCore.ConfigManager.Chart.PnlSettings.Contains(ChartPnLSettingsType.Duration))
            {
                // Day, hour and minute parts appear only when non-zero, and seconds always do.
                // Example: 1 day, 2 hours, 0 minutes, 5 seconds reads "1d 2h 5s".
                var time = deal.CloseTime - deal.OpenTime;
                var texts = new List<string>(4);
                if (time.Days > 0)
                {
                    texts.Add(string.Create(CultureInfo.InvariantCulture, $"{time.Days}d"));
                }
                if (time.Hours > 0)
                {
                    texts.Add(string.Create(CultureInfo.InvariantCulture, $"{time.Hours}h"));
                }
                if (time.Minutes > 0)
                {
                    texts.Add(string.Create(CultureInfo.InvariantCulture, $"{time.Minutes}m"));
                }
                texts.Add(string.Create(CultureInfo.InvariantCulture, $"{time.Seconds}s"));
                customs.Add(string.Join(' ', texts));
            }
            if (ProgramCore.ConfigManager.Chart.PnlSettings.Contains(ChartPnLSettingsType.FinRes))
            {
                // The sign goes before the money unit, and the amount is shown absolute with up to
                // two decimals. Example: -12.5 reads "-" + unit + "12.5".
                var signFinRes = deal.FinRes < 0 ? "-" : string.Empty;
                customs.Add(string.Create(CultureInfo.InvariantCulture, $"{signFinRes}{TextUtility.MoneyUnitCaption}{Math.Abs(deal.FinRes):0.##}"));
            }
            if (ProgramCore.ConfigManager.Chart.PnlSettings.Contains(ChartPnLSettingsType.PercentRes))
            {
                // Long deals gain when close exceeds open, and short deals the reverse. Example:
                // open 100 and close 105 give 5% long and -5% short.
                var value = deal.Side == OrderSide.Buy
                    ? 100 * closePrice / openPrice - 100
                    : 100 - 100 * closePrice / openPrice;
                customs.Add(string.Create(CultureInfo.InvariantCulture, $"{value:0.##}%"));
            }
            if (customs.Count == 0)
            {
                return null;
            }

            // The parts are padded at both ends with a space and joined with four spaces.
            customs[0] = " " + customs[0];
            customs[^1] = customs[^1] + " ";
            var text = string.Join("    ", customs);
            // The averaged prices are long values and are converted to real prices. The last item
            // is true for a zero or positive result, and BuildTradesLayer picks its colours from
            // it.
            return new Tuple<long?, long?, decimal, decimal, string, bool>(
                openTime,
                closeTime,
                symbol.GetRealPrice((long)openPrice),
                symbol.GetRealPrice((long)closePrice),
                text,
                deal.FinRes >= 0);
        }

        /// <summary>
        /// Aggregated display entry for all orders at one price with the same type and side. It is
        /// a record, so equality and hash use its field values. It must not be changed after it
        /// becomes a key in _orderPaintRects, which holds because aggregation completes before
        /// layout.
        /// </summary>
        internal sealed record VisualOrder
        {
            /// <summary>
            /// The sum of remaining quantities, meaning quantity minus executed quantity, over the
            /// merged orders.
            /// </summary>
            internal decimal Quantity;
            internal OrderSide Side;
            internal OrderType Type;

            /// <summary>
            /// The merged source orders. Their count drives the "xN" token, and the first one
            /// supplies the good-till time for date-limited orders.
            /// </summary>
            internal HashSet<Order> RelatedOrders { get; private set; } = new();
        }
    }
}
