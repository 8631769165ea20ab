/*
 * Draws a single price level on a chart plot and lets the user select it and drag it with the
 * mouse. When idle, the level is emitted as queued render commands through RenderBackground.
 * During a drag, RenderBackground is skipped and RenderForeground paints the line straight onto a
 * canvas at the pending price and time kept in _newPriceValue and _newTimePointValue. OnMouseDown
 * records the drag origin, OnMouseMove turns pointer movement (or a magnet snap) into pending
 * values, and OnMouseUp writes them back to the PriceLevel. A level whose TimePoint is positive is
 * anchored to a bar and drawn from that bar to the value axis; any other level spans the whole
 * plot width.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using SkiaSharp;
using TradeApp.Controls;
using TradeApp.Controls.Chart;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Windows.Chart;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.ChartNew.Settings;
using TradeApp.Windows.DOM.Elements;
using Braroro.Enums;

namespace TradeApp.Windows.ChartNew.Elements
{
    [SuppressMessage("ReSharper", "UseObjectOrCollectionInitializer")]
    [SuppressMessage("ReSharper", "MemberCanBeMadeStatic.Local")]
    [SuppressMessage("ReSharper", "StringLiteralTypo")]
    [SuppressMessage("ReSharper", "CommentTypo")]
    [SuppressMessage("ReSharper", "InvalidXmlDocComment")]
    [SuppressMessage("ReSharper", "SwitchStatementMissingSomeEnumCasesNoDefault")]
    [SuppressMessage("ReSharper", "UnusedVariable")]
    [SuppressMessage("ReSharper", "ArrangeObjectCreationWhenTypeEvident")]
    [SuppressMessage("ReSharper", "ReplaceSubstringWithRangeIndexer")]
    [SuppressMessage("ReSharper", "RedundantTypeDeclarationBody")]
    [SuppressMessage("ReSharper", "IntroduceOptionalParameters.Global")]
    [SuppressMessage("ReSharper", "MethodOverloadWithOptionalParameter")]
    [SuppressMessage("ReSharper", "ClassNeverInstantiated.Global")]
    internal sealed class LevelElement : IMouseInteractionObject, ISelectedObject
    {
        #region Fields

        /// <summary>
        /// Full opacity used for the line drawn during a drag, whereas the background line uses the
        /// level's VisibleColor.
        /// </summary>
        internal const  byte AlphaLevel = 255;
        /// <summary>
        /// Pixel tolerance for hit tests: vertical distance to the line and radial distance to the
        /// anchor point.
        /// </summary>
        internal const  int  Eps        = 6;
        private         bool selected;
        /// <summary>
        /// Pointer position at mouse down; OnMouseMove measures the vertical drag against its Y.
        /// </summary>
        private         Point mouseOffset;
        /// <summary>
        /// Time value of the bar under the pointer at mouse down, subtracted in OnMouseMove to get
        /// the bar shift of an anchored level.
        /// </summary>
        private         long  dragOffsetBar;
        private         bool  inInteraction;

        private                 PlotArea                                  _parentPlot;
        private readonly        IMouseInteractionObject.HandledActions    _supportedActions;
        private readonly        IMouseInteractionObject                   _parentElement;
        private readonly        PriceLevel                                _source;
        /// <summary>
        /// Pending long price during a drag; -1 means no pending price, so rendering falls back to
        /// Source.PriceLong and OnMouseUp commits nothing.
        /// </summary>
        private                 long                                      _newPriceValue;
        /// <summary>
        /// Pending time point during a drag; OnMouseDown resets it to 0, which rendering treats as
        /// "use Source.TimePoint".
        /// </summary>
        private                 long                                      _newTimePointValue;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Builds the hand cursor once, and every instance shares it through HoveredCursor.
        /// </summary>
        static LevelElement()
        {
            HoveredCursorIntrenal = new Cursor(StandardCursorType.Hand);
        }

        /// <summary>
        /// The element keeps a direct reference to the PriceLevel, so edits made through the
        /// Selected* setters change that object in place.
        /// </summary>
        internal LevelElement(PriceLevel source, PlotArea parentPlot)
        {
            _parentPlot    = parentPlot;
            _source        = source;
            _supportedActions = IMouseInteractionObject.HandledActions.All;
        }

        #endregion Constructors

        #region Properties

        #region IMouseInteractionObject

        public static    Cursor HoveredCursorIntrenal { get; set; }

        public IMouseInteractionObject.HandledActions SupportsActions => _supportedActions;

        public Cursor HoveredCursor => HoveredCursorIntrenal;

        public Cursor InteractionCursor => PlotArea.DragCursor;

        public bool InInteraction
        {
            get => inInteraction;
            // Only a real change does work: it flags the chart's levels for rebuilding and
            // repaints the foreground, so the background line reappears when a drag ends.
            private set
            {
                if (value == inInteraction)
                    return;
                inInteraction             = value;
                _parentPlot.Chart.NeedUpdateLevels = true;
                _parentPlot.Chart.UpdateForeground();
                // On entering a drag, the chart's SelectedDrawing is assigned its own current
                // value.
                if (InInteraction)
                    _parentPlot.Chart.SelectedDrawing = _parentPlot.Chart.SelectedDrawing;
            }
        }

        public IMouseInteractionObject ParentElement => _parentElement;
        public Color            SelectedColor
        {
            get => Source.Color;
            // Changing the color of any level other than a Signal also stores it as the default
            // for new levels: HorisontalLevel when the level has a time point, VerticalLevel
            // otherwise.
            set
            {
                if (Source.Color == value) return;
                Source.Color = value;
                if (Source.Type != PriceLevelType.Signal)
                    VChartDrawingsStorage.SetDefaultColor(Source.TimePoint > 0 ? VDrawingObjectType.HorisontalLevel : VDrawingObjectType.VerticalLevel, value);
            }
        }
        public DashStyleModel   SelectedDashStyle
        {
            get => new DashStyleModel(Source.DashStyle);
            // Same pattern as SelectedColor: write the dash style to the level, and for non-Signal
            // levels record it as the default for the matching drawing type.
            set
            {
                if (Source.DashStyle == value.Style) return;
                Source.DashStyle = value.Style;
                if (Source.Type != PriceLevelType.Signal)
                    VChartDrawingsStorage.SetDefaultStyle(Source.TimePoint > 0 ? VDrawingObjectType.HorisontalLevel : VDrawingObjectType.VerticalLevel, value.Style);
            }
        }
        public int              SelectedDashThick
        {
            get => Source.Thick;
            // Same pattern for line thickness: store it on the level and, unless it is a Signal,
            // as the default thickness.
            set
            {
                if (Source.Thick == value) return;
                Source.Thick = value;
                if (Source.Type != PriceLevelType.Signal)
                    VChartDrawingsStorage.SetDefaultThick(Source.TimePoint > 0 ? VDrawingObjectType.HorisontalLevel : VDrawingObjectType.VerticalLevel, value);
            }
        }
        public bool             IsSelected
        {
            get => selected;
            // Selection only flags the chart's levels for rebuilding; the marker and labels come
            // from RenderLevelToLabels on the next background pass.
            set
            {
                if (value == selected) return;
                selected                          = value;
                _parentPlot.Chart.NeedUpdateLevels = true;
            }
        }
        public decimal          SelectedPrice
        {
            get => Source.Price;
            // The new price goes through the symbol's PriceLevels.ChangePrice instead of being
            // written to Source. The null-conditional chain makes this a no-op when there is no
            // view model or symbol.
            set
            {
                if (UsePrice == false || Source.Price == value) return;
                _parentPlot.Chart.ViewModel?.Symbol?.PriceLevels.ChangePrice(Source, value);
            }
        }
        /// <summary>
        /// Only Simple levels expose style editing; Signal, ServerAlert and other types report
        /// false.
        /// </summary>
        public bool             UseStyle    => Source.Type == PriceLevelType.Simple;
        public bool             UsePrice    => true;

        #endregion IMouseInteractionObject

        internal PriceLevel Source => _source;

        #endregion Properties

        #region Methods

        /// <summary>
        /// Skipped during a drag because RenderForeground draws the moving line then. Also skipped
        /// when there is no symbol or view model, or when PriceLong is 0.
        /// </summary>
        public void RenderBackground(ref List<IRenderCommand> res, IRenderOptions options)
        {
            if (InInteraction) return;

            if (options.Symbol == null) return;
            if (Source.PriceLong == 0) return;

            var chart = _parentPlot.Chart.ViewModel;
            if (chart == null) return;

            float layerScale = _parentPlot.Chart.LayerScale;
            float invScaleValue = 1f / layerScale;
            Avalonia.Media.Color color      = Source.VisibleColor;

            // Snaps the line to the device-pixel grid. The price's pixel Y is scaled by layerScale
            // and passed through FastRound; for an odd thickness half a pixel is added so the
            // stroke covers whole pixels, and the result is scaled back. Example: scale 2, rounded
            // value 201, thickness 1 gives (201 + 0.5) / 2 = 100.75.
            float y = (ChartDrawingObject.FastRound(layerScale * _parentPlot.ValueAxis.DataToRect(Source.Price, IndicatorScaleType.Price)) + (Source.Thick & 1) * 0.5f) * invScaleValue;

            var timeBar = (_parentPlot.Parent as ChartArea)?.TimeBar;

            // An anchored level starts at the center of its bar; an unanchored one, or any level
            // when no time bar is found, starts at the plot's left edge.
            float x = Source.TimePoint > 0 && timeBar != null ? timeBar.DataToRectCenter(Source.TimePoint) : _parentPlot.Rect.Left;
            // A bar scrolled off to the left yields an x left of the plot, so the start is clamped
            // to the plot edge.
            if (x < _parentPlot.Rect.Left) x = _parentPlot.Rect.Left;

            // The save/clip/restore bracket keeps the line and its labels from drawing outside the
            // plot rectangle.
            var    state = SaveCommand.Add(res);
            ClipRectCommand.Add(res, _parentPlot.Rect);
            DrawLineCommand.Add(res, new SKPoint(x, y), new SKPoint(_parentPlot.ValueAxis.Rect.Left, y), RenderInfo.GetDrawSkPaint(chart, color, Source.Thick * invScaleValue, dashStyle: new DashStyleModel(Source.DashStyle)), true);

            RenderLevelToLabels(ref res, options);

            RestoreCommand.Add(res, state);
        }

        /// <summary>
        /// A price of -1 means "draw the level's own position", using the pending drag values when
        /// they exist. Any other price is drawn as given.
        /// </summary>
        public void RenderForeground(SKCanvas canvas, IRenderOptions options, long date, long price)
        {
            var symbol = options.Symbol;
            if (symbol == null) return;

            var chart = _parentPlot.Chart.ViewModel;
            var scale = _parentPlot.Chart.Scale;
            var invScaleValue = 1f / scale;
            if (chart == null) return;

            // Start x prefers the pending time point, then the level's own time point, then the
            // plot's left edge. Positions come from DataToRect here and are refined below during a
            // drag.
            float x = _newTimePointValue <= 0 ? Source.TimePoint <= 0 ? _parentPlot.Rect.Left : _parentPlot.GetTimeBar().DataToRect(Source.TimePoint) : _parentPlot.GetTimeBar().DataToRect(_newTimePointValue);
            x = Math.Max(x, _parentPlot.Rect.Left);
            float y;
            if (price == -1 && Source.PriceLong > 0)
            {
                // While no move has happened yet, _newPriceValue is -1, so the stored price is
                // used.
                price = _newPriceValue == -1 ? Source.PriceLong : _newPriceValue;
                // An anchored level being dragged to another bar starts at that bar's center,
                // clamped to the plot's left edge as in RenderBackground.
                if (_newTimePointValue > 0 && Source.TimePoint > 0)
                {
                    var timeBar1 = (_parentPlot.Parent as ChartArea)?.TimeBar;
                    if (timeBar1 != null)
                    {
                        x = timeBar1.DataToRectCenter(_newTimePointValue);
                        if (x < _parentPlot.Rect.Left) x = _parentPlot.Rect.Left;
                    }
                }
            }
            
            // Unlike RenderBackground, no half-pixel offset is added here, and the price is the
            // long tick value converted back with GetRealPrice.
            y = ChartDrawingObject.FastRound(scale * _parentPlot.ValueAxis.DataToRect(symbol.GetRealPrice(price), IndicatorScaleType.Price)) * invScaleValue;
            
            var           color = Avalonia.Media.Color.FromArgb(AlphaLevel, Source.Color.R, Source.Color.G, Source.Color.B);
            SKPaint fillPaint = RenderInfo.GetFillPaint(_parentPlot.Chart.ViewModel, Source.Color);
            
            int state = canvas.Save();
            canvas.ClipRect(_parentPlot.Rect);
            canvas.DrawLine(x, y, _parentPlot.ValueAxis.Rect.Left, y, RenderInfo.GetDrawSkPaint(chart, color, Source.Thick / _parentPlot.Chart.Scale, dashStyle: new DashStyleModel(Source.DashStyle)));
            // The marker follows the pending time point when one exists, so the handle moves with
            // the line during a drag.
            RenderSelected(canvas, options, _newTimePointValue > 0 ? _newTimePointValue : Source.TimePoint, price);
            _parentPlot.ValueAxis.RenderLabel(canvas, symbol.GetRealPrice(price), fillPaint, _parentPlot.BackTextPaint, Source.Type == PriceLevelType.ServerAlert);
            canvas.RestoreToCount(state);
        }

        /// <summary>
        /// Returns this element when the cursor lies on the line, or null otherwise. The cursor
        /// must first fall horizontally between the plot's left edge and the value axis.
        /// </summary>
        public IMouseInteractionObject OnMouseHover(Point  cursorLocation)
        {
            var chart = _parentPlot.Chart.ViewModel;
            if (chart == null) return null;
            if (chart.Symbol == null) return null;
            if (cursorLocation.X > _parentPlot.ValueAxis.Rect.Left) return null;
            if (cursorLocation.X < _parentPlot.Rect.Left) return null;
            var yHorizont = _parentPlot.ValueAxis.DataToRect(Source.Price, IndicatorScaleType.Price);
            if (Source.TimePoint > 0)
            {
                var timeBar = (_parentPlot.Parent as ChartArea)?.TimeBar;
                if (timeBar == null) return null;
                var xVert = timeBar.DataToRectCenter(Source.TimePoint);
                if (Math.Abs(cursorLocation.Y - yHorizont) > Eps) return null;
                // An anchored level only hits to the right of its bar or within Eps of the anchor
                // point. Example: anchor at x = 100, cursor at x = 97 on the same y gives distance
                // 3 and hits; x = 90 gives distance 10 and misses.
                return cursorLocation.X > xVert || ChartDrawingObject.Distance(xVert, yHorizont, cursorLocation.X, cursorLocation.Y) < Eps ? this : (IMouseInteractionObject)null;
            }
            else
            {
                if (Math.Abs(cursorLocation.Y - yHorizont) > Eps) return null;
                return this;
            }
        }
        
        /// <summary>
        /// Returns true while a drag is active. Any missing chart, symbol or time bar ends the drag
        /// at once.
        /// </summary>
        public bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
        {
            if (InInteraction)
            {//move alert
                var chart = _parentPlot.Chart.ViewModel;
                if (chart == null)
                {
                    InInteraction = false;
                    return false;
                }
                var symbol = chart.Symbol;
                if (symbol == null)
                {
                    InInteraction = false;
                    return false;
                }
                var timeBar = (_parentPlot.Parent as ChartArea)?.TimeBar;
                if (timeBar == null)
                {
                    InInteraction = false;
                    return false;
                }
                var posPosition = pos.Position;
                var y = posPosition.Y;
                var neatestPrice = decimal.MinusOne;
                var neatestPriceDate = -1L;
                // With the magnet on, the pointer's X is turned into a time range and the plot
                // looks for the nearest price there. A positive result replaces the pointer Y and
                // gives the date to snap to.
                if (chart.UseMagnet)
                {
                    var (timeFrom, timeTo) = timeBar.RectToDataRange((int)posPosition.X);
                    var (item1, item2) = _parentPlot.GetNeatestPrice(timeFrom, timeTo, (int)posPosition.Y);
                    if (item2 > decimal.Zero)
                    {
                        y               = _parentPlot.ValueAxis.DataToRect(item2, IndicatorScaleType.Price);
                        neatestPrice      = item2;
                        neatestPriceDate   = item1;
                    }
                }
                // Vertical drag distance from the mouse-down point. With no vertical movement, the
                // price delta is forced to 0 so no axis conversion is done.
                var dy = y - mouseOffset.Y;
                // Only anchored levels shift in time. The shift is the bar under the pointer minus
                // the bar recorded at mouse down.
                var dt = Source.TimePoint > 0 ? timeBar.RectToData((int)posPosition.X) - dragOffsetBar : 0;
                var prc = dy == 0 ? 0 : symbol.GetLongPrice(_parentPlot.ValueAxis.ScalarToData((int)dy, IndicatorScaleType.Price));
                // A magnet snap moves an anchored level onto the snapped bar; otherwise the bar
                // shift is added. An unanchored level keeps its own time point, because dt is 0
                // for it.
                _newTimePointValue = neatestPriceDate == -1 || Source.TimePoint <= 0 ? Source.TimePoint + dt : neatestPriceDate;
                // Without a snap, the converted pixel delta is subtracted from the stored long
                // price. With a snap, the snapped decimal price is converted to long ticks.
                _newPriceValue         = neatestPrice == -1 ? Source.PriceLong - prc : symbol.GetLongPrice(neatestPrice);
                return true;
            }
            // Outside a drag, the pending price is cleared so foreground rendering uses the stored
            // price.
            _newPriceValue = -1;
            return false;
        }
        
        public bool OnMouseLeave(KeyModifiers modifiers, PointerPoint pos) => false;

        public bool OnMouseEnter(KeyModifiers modifiers, PointerPoint pos) => false;

        public bool OnMouseDown(KeyModifiers modifiers, PointerPoint     pos)
        {
            var point = pos.Properties;
            var chart = _parentPlot.Chart.ViewModel;
            if (chart == null) return false;
            // A right click deletes the hovered object through the view model and starts no drag.
            if (point.IsRightButtonPressed)
            {
                chart.DeleteHoveredObject();
                return false;
            }
            if (!point.IsLeftButtonPressed) return false;
            if (chart.Symbol == null) return false;
            var timeBar = (_parentPlot.Parent as ChartArea)?.TimeBar;
            if (timeBar == null) return false;
            // The drag is switched on before the distance check below; if the press turns out to
            // be off the line, it is switched off again.
            InInteraction = true;

            if (_parentPlot.Chart.SelectedDrawing != this)
                _parentPlot.SetSelectedDrawing(this);
            // Resets the pending values so the first render before any move shows the stored
            // position. Also records the drag origin in pixels and as a bar value.
            _newPriceValue          = -1;
            _newTimePointValue      = 0;
            mouseOffset        = pos.Position;
            dragOffsetBar      = timeBar.RectToData((int)mouseOffset.X);
            var yHorizont = _parentPlot.ValueAxis.DataToRect(Source.Price, IndicatorScaleType.Price);
            if (Math.Abs(mouseOffset.Y - yHorizont) > Eps)
            {
                InInteraction = false;
                return false;
            }
            return true;
        }

        public bool OnMouseUp(KeyModifiers    modifiers, PointerPoint pos)
        {
            // A price is committed only if a move produced a positive pending price, so a press
            // and release without movement leaves the level unchanged.
            if (InInteraction && _newPriceValue > 0)
            {
                var chart = _parentPlot.Chart.ViewModel;
                if (chart == null)
                {
                    InInteraction = false;
                    return false;
                }
                var symbol = chart.Symbol;
                if (symbol == null)
                {
                    InInteraction = false;
                    return false;
                }
                var timeBar = (_parentPlot.Parent as ChartArea)?.TimeBar;
                if (timeBar == null)
                {
                    InInteraction = false;
                    return false;
                }
                // The time point is overwritten only for anchored levels, and before ChangePrice,
                // so the price change sees the new bar.
                if (Source.TimePoint > 0)
                    Source.TimePoint = _newTimePointValue;
                symbol.PriceLevels.ChangePrice(Source, _newPriceValue);
            }
            InInteraction = false;
            // Uses the price after any commit, so releasing on the moved line selects the level.
            var yHorizont = _parentPlot.ValueAxis.DataToRect(Source.Price, IndicatorScaleType.Price);
            if (Math.Abs(pos.Position.Y - yHorizont) <= Eps)
                _parentPlot.SetSelectedDrawing(this);
            return true;
        }
        
        public bool OnMouseDoubleClick(KeyModifiers  modifiers, PointerPoint pos) => false;

        /// <summary>
        /// Only the price of the point is applied; its date and the tick size count are not used.
        /// </summary>
        public void SetPoint(ChartDrawingPoint point, byte symbolTickSizeCount)
        {
            Source.PriceLong = point.Price;
        }

        #endregion Methods

        internal static LevelElement Create(PriceLevel source, PlotArea         parentPlot) 
            => new LevelElement(source, parentPlot);
        /// <summary>
        /// Prepares a new Signal level for placement by the user. Nothing is created when there is
        /// no symbol or when the symbol's PriceLevels rejects a new Signal.
        /// </summary>
        internal static void Create(PlotArea parentPlot)
        {
            var symbol = parentPlot.Chart.ViewModel?.Symbol;
            if(symbol == null || symbol.PriceLevels.ValidateCreation(PriceLevelType.Signal) == false)
                return;
            // PriceLong -1 marks the level as not yet placed. Symbol name, exchange and type tie
            // it to the current symbol, and the source is marked as the chart.
            var source = new PriceLevel(Braroro.Enums.PriceLevelType.Signal, symbol.TickSizeCount)
            {
                PriceLong  = -1,
                Source     = Braroro.Enums.PriceLevelSourceType.Chart,
                SymbolName = symbol.Name,
                ExchangeType    = symbol.Exchange,
                SymbolType = symbol.Type
            };
            source.SilentDisableRepeat();
            // The new element is handed to the plot as its DrawLevel, not added to the symbol's
            // levels here.
            parentPlot.DrawLevel = new LevelElement(source, parentPlot);
        }

        /// <summary>
        /// Adds the selection marker and the axis labels to the command list; RenderBackground
        /// calls it inside its clipped bracket.
        /// </summary>
        private void RenderLevelToLabels(ref List<IRenderCommand> cmds, IRenderOptions options)
        {
            var symbol = _parentPlot.Chart.ViewModel?.Symbol;
            if (symbol == null) return;
            
            var timeBar = (_parentPlot.Parent as ChartArea)?.TimeBar;
            if (timeBar == null) return;
            
            var obj = new Point(timeBar.DataToRectCenter(Source.TimePoint), _parentPlot.ValueAxis.DataToRect(Source.Price, IndicatorScaleType.Price));
            var c = Source.Color;
            SKPaint pen = RenderInfo.GetFillPaint(_parentPlot.Chart.ViewModel, ThemeSettings.Instance.Global.BackColor);
            SKPaint pen2 = RenderInfo.GetDrawSkPaint(_parentPlot.Chart.ViewModel, c, 1.0f, 0.0f);
            SKPaint brush2 = RenderInfo.GetFillPaint(_parentPlot.Chart.ViewModel, c);
            var state = SaveCommand.Add(cmds);
            // Clipping stops at the value axis's left edge so the marker never covers the axis.
            ClipRectCommand.Add(cmds, new SKRect(_parentPlot.Rect.Left, _parentPlot.Rect.Top, _parentPlot.ValueAxis.Rect.Left, _parentPlot.Rect.Bottom));
            if (IsSelected)
            {
                // The marker sits on the anchor bar for anchored levels. For other levels it sits
                // at half the distance between the plot's left edge and the value axis's left
                // edge.
                double xVert = Source.TimePoint > 0 ? obj.X : (_parentPlot.ValueAxis.Rect.Left - _parentPlot.Rect.Left) / 2.0;
                // Two ovals of radius 6 are drawn: a background-colored fill first, then a 1-pixel
                // outline in the level color on top.
                DrawOvalCommand.Add(cmds,
                                            new SKRect(
                                                (float)(xVert - 6), (float)(obj.Y - 6), (float)(xVert + 6),
                                                (float)(obj.Y + 6)),
                                            pen);
                DrawOvalCommand.Add(cmds,
                                            new SKRect(
                                                (float)(xVert - 6), (float)(obj.Y - 6), (float)(xVert + 6),
                                                (float)(obj.Y + 6)),
                                            pen2);
            }
            RestoreCommand.Add(cmds, state);
            state = SaveCommand.Add(cmds);
            RestoreCommand.Add(cmds);
            RestoreCommand.Add(cmds);
            // The price label is always shown, with a flag for ServerAlert levels. A time label is
            // added only for anchored levels.
            _parentPlot.ValueAxis.RenderLabel(ref cmds, Source.Price, brush2, _parentPlot.BackTextPaint, Source.Type == PriceLevelType.ServerAlert);
            if (Source.TimePoint > 0)
            {
                timeBar.RenderLabel(ref cmds, Source.TimePoint, brush2, _parentPlot.BackTextPaint);
            }
            RestoreCommand.Add(cmds, state);
        }

        /// <summary>
        /// Draws the drag handle and labels directly on the canvas during foreground rendering. The
        /// date and price arguments replace the stored point only when neither is -1.
        /// </summary>
        private void RenderSelected(SKCanvas canvas, IRenderOptions options, long date, long price)
            
        {
            var symbol = _parentPlot.Chart.ViewModel?.Symbol;
            if (symbol == null) return;

            var timeBar = (_parentPlot.Parent as ChartArea)?.TimeBar;
            if (timeBar == null) return;
            
            ChartDrawingPoint[] points = [ new ChartDrawingPoint() { Date = Source.TimePoint, Price = Source.PriceLong } ];
            if (date != -1 && price != -1)
                points = [new ChartDrawingPoint() { Date = date, Price = price }];

            if (points.Length < 1) return;

            // Each point maps to pixels. X is the time bar's horizontal midpoint when the point
            // has no date or the level is unanchored, and the bar center otherwise. Y is the long
            // price converted back to a decimal.
            var pointsPixel = points.Select(point => new Point(
                                                        point.Date <= 0 || Source.TimePoint <= 0
                                                            ? (timeBar.Rect.Left + timeBar.Rect.Right) / 2
                                                            : timeBar.DataToRectCenter(point.Date),
                                                        _parentPlot.ValueAxis.DataToRect(symbol.GetRealPrice(point.Price), IndicatorScaleType.Price)))
                                    .ToArray();
            var c = Source.Color;
            var pointer = RenderInfo.GetFillPaint(_parentPlot.Chart.ViewModel, ThemeSettings.Instance.Global.BackColor);
            var markerPen = RenderInfo.GetDrawSkPaint(_parentPlot.Chart.ViewModel, c, 1.0f, 0.0f);
            var pen = RenderInfo.GetFillPaint(_parentPlot.Chart.ViewModel, c);
            var brush = RenderInfo.GetFillPaint(_parentPlot.Chart.ViewModel, new Avalonia.Media.Color(50, c.R, c.G, c.B));
            int state = canvas.Save();
            // As in RenderLevelToLabels, the handle is clipped to the plot area left of the value
            // axis.
            canvas.ClipRect(new SKRect(_parentPlot.Rect.Left, _parentPlot.Rect.Top, _parentPlot.ValueAxis.Rect.Left, _parentPlot.Rect.Bottom));
            
            // Same two-pass handle as the background marker: background-color fill, then a
            // level-colored outline, radius 6.
            foreach (var po in pointsPixel)
            {
                canvas.DrawOval(
                                        new SKRect(
                                            (float)(po.X - 6), (float)(po.Y - 6), (float)(po.X + 6), (float)(po.Y + 6)),
                                        pointer);
                canvas.DrawOval(
                                        new SKRect(
                                            (float)(po.X - 6), (float)(po.Y - 6), (float)(po.X + 6), (float)(po.Y + 6)),
                                        markerPen);
            }
            
            canvas.Restore();
            canvas.Restore();
            
            if (IsSelected)
            {
                if (pointsPixel.Length > 1)
                {
                    timeBar.RenderRange(canvas, (int)pointsPixel[0].X, (int)pointsPixel[1].X, brush);
                    _parentPlot.ValueAxis.RenderRange(canvas, (int)pointsPixel[0].Y, (int)pointsPixel[1].Y, brush);
                }
                
                for (int i = 0; i < points.Length; i++)
                {
                    var point = points[i];
                    _parentPlot.ValueAxis.RenderLabel(canvas, symbol.GetRealPrice(point.Price), pen, _parentPlot.BackTextPaint, Source.Type == PriceLevelType.ServerAlert);
                    // DateTime.MinValue.Ticks is 0, so a time label is drawn only for points with
                    // a positive date.
                    if (points[i].Date > DateTime.MinValue.Ticks)
                    {
                        timeBar.RenderLabel(canvas, points[i].Date, pen, _parentPlot.BackTextPaint);
                    }
                }
            }
            canvas.RestoreToCount(state);
        }
    }
}
