/*
 * Base for chart drawings (lines, rays, horizontal lines and rays, rectangles) that wrap a
 * VDrawingObject record holding colour, style, thickness and price/date points. The style and
 * price properties used by the selection editor write into that record, push it through the
 * symbol's VDrawings.Update, and store a changed value as the new default for the drawing type, so
 * the next drawing of that type picks it up when CreateDrawingObject builds its empty source. One
 * factory wraps existing records by type; the other, run on the UI thread, starts a new empty
 * element while the plot is in draw mode and gives it to the plot, and points are then added
 * through SetPoint. Static geometry helpers give hit-testing distances and interpolation for
 * subclasses, and two DrawSelection overloads draw point handles, axis ranges and axis labels, one
 * as queued render commands and one straight onto a canvas.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Interfaces;
using TradeApp.Models;
using TradeApp.Models.TradingSystem;
using TradeApp.Windows.Chart;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.ChartNew.Settings;
using TradeApp.Windows.DOM.Elements;

namespace TradeApp.Windows.ChartNew.Elements
{
    internal class ChartDrawingObject : IMouseInteractionObject, ISelectedObject
    { 
        internal const byte AlphaLevel = 255;
        /// <summary>
        /// Pixel radius of the selection handles, and the snap distance to an end point in
        /// DistancePointToLine.
        /// </summary>
        internal const int Eps = 6;
        protected  PlotArea _parentArea;
        protected VDrawingObject _source;
        private bool _isSelected;
        private bool _inInteraction;
        /// <summary>
        /// One cursor shared by every drawing.
        /// </summary>
        private static readonly Cursor _hoveredCursor = new Cursor(StandardCursorType.Hand);
        private readonly IMouseInteractionObject.HandledActions _supportsActions = IMouseInteractionObject.HandledActions.All;
        /// <summary>
        /// Not set by the constructor, so ParentElement yields null.
        /// </summary>
        private readonly IMouseInteractionObject _parent;

        internal ChartDrawingObject(VDrawingObject source, PlotArea parentPlot) { 
            this._parentArea = parentPlot;
            _source = source;
        }

        public static Cursor HoveredCursorIntrenal => _hoveredCursor;
        public Cursor HoveredCursor => HoveredCursorIntrenal;
        public IMouseInteractionObject.HandledActions SupportsActions => _supportsActions;

        public Cursor InteractionCursor => PlotArea.DragCursor;

        public bool InInteraction { 
            get => _inInteraction; 
            protected set { 
                // Equal values are ignored, so the redraw below runs only on a real change.
                if (value == _inInteraction)
                    return;
                _inInteraction = value;
                // Marks drawings for rebuild and refreshes the foreground; entering interaction
                // also assigns SelectedDrawing its own current value, which runs that setter
                // again.
                _parentArea.Chart.NeedUpdateDrawings = true;
                _parentArea.Chart.UpdateForeground(false);
                if (InInteraction)
                    _parentArea.Chart.SelectedDrawing = _parentArea.Chart.SelectedDrawing;
            } 
        }

        public IMouseInteractionObject ParentElement => _parent;

        public bool IsSelected
        {
            get => _isSelected;
            set {
                if (value == _isSelected)
                    return;
                _isSelected = value;
                // Only flags the drawings for rebuild; nothing is repainted here.
                _parentArea.Chart.NeedUpdateDrawings = true;
            }
        }

        public Color SelectedColor
        {
            get {
                return _source.Color;
            }
            set {
                // A real colour change becomes the type's default; the record is updated and
                // pushed even when the value is unchanged.
                if (!_source.Color.Equals(value))
                    VChartDrawingsStorage.SetDefaultColor(_source.Type, value);
                _source.Color = value;
                _parentArea.Chart.ViewModel?.Symbol?.VDrawings.Update(_source, null);
            }
        }

        public DashStyleModel SelectedDashStyle
        {
            get {
                // The stored style value is the key into the shared DashStyles table.
                return DashStyleModel.DashStyles[_source.DashStyle];
            }
            set {
                if (!_source.DashStyle.Equals(value.Style))
                    VChartDrawingsStorage.SetDefaultStyle(_source.Type, value.Style);
                _source.DashStyle = value.Style;
                _parentArea.Chart.ViewModel?.Symbol?.VDrawings.Update(_source, null);
            }
        }

        public int SelectedDashThick
        {
            get {
                return _source.Thick;
            }
            set {
                if (_source.Thick != value)
                    VChartDrawingsStorage.SetDefaultThick(_source.Type, value);
                _source.Thick = value;
                _parentArea.Chart.ViewModel?.Symbol?.VDrawings.Update(_source, null);
            }
        }

        public decimal SelectedPrice
        {
            get {
                var symbol = _parentArea.Chart.ViewModel?.Symbol;
                if (symbol == null)
                    return decimal.Zero;
                // Prices are stored as longs and converted to real prices through the symbol;
                // without a symbol or any point the result is zero.
                return _source.Points.Count == 0 ? decimal.Zero : symbol.GetRealPrice(_source.Points[0].Price);
            }
            set {
                // Only finished one-point drawings accept a typed price; the first point is
                // replaced with the new long price, keeping its date and time frame.
                if (!UsePrice)
                    return;
                var symbol = _parentArea.Chart.ViewModel?.Symbol;
                if (symbol == null)
                    return;
                _source.Points[0] = new ChartDrawingPoint() { Price = symbol.GetLongPrice(value), TimeFrame = _source.Points[0].TimeFrame, Date = _source.Points[0].Date };
                _parentArea.Chart.ViewModel?.Symbol?.VDrawings.Update(_source, null);
            }
        }

        public bool UseStyle
        {
            get => true;
        }

        public bool UsePrice
        {
            // True only for a drawing whose creation is complete and that has exactly one point.
            get => CompleteCreation() && _source.Points.Count == 1;
        }

        internal VDrawingObject Source => _source;

        #region inherited

        public virtual void RenderBackground(ref List<IRenderCommand> res, IRenderOptions options) { }             
        
        public virtual void RenderForeground(SKCanvas canvas, IRenderOptions options, long date, long price) { }

        public virtual IMouseInteractionObject OnMouseHover(Point cursorLocation) {
            return null;
        }

        public virtual bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos) {
            return false;
        }

        public virtual bool OnMouseLeave(KeyModifiers modifiers, PointerPoint pos) {
            return false;
        }

        public virtual bool OnMouseEnter(KeyModifiers modifiers, PointerPoint pos) {
            return false;
        }

        public virtual bool OnMouseDown(KeyModifiers modifiers, PointerPoint pos) {
            return false;
        }

        public virtual bool OnMouseUp(KeyModifiers modifiers, PointerPoint pos) {
            return false;
        }

        public virtual bool OnMouseDoubleClick(KeyModifiers modifiers, PointerPoint pos) {
            return false;
        }
        #endregion

        /// <summary>
        /// The tick size count is written onto the record before the point is appended.
        /// </summary>
        public void SetPoint(ChartDrawingPoint point, byte symbolTickSizeCount) { 
            Source.TickSize = symbolTickSizeCount;
            Source.Points.Add(point);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static int FastRound(float x) => (int)(x + (x >= 0 ? 0.5f : -0.5f));

        internal static ChartDrawingObject CreateDrawingObject(VDrawingObject source, PlotArea parentPlot) {
            // Types without an element class give null.
            return source.Type switch
            {
                VDrawingObjectType.Line => new LineElement(source, parentPlot),
                VDrawingObjectType.Ray => new RayElement(source, parentPlot),
                VDrawingObjectType.HorLine => new HorLineElement(source, parentPlot),
                VDrawingObjectType.HorRay => new HorRayElement(source, parentPlot),
                VDrawingObjectType.Rectangle => new RectangleElement(source, parentPlot),
                _ => null,
            };
        }

        internal static void CreateDrawingObject(VDrawingObjectType onlyType, PlotArea parentPlot) {
            // The check runs when the posted action runs, so a mode or tool change made in between
            // drops the request.
            Dispatcher.UIThread.Post(() => {
                if (parentPlot.GetMode() is not ActiveMode.Draw || parentPlot.Chart.DrawObject != onlyType)
                    return;
                // A fresh source with no points, in the colour, thickness and style last chosen for
                // the type; the new element collects its points through SetPoint as the user clicks.
                var source = new VDrawingObject(Guid.NewGuid(), onlyType, VChartDrawingsStorage.GetDefaultColor(onlyType),
                    VChartDrawingsStorage.GetDefaultThick(onlyType), 0, VChartDrawingsStorage.GetDefaultStyle(onlyType));
                parentPlot.DrawElement = onlyType switch
                {
                    VDrawingObjectType.Line => new LineElement(source, parentPlot),
                    VDrawingObjectType.Ray => new RayElement(source, parentPlot),
                    VDrawingObjectType.HorLine => new HorLineElement(source, parentPlot),
                    VDrawingObjectType.HorRay => new HorRayElement(source, parentPlot),
                    VDrawingObjectType.Rectangle => new RectangleElement(source, parentPlot),
                    _ => null,
                };
            });
        }

        /// <summary>
        /// Distance from P to the ray that starts at A and passes through B: the projection factor
        /// t places P along AB, and a negative t means P is behind the start, so the distance to A
        /// is used. Example: A(0,0), B(10,0), P(-3,4) gives t = -0.3 and distance 5; P(20,3) gives
        /// t = 2, projection (20,0) and distance 3. A zero-length ray also measures to A.
        /// </summary>
        internal static double DistancePointToRay(double px, double py, double ax, double ay, double bx, double by)
        {
            var dx = bx - ax;
            var dy = by - ay;
            var vx = px - ax;
            var vy = py - ay;
            var lenSq = dx * dx + dy * dy;
            if (lenSq == 0)
                return Math.Sqrt(vx * vx + vy * vy);
            var t = (vx * dx + vy * dy) / lenSq;
            if (t < 0)
                return Math.Sqrt(vx * vx + vy * vy);
            var projX = ax + dx * t;
            var projY = ay + dy * t;
            var dxx = px - projX;
            var dyy = py - projY;
            return Math.Sqrt(dxx * dxx + dyy * dyy);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static int IsPointOnRectBorder(double px, double py, double left, double top, double right, double bottom, double eps = 1e-6)
        {
            var minX = left < right ? left : right;
            var maxX = left > right ? left : right;
            var minY = top < bottom ? top : bottom;
            var maxY = top > bottom ? top : bottom;

            if (px < minX - eps || px > maxX + eps || py < minY - eps || py > maxY + eps)
                return -1;

            var withinY = py >= minY - eps && py <= maxY + eps;
            var withinX = px >= minX - eps && px <= maxX + eps;
            if (withinY && Math.Abs(px - left) <= eps) return 0;
            if (withinX && Math.Abs(py - top) <= eps) return 1;
            if (withinY && Math.Abs(px - right) <= eps) return 2;
            if (withinX && Math.Abs(py - bottom) <= eps) return 3;

            return -1;
        }

        /// <summary>
        /// Interpolates the price on the line through the first two points at the given date, and
        /// needs at least two points. Example: p0 (date 100, price 1000), p1 (200, 2000) and date
        /// 150 give t 0.5 and price 1500. For ind above 0, a date outside the two dates or two
        /// equal dates returns the stored point ind as is, so with ind 1 and date 250 you get p1;
        /// ind 0 keeps interpolating, so date 250 gives 2500.
        /// </summary>
        internal static ChartDrawingPoint Calc(long date, List<ChartDrawingPoint> points, int ind)
        {
            var p0 = points[0];
            var p1 = points[1];
            var maxDate = Math.Max(p0.Date, p1.Date);
            var minDate = Math.Min(p0.Date, p1.Date);
            if (ind > 0 && (minDate == maxDate || minDate > date || maxDate < date))
                return points[ind];
            var t = (double)(date - p0.Date) / (p1.Date - p0.Date);
            var price = p0.Price + (p1.Price - p0.Price) * t;
            // The result takes its time frame from the first point.
            return new ChartDrawingPoint() { Date = date, Price = (long)price, TimeFrame = points[0].TimeFrame };
        }

        protected virtual void DrawSelection(ref List<IRenderCommand> res, IRenderOptions options)
        {
            if (_parentArea.Chart.ViewModel?.Symbol is not { } symbol)
                return;
            var points = _source.Points;
            if (points.Count < 1)
                return;
            if ((_parentArea.Parent as ChartArea)?.TimeBar is not { } timeBar)
                return;
            // Each point becomes a pixel position: the centre of its date on the time bar and its
            // real price on the value axis.
            var point2Ds = points.Select(point => new Point((float)timeBar.DataToRectCenter(point.Date, true), (float)_parentArea.ValueAxis.DataToRect(symbol.GetRealPrice(point.Price), IndicatorScaleType.Price, true))).ToArray();
            var col = _source.Color;
            // Each handle is filled with the background colour and then outlined, so it looks
            // hollow; the range shading uses the drawing colour at alpha 50.
            var fillEmpty = RenderInfo.GetFillPaint(_parentArea.Chart.ViewModel, ThemeSettings.Instance.Global.BackColor, false);
            var foregroundPaint = RenderInfo.GetDrawSkPaint(_parentArea.Chart.ViewModel, col, 1, 0f, true);
            var fillBorder = RenderInfo.GetFillPaint(_parentArea.Chart.ViewModel, col, false);
            var fillArea = RenderInfo.GetFillPaint(_parentArea.Chart.ViewModel, Color.FromArgb(50, col.R, col.G, col.B), false);
            var state = SaveCommand.Add(res);
            // The clip runs from the plot's left edge to the left edge of the value axis, so
            // handles never spill onto the axis.
            ClipRectCommand.Add(res, new SKRect(_parentArea.Rect.Left, _parentArea.Rect.Top, _parentArea.ValueAxis.Rect.Left, _parentArea.Rect.Bottom));
            foreach (var item in point2Ds) {
                DrawOvalCommand.Add(res, new SKRect((float)(item.X - Eps), (float)(item.Y - Eps), (float)(item.X + Eps), (float)(item.Y + Eps)), fillEmpty);
                DrawOvalCommand.Add(res, new SKRect((float)(item.X - Eps), (float)(item.Y - Eps), (float)(item.X + Eps), (float)(item.Y + Eps)), foregroundPaint);
            }
            // Ranges and labels go in a second save block without the clip, so they can draw on
            // the axes themselves.
            RestoreCommand.Add(res, state);
            state = SaveCommand.Add(res);
            // Range shading spans the first two points on both axes; labels are drawn for every
            // point.
            if (point2Ds.Length > 1)
            {
                timeBar.RenderRange(ref res, (int)point2Ds[0].X, (int)point2Ds[1].X, fillArea);
                _parentArea.ValueAxis.RenderRange(ref res, (int)point2Ds[0].Y, (int)point2Ds[1].Y, fillArea);
            }
            for (var i = 0; i < points.Count; i++) {
                var item = points[i];
                _parentArea.ValueAxis.RenderLabel(ref res, symbol.GetRealPrice(item.Price), fillBorder, _parentArea.BackTextPaint, false);
                timeBar.RenderLabel(ref res, points[i].Date, fillBorder, _parentArea.BackTextPaint);
            }
            RestoreCommand.Add(res, state);
        }

        /// <summary>
        /// Canvas version used for live drawing: a price and date of -1 mean no cursor point. With
        /// both -1 the temporary points are shown if there are any; otherwise a cursor point is
        /// appended when both values are set, or when the drawing has no points yet. Ranges and
        /// labels appear only while the drawing is selected.
        /// </summary>
        protected virtual void DrawSelection(SKCanvas canvas, IRenderOptions options, long price, long date) {
            if (_parentArea.Chart.ViewModel?.Symbol is not { } symbol)
                return;
            var points = _source.Points.ToList();
            if (price == date && date == -1 && _source.TempPoints.Count > 0) points = _source.TempPoints.ToList();
            else if (points.Count == 0 || price != -1 && date != -1) points.Add(new ChartDrawingPoint() { Date = date, Price = price, });
            if (points.Count < 1)
                return;
            if ((_parentArea.Parent as ChartArea)?.TimeBar is not { } timeBar)
                return;
            var point2Ds = points.Select(point => new Point((float)timeBar.DataToRectCenter(point.Date, true), (float)_parentArea.ValueAxis.DataToRect(symbol.GetRealPrice(point.Price), IndicatorScaleType.Price, true))).ToArray();
            var col = _source.Color;
            var fillEmpty = RenderInfo.GetFillPaint(_parentArea.Chart.ViewModel, ThemeSettings.Instance.Global.BackColor, false);
            var foregroundPaint = RenderInfo.GetDrawSkPaint(_parentArea.Chart.ViewModel, col, 1, 0f, true);
            var fillBorder = RenderInfo.GetFillPaint(_parentArea.Chart.ViewModel, col, false);
            var fillArea = RenderInfo.GetFillPaint(_parentArea.Chart.ViewModel, Color.FromArgb(50, col.R, col.G, col.B), false);
            var state = canvas.Save();
            canvas.ClipRect(new SKRect(_parentArea.Rect.Left, _parentArea.Rect.Top, _parentArea.ValueAxis.Rect.Left, _parentArea.Rect.Bottom), SKClipOperation.Intersect, false);
            foreach (var item in point2Ds)
            {
                canvas.DrawOval(new SKRect((float)(item.X - Eps), (float)(item.Y - Eps), (float)(item.X + Eps), (float)(item.Y + Eps)), fillEmpty);
                canvas.DrawOval(new SKRect((float)(item.X - Eps), (float)(item.Y - Eps), (float)(item.X + Eps), (float)(item.Y + Eps)), foregroundPaint);
            }
            // Drops the handle clip; RestoreToCount below unwinds to the level saved at the start.
            canvas.Restore();
            if (this.IsSelected)
            {
                if (point2Ds.Length > 1)
                {
                    timeBar.RenderRange(canvas, (int)point2Ds[0].X, (int)point2Ds[1].X, fillArea);
                    _parentArea.ValueAxis.RenderRange(canvas, (int)point2Ds[0].Y, (int)point2Ds[1].Y, fillArea);
                }
                for (var i = 0; i < points.Count; i++) {
                    var item = points[i];
                    _parentArea.ValueAxis.RenderLabel(canvas, symbol.GetRealPrice(item.Price), fillBorder, _parentArea.BackTextPaint, false);
                    timeBar.RenderLabel(canvas, points[i].Date, fillBorder, _parentArea.BackTextPaint);
                }
            }
            canvas.RestoreToCount(state);
        }

        /// <summary>
        /// Hit distance for a segment: a point within Eps of either end counts as 0, a point left
        /// of both ends or right of both ends gives double.MaxValue, and anything else gets its
        /// perpendicular distance to the line. Example: A(0,0), B(10,10), P(5,0) gives |5*10 -
        /// 0*10| / sqrt(200), about 3.54. For a vertical segment any px not equal to ax falls
        /// outside the x-span.
        /// </summary>
        internal static double DistancePointToLine(double px, double py, double ax, double ay, double bx, double by)
        {
            if (Distance(px, py, ax, ay) <= Eps || Distance(px, py, bx, by) <= Eps)
                return 0;

            if (px < ax && px < bx)
                return double.MaxValue;
            if (px > ax && px > bx)
                return double.MaxValue;

            double dx = bx - ax;
            double dy = by - ay;
            if (dx == 0 && dy == 0)
                return Math.Sqrt((px - ax) * (px - ax) + (py - ay) * (py - ay));
            var numerator = Math.Abs((px - ax) * dy - (py - ay) * dx);
            var denominator = Math.Sqrt(dx * dx + dy * dy);
            if (denominator == 0)
                return double.MaxValue;
            return numerator / denominator;
        }

        internal static double Distance(double x1, double y1, double x2, double y2) {
            var dx = x2 - x1;
            var dy = y2 - y1;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Base drawings count as complete; overrides can report unfinished creation, which turns
        /// UsePrice off.
        /// </summary>
        internal virtual bool CompleteCreation()
        {
            return true;
        }
    }
}
