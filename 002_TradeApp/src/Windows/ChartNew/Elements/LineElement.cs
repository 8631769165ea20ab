/*
 * Draws a two-point line on a price plot and lets the user move it with the mouse. Each render
 * maps the stored date and long-form price of each point to pixels through the chart area's time
 * bar and the plot's value axis. It then clips the segment horizontally between the plot's left
 * edge and the value axis. A press in OnMouseDown grabs either one endpoint or the whole line and
 * sets InInteraction. OnMouseMove then writes a preview into the source's temp points, which
 * RenderForeground draws while RenderBackground skips the line. OnMouseUp applies the temp points
 * and pushes the change to the symbol's drawing list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Avalonia.Input;
using SkiaSharp;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Interfaces;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.ChartNew.Elements;
using Point = Avalonia.Point;

namespace TradeApp.Windows.ChartNew.Elements;

internal sealed class LineElement : ChartDrawingObject
{
    /// <summary>
    /// Pixel position of the press that started the current drag; the vertical shift in OnMouseMove
    /// is measured from its Y.
    /// </summary>
    Point mouseDownInitLocation;
    /// <summary>
    /// Time-axis data value under the press X; each move adds the difference from this value to the
    /// stored dates.
    /// </summary>
    long mouseDownDataOffset;
    /// <summary>
    /// Endpoint index grabbed on press (0 or 1), or -1 when the whole line is being dragged.
    /// </summary>
    int mouseDownPoint;

    public LineElement(VDrawingObject source, PlotArea parentPlot) : base(source, parentPlot) { }

    public override void RenderBackground(ref List<IRenderCommand> res, Windows.DOM.Elements.IRenderOptions options)
    {
        // During a drag RenderForeground draws the line from temp points, so the stored position
        // is not drawn here.
        if (InInteraction)
            return;
        // A copy, so endpoints past the last visible time can be replaced below without changing
        // the stored drawing.
        var points = _source.Points.ToList();
        var symbol = options.Symbol;
        if (symbol == null)
            return;
        
        if (points.Count < 2)
            return;
        
        var chart = _parentArea.Chart.ViewModel;
        if (chart == null || Source.Points.Count < 2)
            return;
        
        var timeBar = (_parentArea.Parent as ChartArea)?.TimeBar;
        if (timeBar == null)
            return;
        
        // An endpoint dated after ActualLastVisibleTime is replaced by ChartDrawingObject.Calc
        // evaluated at that time, before any mapping to pixels.
        if (chart.ActualLastVisibleTime < points[0].Date)
            points[0] = ChartDrawingObject.Calc(chart.ActualLastVisibleTime, points, 0);
        if (chart.ActualLastVisibleTime < points[1].Date)
            points[1] = ChartDrawingObject.Calc(chart.ActualLastVisibleTime, points, 1);
        
        var x1 = timeBar.DataToRectCenter(points[0].Date);
        var x2 = timeBar.DataToRectCenter(points[1].Date);
        var y1 = _parentArea.ValueAxis.DataToRect(symbol.GetRealPrice(points[0].Price), IndicatorScaleType.Price);
        var y2 = _parentArea.ValueAxis.DataToRect(symbol.GetRealPrice(points[1].Price), IndicatorScaleType.Price);
        // Nothing is drawn when both ends lie left of the plot, or both lie at or right of the
        // value axis, because the whole segment is outside the drawable band.
        if(x2 <= _parentArea.Rect.Left && x1 <= _parentArea.Rect.Left)
            return;
        if(x2 >= _parentArea.ValueAxis.Rect.Left && x1 >= _parentArea.ValueAxis.Rect.Left)
            return;
        
        // Ends past the value axis or the plot's left edge are moved onto that edge by linear
        // interpolation. For example, x1 = 100, y1 = 50, x2 = 300, y2 = 150 with the axis at 200
        // gives t1 = 0.5, so the right end becomes (200, 100). The left clip then uses the already
        // clipped right end, which lies on the same line. Equal X values, a vertical line, skip
        // clipping.
        if (x2 > x1)
        {
            if (x2 >= _parentArea.ValueAxis.Rect.Left)
            {
                var t1 = (_parentArea.ValueAxis.Rect.Left - x1) / (x2 - x1);
                y2 = (int)(y1 + t1 * (y2 - y1));
                x2 = (int)_parentArea.ValueAxis.Rect.Left;
            }
            if (x1 <= _parentArea.Rect.Left)
            {
                var t2 = (_parentArea.Rect.Left - x2) / (x1 - x2);
                y1 = (int)(y2 + t2 * (y1 - y2));
                x1 = (int)_parentArea.Rect.Left;
            }
        }
        else if (x2 < x1)
        {
            // Mirror case: the line runs right to left, so x2 is checked against the left edge and
            // x1 against the value axis.
            if (x2 <= _parentArea.Rect.Left)
            {
                var t1 = (_parentArea.Rect.Left - x1) / (x2 - x1);
                y2 = (int)(y1 + t1 * (y2 - y1));
                x2 = (int)_parentArea.Rect.Left;
            }
            if (x1 >= _parentArea.ValueAxis.Rect.Left)
            {
                var t2 = (_parentArea.ValueAxis.Rect.Left - x2) / (x1 - x2);
                y1 = (int)(y2 + t2 * (y1 - y2));
                x1 = (int)_parentArea.ValueAxis.Rect.Left;
            }
        }
        
        
        // The returned save index lets RestoreCommand undo the clip after the line and selection
        // are emitted.
        var res2 = SaveCommand.Add(res);
        ClipRectCommand.Add(res, _parentArea.Rect);
        // Stroke width is the drawing's thickness divided by the chart scale, dashed according to
        // the drawing's DashStyle.
        DrawLineCommand.Add(
            res,
            new SKPoint(x1, y1),
            new SKPoint(x2, y2),
            RenderInfo.GetDrawSkPaint(chart, _source.Color, _source.Thick / _parentArea.Chart.Scale, 0, true, new(_source.DashStyle)),
            true
        );
        
        // Selection marks are emitted inside the same clip, before the restore.
        if (IsSelected)
            DrawSelection(ref res, options);
        
        RestoreCommand.Add(res, res2);
    }

    public override void RenderForeground(SKCanvas canvas, Windows.DOM.Elements.IRenderOptions options, long date, long price)
    {
        var points = _source.Points;
        var symbol = options.Symbol;
        if (symbol == null)
            return;
        
        var chart = _parentArea.Chart.ViewModel;
        if (chart == null)
            return;


        // Price and date both -1 means no cursor position was passed; then the drag preview in
        // TempPoints, if any, is drawn instead of the stored points.
        if (price == date && date == -1 && _source.TempPoints.Count > 0)
            points = _source.TempPoints;
        
        var timeBar = (_parentArea.Parent as ChartArea)?.TimeBar;
        if (timeBar == null)
            return;
        
        // Missing endpoints fall back to the cursor date and price. With one stored point the
        // second end follows the cursor, giving a rubber-band line while the drawing is being
        // placed.
        var x1 = timeBar.DataToRectCenter(points.Count > 0 ? points[0].Date : date);
        var x2 = timeBar.DataToRectCenter(points.Count > 1 ? points[1].Date : date);
        var y1 = _parentArea.ValueAxis.DataToRect(symbol.GetRealPrice(points.Count > 0 ? points[0].Price : price), IndicatorScaleType.Price);
        var y2 = _parentArea.ValueAxis.DataToRect(symbol.GetRealPrice(points.Count > 1 ? points[1].Price : price), IndicatorScaleType.Price);

        if (x2 > x1)
        {
            if (x2 >= _parentArea.ValueAxis.Rect.Left)
            {
                var t1 = (_parentArea.ValueAxis.Rect.Left - x1) / (x2 - x1);
                y2 = (int)(y1 + t1 * (y2 - y1));
                x2 = (int)_parentArea.ValueAxis.Rect.Left;
            }
            if (x1 <= _parentArea.Rect.Left)
            {
                var t2 = (_parentArea.Rect.Left - x2) / (x1 - x2);
                y1 = (int)(y2 + t2 * (y1 - y2));
                x1 = (int)_parentArea.Rect.Left;
            }
        }
        else if (x2 < x1)
        {
            if (x2 <= _parentArea.Rect.Left)
            {
                var t1 = (_parentArea.Rect.Left - x1) / (x2 - x1);
                y2 = (int)(y1 + t1 * (y2 - y1));
                x2 = (int)_parentArea.Rect.Left;
            }
            if (x1 >= _parentArea.ValueAxis.Rect.Left)
            {
                var t2 = (_parentArea.ValueAxis.Rect.Left - x2) / (x1 - x2);
                y1 = (int)(y2 + t2 * (y1 - y2));
                x1 = (int)_parentArea.ValueAxis.Rect.Left;
            }
        }
        else if (points.Count == 0)
        {
            x2 = (int)_parentArea.ValueAxis.Rect.Left;
            x1 = (int)_parentArea.Rect.Left;
        }

        // Alpha is forced to 255, so this line is opaque whatever alpha the stored color has.
        var lineColor = Avalonia.Media.Color.FromArgb(255, _source.Color.R, _source.Color.G, _source.Color.B);
        
        // Canvas state is saved so that RestoreToCount undoes the clip to the plot rectangle.
        var saveState = canvas.Save();
        canvas.ClipRect(_parentArea.Rect);

        // With no points, only the selection marks below are drawn.
        if (points.Count > 0)
            canvas.DrawLine(
                new SKPoint(x1, y1),
                new SKPoint(x2, y2),
                RenderInfo.GetDrawSkPaint(chart, lineColor, _source.Thick / _parentArea.Chart.Scale, 0, true, new(_source.DashStyle))
            );

        // Selection marks are drawn on every call, with the cursor date and price passed through.
        DrawSelection(canvas, options, price, date);
        
        canvas.RestoreToCount(saveState);
    }

    public override IMouseInteractionObject OnMouseHover(Point cursorLocation)
    {
        var points = _source.Points;  
        if (points.Count < 2)
            return null;

        var chart = _parentArea.Chart.ViewModel;
        if (chart == null)
            return null;
        
        var symbol = chart.Symbol;
        if (symbol == null)
            return null;
        
        // A cursor over the value axis never hits the line.
        if (cursorLocation.X > _parentArea.ValueAxis.Rect.Left)
            return null;

        var timeBar = (_parentArea.Parent as ChartArea)?.TimeBar;
        if (timeBar == null)
            return null;
        
        var x1 = timeBar.DataToRectCenter(points[0].Date);
        var y1 = _parentArea.ValueAxis.DataToRect(symbol.GetRealPrice(points[0].Price), IndicatorScaleType.Price);
        
        var x2 = timeBar.DataToRectCenter(points[1].Date);
        var y2 = _parentArea.ValueAxis.DataToRect(symbol.GetRealPrice(points[1].Price), IndicatorScaleType.Price);

        // A hit needs the cursor within 6 px of the line through the two endpoint pixels, as
        // DistancePointToLine measures it; returning this makes the line the hovered object.
        if (DistancePointToLine(cursorLocation.X, cursorLocation.Y, x1, y1, x2, y2) > 6)
            return null;
        
        return this;
    }

    public override bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
    {
        // Only a drag started by OnMouseDown is handled here. A missing chart, symbol or time bar
        // ends the drag and returns false.
        if (InInteraction)
        {
            var chart = _parentArea.Chart.ViewModel;
            if (chart == null)
            {
                InInteraction = false;
                return false;
            }

            var symbol = chart.Symbol;
            if(symbol == null)
            {
                InInteraction = false;
                return false;
            }

            var timeBar = (_parentArea.Parent as ChartArea)?.TimeBar;
            if(timeBar == null)
            {
                InInteraction = false;
                return false;
            }

            var newPos = pos.Position;

            var toValue = newPos.Y;
            
            var actualPrice = decimal.MinusOne;
            var actualTime = -1L;
            
            // Magnet snapping applies only when an endpoint is grabbed. The bar range under the
            // cursor is searched for the nearest price, and a positive result replaces the target
            // Y and the endpoint's date and price.
            if(chart.UseMagnet && mouseDownPoint >= 0)
            {
                var (min, max) = timeBar.RectToDataRange((int)newPos.X);
                var (neatestTime, neartestPrice) = _parentArea.GetNeatestPrice(min, max, (int)newPos.Y);
                if (neartestPrice > 0)
                {
                    toValue = _parentArea.ValueAxis.DataToRect(neartestPrice, IndicatorScaleType.Price);
                    actualPrice = neartestPrice;
                    actualTime = neatestTime;
                }
            }
            
            // Shifts are measured from the press, not from the last move, and added to the stored
            // Points, so repeated moves do not accumulate. The X shift is in time-axis data units;
            // the Y shift is converted from pixels to a long price.
            var toShiftY = toValue - mouseDownInitLocation.Y;
            var toShiftX = timeBar.RectToData((int)newPos.X) - mouseDownDataOffset;
            var priceDelta = toShiftY == 0 ? 0 : symbol.GetLongPrice(_parentArea.ValueAxis.ScalarToData((int)toShiftY, IndicatorScaleType.Price));
        
            // The end that was not grabbed keeps its stored values. With mouseDownPoint -1 both
            // ends get the same time and price shift, so the line moves without changing slope.
            _source.SetTempPoints(
            [
                new()
                {
                    Date = mouseDownPoint == 1 ? _source.Points[0].Date : actualTime == -1 ? _source.Points[0].Date + toShiftX : actualTime,
                    TimeFrame = chart.TimeFrame,
                    Price = mouseDownPoint == 1 ? _source.Points[0].Price : actualPrice == decimal.MinusOne ? _source.Points[0].Price - priceDelta : symbol.GetLongPrice(actualPrice)
                },
                new()
                {
                        Date = mouseDownPoint == 0 ? _source.Points[1].Date : actualTime == -1 ? _source.Points[1].Date + toShiftX : actualTime,
                        TimeFrame = chart.TimeFrame,
                        Price = mouseDownPoint == 0 ? _source.Points[1].Price : actualPrice == decimal.MinusOne ? _source.Points[1].Price - priceDelta : symbol.GetLongPrice(actualPrice)
                }
            ]);
        
            return true;
        }
        else
            return base.OnMouseMove(modifiers, pos);
    }

    public override bool OnMouseUp(KeyModifiers modifiers, PointerPoint pos)
    {
        // Ending a drag commits the temp points to the stored points and sends the changed drawing
        // to the symbol's drawing collection.
        if (InInteraction)
        {
            var chart = _parentArea.Chart.ViewModel;
            if(chart == null)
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

            var timeBar = (_parentArea.Parent as ChartArea)?.TimeBar;
            if(timeBar == null)
            {
                InInteraction = false;
                return false;
            }
            
            _source.ApplyTempPoints();
            symbol.VDrawings.Update(_source, null);
            
            InInteraction = false;
        }
        
        // Reached with or without a drag, so a plain click also selects the line; returning true
        // marks the event as handled.
        _parentArea.SetSelectedDrawing(this);

        return true;
    }

    public override bool OnMouseDown(KeyModifiers modifiers, PointerPoint pos)
    {
        var points = _source.Points;
        
        var mouseEvent = pos.Properties;

        var chart = _parentArea.Chart.ViewModel;
        if (chart == null)
            return false;

        // A right click deletes the hovered object and does not start a drag.
        if (mouseEvent.IsRightButtonPressed)
        {
            chart.DeleteHoveredObject();
            return false;
        }

        if (!mouseEvent.IsLeftButtonPressed)
            return false;
            
            
        var symbol = chart.Symbol;
        if (symbol == null)
            return false;
        
        var timeBar = (_parentArea.Parent as ChartArea)?.TimeBar;
        if (timeBar == null)
            return false;

        // Set before hit testing and cleared again on each path that returns without a hit.
        InInteraction = true;
        if (_parentArea.Chart.SelectedDrawing != this)
            _parentArea.SetSelectedDrawing(this);
        
        // The press position and its time value are the base for the shifts computed in
        // OnMouseMove.
        mouseDownInitLocation = pos.Position;
        mouseDownDataOffset = timeBar.RectToData((int)mouseDownInitLocation.X);
        mouseDownPoint = -1;
        
        var pointsAsPixels = points.Select(point => new Point(
            timeBar.DataToRectCenter(point.Date),
            _parentArea.ValueAxis.DataToRect(symbol.GetRealPrice(point.Price), IndicatorScaleType.Price)
        )).ToArray();
        
        // The first endpoint within 12 px is grabbed. This radius is wider than the 6 px line
        // tolerance, so a press near an end moves that end rather than the whole line.
        for (var i = 0; i < pointsAsPixels.Length; i++)
            if (Distance(pointsAsPixels[i].X, pointsAsPixels[i].Y, mouseDownInitLocation.X, mouseDownInitLocation.Y) < 12)
            {
                mouseDownPoint = i;
                return true;
            }

        // A press near the line body but on neither endpoint leaves mouseDownPoint at -1, which
        // drags the whole line.
        if (pointsAsPixels.Length > 1)
        {
            if (DistancePointToLine(mouseDownInitLocation.X, mouseDownInitLocation.Y, pointsAsPixels[0].X, pointsAsPixels[0].Y, pointsAsPixels[1].X,pointsAsPixels[1].Y) > 6)
            {
                InInteraction = false;
                return false;
            }
            
            return true;
        }
        
        // With fewer than two points there is no body to hit, so the base class handles the press.
        InInteraction = false;
        return base.OnMouseDown(modifiers, pos);
    }

    /// <summary>
    /// Creation counts as finished once exactly two points have been placed.
    /// </summary>
    internal override bool CompleteCreation()
    {
        return _source.Points.Count == 2;
    }
}
