/*
 * Draws and drags a horizontal line at one stored price, running from the plot area's left edge to
 * the left edge of the value axis. RenderBackground queues render commands for the stored point
 * and is skipped while InInteraction is set. RenderForeground paints straight onto a Skia canvas
 * at a given price, taking the first temp point when no price is given. A drag starts in
 * OnMouseDown, which records the press position and time. OnMouseMove rewrites the temp point from
 * the offset or a magnet snap, and OnMouseUp applies the temp point and pushes the drawing to the
 * symbol's VDrawings.
 */
using Avalonia;
using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.ChartNew;
using TradeApp.Windows.DOM.Elements;

namespace TradeApp.Windows.ChartNew.Elements;

internal sealed class HorLineElement : ChartDrawingObject
{
    /// <summary>
    /// Pixel position of the press, set in OnMouseDown; OnMouseMove measures the vertical drag from
    /// its Y.
    /// </summary>
    private Point _mousePressedLocation;
    /// <summary>
    /// Time under the press X; OnMouseMove subtracts it from the time under the cursor to get the
    /// date shift.
    /// </summary>
    private long _mousePressedDate;

    public HorLineElement(VDrawingObject source, PlotArea parentPlot) : base(source, parentPlot) { }

    public override void RenderBackground(ref List<IRenderCommand> res, IRenderOptions options)
    {
        // During a drag the stored point is stale, so nothing is queued until OnMouseUp applies
        // the temp point.
        if (InInteraction) return;

        List<ChartDrawingPoint> points = _source.Points;
        var sym = options.Symbol;
        float scale = _parentArea.Chart.Scale;
        float rtOne = 1 / scale;

        if (sym is null) return;
        if (points.Count < 1) return;

        var vm = _parentArea.Chart.ViewModel;
        if (vm is null) return;
        // Snaps the line to whole device pixels: the Y is scaled up by Scale, passed through
        // FastRound, then divided back. For example, with Scale 1.5 and Y 100.2 the scaled value
        // is 150.3; if that rounds to 150, the line lands at Y 100.
        float hl = FastRound(scale * _parentArea.ValueAxis.DataToRect(sym.GetRealPrice(points[0].Price), IndicatorScaleType.Price)) * rtOne;

        // The token from SaveCommand lets RestoreCommand drop the clip below, so later commands
        // are not clipped.
        var _1 = SaveCommand.Add(res);

        ClipRectCommand.Add(res, _parentArea.Rect);
        // Thickness is divided by Scale so that, once scaled, the stroke covers Thick device
        // pixels.
        DrawLineCommand.Add(res, new(_parentArea.Rect.Left, hl), new(_parentArea.ValueAxis.Rect.Left, hl), RenderInfo.GetDrawSkPaint(vm, _source.Color, _source.Thick / _parentArea.Chart.Scale, 0, true, new(_source.DashStyle)), true);

        if (IsSelected) DrawSelection(ref res, options);

        RestoreCommand.Add(res, _1);
    }

    public override void RenderForeground(SkiaSharp.SKCanvas canvas, IRenderOptions options, long date, long price)
    {
        var sym = options.Symbol;
        if (sym is null) return;
        var vm = _parentArea.Chart.ViewModel;
        if (vm is null) return;

        // Date and price both -1 mean no explicit position, so the price of the first temp point
        // is used. The date here only reaches DrawSelection.
        if (price == date && date == -1 && _source.TempPoints.Count > 0) price = _source.TempPoints[0].Price;

        float scale = _parentArea.Chart.Scale;
        float rtOne = 1 / scale;
        float hl = FastRound(scale * _parentArea.ValueAxis.DataToRect(sym.GetRealPrice(price), IndicatorScaleType.Price)) * rtOne;
        // Rebuilds the drawing color with alpha forced to 255, ignoring any transparency in
        // _source.Color.
        var color = Avalonia.Media.Color.FromArgb(255, _source.Color.R, _source.Color.G, _source.Color.B);

        // RestoreToCount(state) later removes the clip, so it does not outlive this call.
        int state = canvas.Save();

        canvas.ClipRect(_parentArea.Rect, SkiaSharp.SKClipOperation.Intersect);
        canvas.DrawLine(new(_parentArea.Rect.Left, hl), new(_parentArea.ValueAxis.Rect.Left, hl), RenderInfo.GetDrawSkPaint(vm, color, _source.Thick / _parentArea.Chart.Scale, 0, true, new(_source.DashStyle)));
        DrawSelection(canvas, options, price, date);

        canvas.RestoreToCount(state);
    }

    /// <summary>
    /// Hit test: this object is returned only when the cursor X lies between the plot's left edge
    /// and the value axis, and the cursor Y is within 6 pixels of the line. With the line at Y 200,
    /// a cursor at Y 205 hits and one at Y 207 misses.
    /// </summary>
    public override IMouseInteractionObject OnMouseHover(Point cursorLocation)
    {
        List<ChartDrawingPoint> points = _source.Points;
        if (points.Count < 1) return null;
        var vm = _parentArea.Chart.ViewModel;
        if (vm is null) return null;
        var sym = vm.Symbol;
        if (sym is null) return null;

        if (cursorLocation.X > _parentArea.ValueAxis.Rect.Left)
            return null;

        if (cursorLocation.X < _parentArea.Rect.Left)
            return null;

        // Uses the unrounded integer Y of the price, not the pixel-snapped value used when
        // rendering.
        int line = _parentArea.ValueAxis.DataToRect(sym.GetRealPrice(points[0].Price), IndicatorScaleType.Price);
        if (Math.Abs(cursorLocation.Y - line) > 6)
            return null;

        return this;
    }

    public override bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
    {
        // A missing view model, symbol or time bar ends the drag and reports the move as
        // unhandled.
        if (InInteraction)
        {
            var vm = _parentArea.Chart.ViewModel;
            if (vm is null)
            {
                InInteraction = false;
                return false;
            }

            var sym = vm.Symbol;
            if (sym is null)
            {
                InInteraction = false;
                return false;
            }

            var time = (_parentArea.Parent as ChartArea)?.TimeBar;
            if (time is null)
            {
                InInteraction = false;
                return false;
            }

            var loc = pos.Position;

            double y = loc.Y;
            var newPrice = -1m;
            long newDate = -1;
            // With the magnet on, the nearest price in the time range under the cursor is looked
            // up. Only a positive result snaps: y, the price and the date are then taken from it.
            if (vm.UseMagnet)
            {
                (var leftTime, var rightTime) = time.RectToDataRange((int)loc.X);
                (long date, var price) = _parentArea.GetNeatestPrice(leftTime, rightTime, (int)loc.Y);
                if (price > 0)
                {
                    y = _parentArea.ValueAxis.DataToRect(price, IndicatorScaleType.Price);
                    newPrice = price;
                    newDate = date;
                }
            }

            // The vertical pixel offset becomes a price delta through ScalarToData and
            // GetLongPrice; a zero offset skips the conversion and gives 0.
            double changeY = y - _mousePressedLocation.Y;
            long dt = time.RectToData((int)loc.X) - _mousePressedDate;
            long dp = (changeY == 0) ? 0 : sym.GetLongPrice(_parentArea.ValueAxis.ScalarToData((int)changeY, IndicatorScaleType.Price));

            // Values of -1 mean there was no magnet hit: the stored date shifts by dt and the
            // stored price by -dp. Otherwise the snapped date and price are used as absolute
            // values. Only the temp points change here; Points stays as it is until OnMouseUp.
            _source.SetTempPoints([new() { Date = (newDate == -1) ? _source.Points[0].Date + dt : newDate, Price = (newPrice == -1) ? _source.Points[0].Price - dp : sym.GetLongPrice(newPrice), TimeFrame = vm.TimeFrame }]);

            return true;
        }
        return base.OnMouseMove(modifiers, pos);
    }

    /// <summary>
    /// Ends a drag by applying the temp point and updating the symbol's VDrawings. A release
    /// without a drag still selects this drawing and returns true.
    /// </summary>
    public override bool OnMouseUp(KeyModifiers modifiers, PointerPoint pos)
    {
        if (InInteraction)
        {
            var vm = _parentArea.Chart.ViewModel;
            if (vm is null)
            {
                InInteraction = false;
                return false;
            }

            var sym = vm.Symbol;
            if (sym is null)
            {
                InInteraction = false;
                return false;
            }

            var time = (_parentArea.Parent as ChartArea)?.TimeBar;
            if (time is null)
            {
                InInteraction = false;
                return false;
            }
            _source.ApplyTempPoints();
            sym.VDrawings.Update(_source, null);

            InInteraction = false;
        }

        _parentArea.SetSelectedDrawing(this);
        return true;
    }

    /// <summary>
    /// A right click asks the view model to delete the hovered object, and any other non-left
    /// button is ignored. A left press sets InInteraction, selects this drawing and records the
    /// press. It then repeats the hover bounds, and the drag is cancelled if any of them fail.
    /// </summary>
    public override bool OnMouseDown(KeyModifiers modifiers, PointerPoint pos)
    {
        var props = pos.Properties;

        var vm = _parentArea.Chart.ViewModel;
        if (vm is null) return false;
        if (props.IsRightButtonPressed)
        {
            vm.DeleteHoveredObject();
            return false;
        }
        else if (!props.IsLeftButtonPressed)
            return false;

        var sym = vm.Symbol;
        if (sym is null) return false;

        var time = (_parentArea.Parent as ChartArea)?.TimeBar;
        if (time is null) return false;

        InInteraction = true;

        if (_parentArea.Chart.SelectedDrawing != this)
            _parentArea.SetSelectedDrawing(this);

        _mousePressedLocation = pos.Position;
        _mousePressedDate = time.RectToData((int)_mousePressedLocation.X);

        // Projects the stored points to pixels; only pts[0].Y is checked here, since the X limits
        // come from the plot and axis rectangles.
        Point[] pts = [.. _source.Points.Select(point => new Point(time.DataToRect(point.Date), _parentArea.ValueAxis.DataToRect(sym.GetRealPrice(point.Price), IndicatorScaleType.Price)))];
        if (pts.Length > 0)
        {
            if (_mousePressedLocation.X < _parentArea.Rect.Left)
            {
                InInteraction = false;
                return false;
            }

            if (_mousePressedLocation.X > _parentArea.ValueAxis.Rect.Left)
            {
                InInteraction = false;
                return false;
            }

            if (Math.Abs(_mousePressedLocation.Y - pts[0].Y) > 6)
            {
                InInteraction = false;
                return false;
            }
            return true;
        }

        // With no stored points there is nothing to drag, so the flag is cleared and the base
        // class handles the press.
        InInteraction = false;
        return base.OnMouseDown(modifiers, pos);
    }

    /// <summary>
    /// Creation is complete once exactly one point has been placed.
    /// </summary>
    internal override bool CompleteCreation()
        => _source.Points.Count == 1;
}
