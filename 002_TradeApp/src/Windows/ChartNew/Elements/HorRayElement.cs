/*
 * Draws and drags a horizontal ray that starts at the bar center of its stored date and runs right
 * to the left edge of the value axis, at the stored price. RenderBackground queues render commands
 * for the stored point and is skipped while InInteraction is set. RenderForeground paints directly
 * onto a Skia canvas, taking the date and price of the first temp point when none are given.
 * OnMouseDown records the press position and time. OnMouseMove rewrites the temp point from that
 * offset or from a magnet snap, and OnMouseUp applies it and pushes the drawing to the symbol's
 * VDrawings. The hit tests reject clicks left of the ray's start.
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

internal sealed class HorRayElement : ChartDrawingObject
{
    /// <summary>
    /// Pixel position of the press, set in OnMouseDown; OnMouseMove measures the vertical drag from
    /// its Y.
    /// </summary>
    private Point _mousePressedLocation;
    /// <summary>
    /// Time under the press X; OnMouseMove subtracts it from the current time to get the date
    /// shift.
    /// </summary>
    private long _mousePressedDate;

    public HorRayElement(VDrawingObject source, PlotArea parentPlot) : base(source, parentPlot) { }

    public override void RenderBackground(ref List<IRenderCommand> res, IRenderOptions options)
    {
        // While dragging, the stored point is stale, so nothing is queued until OnMouseUp applies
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
        var time = (_parentArea.Parent as ChartArea)?.TimeBar;
        if (time is null) return;

        // The ray's start X is the center of the bar at the stored date, not the plot's left edge.
        float left = time.DataToRectCenter(points[0].Date);
        // Snaps the price Y to device pixels: it is scaled by Scale, passed through FastRound,
        // then divided back. With Scale 2 and Y 80.3, the scaled value is 160.6; if that rounds to
        // 161, the Y becomes 80.5.
        float hl = FastRound(scale * _parentArea.ValueAxis.DataToRect(sym.GetRealPrice(points[0].Price), IndicatorScaleType.Price)) * rtOne;

        // The save token lets RestoreCommand remove the clip, so later queued commands are
        // unaffected.
        var _1 = SaveCommand.Add(res);

        ClipRectCommand.Add(res, _parentArea.Rect);
        // The ray runs from the start X to the value axis. Thickness is divided by Scale so the
        // scaled stroke covers Thick device pixels.
        DrawLineCommand.Add(res, new(left, hl), new(_parentArea.ValueAxis.Rect.Left, hl), RenderInfo.GetDrawSkPaint(vm, _source.Color, _source.Thick / _parentArea.Chart.Scale, 0, true, new(_source.DashStyle)), true);

        // Selection marks are queued inside the same save and clip.
        if (IsSelected) DrawSelection(ref res, options);

        RestoreCommand.Add(res, _1);
    }
    public override void RenderForeground(SkiaSharp.SKCanvas canvas, IRenderOptions options, long date, long price)
    {
        var sym = options.Symbol;
        if (sym is null) return;
        var vm = _parentArea.Chart.ViewModel;
        if (vm is null) return;

        // Date and price both -1 mean no explicit position, so both are taken from the first temp
        // point. Unlike the full line, the ray needs the date for its start X.
        if (price == date && date == -1 && _source.TempPoints.Count > 0)
        {
            date = _source.TempPoints[0].Date;
            price = _source.TempPoints[0].Price;
        }

        var time = (_parentArea.Parent as ChartArea)?.TimeBar;
        if (time is null) return;

        float scale = _parentArea.Chart.Scale;
        float rtOne = 1 / scale;
        float left = time.DataToRectCenter(date);
        float hl = FastRound(scale * _parentArea.ValueAxis.DataToRect(sym.GetRealPrice(price), IndicatorScaleType.Price)) * rtOne;
        // Alpha is forced to 255, so any transparency in _source.Color does not apply here.
        var color = Avalonia.Media.Color.FromArgb(255, _source.Color.R, _source.Color.G, _source.Color.B);

        // RestoreToCount(state) at the end removes the clip applied below.
        int state = canvas.Save();

        canvas.ClipRect(_parentArea.Rect, SkiaSharp.SKClipOperation.Intersect);
        canvas.DrawLine(new(left, hl), new(_parentArea.ValueAxis.Rect.Left, hl), RenderInfo.GetDrawSkPaint(vm, color, _source.Thick / _parentArea.Chart.Scale, 0, true, new(_source.DashStyle)));
        DrawSelection(canvas, options, price, date);

        canvas.RestoreToCount(state);
    }

    /// <summary>
    /// Hit test: the cursor must lie left of the value axis, at or right of the start bar center,
    /// and within 6 pixels of the price Y. With the start at X 120 and the line at Y 300, a cursor
    /// at (150, 304) hits, but one at (110, 300) misses.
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

        var time = (_parentArea.Parent as ChartArea)?.TimeBar;
        if (time is null) return null;

        float left = time.DataToRectCenter(points[0].Date);
        if (cursorLocation.X < left)
            return null;

        // Compares against the unrounded integer Y rather than the pixel-snapped render Y.
        int line = _parentArea.ValueAxis.DataToRect(sym.GetRealPrice(points[0].Price), IndicatorScaleType.Price);
        if (Math.Abs(cursorLocation.Y - line) > 6)
            return null;

        return this;
    }

    public override bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
    {
        // A missing view model, symbol or time bar cancels the drag and reports the move as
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
            // up. Only a positive result snaps; y, the price and the date then come from it.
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

            // The pixel offset becomes a price delta through ScalarToData and GetLongPrice. A zero
            // offset gives 0 without conversion, and dt shifts the start date.
            double changeY = y - _mousePressedLocation.Y;
            long dt = time.RectToData((int)loc.X) - _mousePressedDate;
            long dp = (changeY == 0) ? 0 : sym.GetLongPrice(_parentArea.ValueAxis.ScalarToData((int)changeY, IndicatorScaleType.Price));

            // Values of -1 mean there was no magnet hit, so the stored point moves by dt and -dp.
            // Otherwise the snapped date and price replace it outright. Points stays unchanged
            // until OnMouseUp calls ApplyTempPoints.
            _source.SetTempPoints([new() { Date = (newDate == -1) ? _source.Points[0].Date + dt : newDate, Price = (newPrice == -1) ? _source.Points[0].Price - dp : sym.GetLongPrice(newPrice), TimeFrame = vm.TimeFrame }]);

            return true;
        }
        return base.OnMouseMove(modifiers, pos);
    }

    /// <summary>
    /// Commits a drag by applying the temp point and updating VDrawings. Whether or not a drag was
    /// active, the drawing is then selected and true is returned, unless a guard fails.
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
    /// A right click asks the view model to delete the hovered object; other non-left buttons are
    /// ignored. A left press starts a drag, selects this drawing and records the press. It then
    /// checks the ray bounds, and any failure cancels the drag.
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

        // Projects the stored points to pixels with DataToRect; pts[0] supplies both the start X
        // and the line Y for the checks below.
        Point[] pts = [.. _source.Points.Select(point => new Point(time.DataToRect(point.Date), _parentArea.ValueAxis.DataToRect(sym.GetRealPrice(point.Price), IndicatorScaleType.Price)))];
        if (pts.Length > 0)
        {
            // A press left of the ray's start is a miss.
            if (_mousePressedLocation.X < pts[0].X)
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

        // With no stored points the drag is cancelled and the base class handles the press.
        InInteraction = false;
        return base.OnMouseDown(modifiers, pos);
    }

    /// <summary>
    /// Creation is complete once exactly one point has been placed.
    /// </summary>
    internal override bool CompleteCreation()
        => _source.Points.Count == 1;
}
