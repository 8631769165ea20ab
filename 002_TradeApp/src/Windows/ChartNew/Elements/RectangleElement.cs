using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;
using SkiaSharp;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Interfaces;
using TradeApp.Windows.Chart.Drawings;
using Point = Avalonia.Point;

namespace TradeApp.Windows.ChartNew.Elements;

/// <summary>
/// Rectangle drawn between two chart points (opposite corners): a translucent fill of its colour
/// with a border; a corner can be dragged, or the whole rectangle from inside it, with optional
/// magnet snapping, as a line's ends and body are.
/// </summary>
internal sealed class RectangleElement : ChartDrawingObject
{
    /// <summary>Alpha of the fill; the border keeps the stored colour.</summary>
    private const byte FillAlpha = 50;

    /// <summary>
    /// Pointer position, time under it and grabbed corner (0 or 1, or -1 for the whole rectangle),
    /// captured on mouse down and used as the reference for every later move.
    /// </summary>
    Point mouseDownInitLocation;
    long mouseDownDataOffset;
    int mouseDownPoint;

    public RectangleElement(VDrawingObject source, PlotArea parentPlot) : base(source, parentPlot) { }

    public override void RenderBackground(ref List<IRenderCommand> res, Windows.DOM.Elements.IRenderOptions options)
    {
        // While dragging, the rectangle is drawn by RenderForeground from the temporary points.
        if (InInteraction)
            return;
        var symbol = options.Symbol;
        var chart = _parentArea.Chart.ViewModel;
        if (symbol == null || chart == null || _source.Points.Count < 2)
            return;

        if (!TryGetRect(_source.Points, symbol, out var rect))
            return;

        var res2 = SaveCommand.Add(res);
        ClipRectCommand.Add(res, _parentArea.Rect);
        DrawRectCommand.Add(res, rect, RenderInfo.GetFillPaint(chart, FillColor(), false));
        DrawRectCommand.Add(res, rect,
            RenderInfo.GetDrawSkPaint(chart, _source.Color, _source.Thick / _parentArea.Chart.Scale, 0, true, new(_source.DashStyle)));

        if (IsSelected)
            DrawSelection(ref res, options);

        RestoreCommand.Add(res, res2);
    }

    public override void RenderForeground(SKCanvas canvas, Windows.DOM.Elements.IRenderOptions options, long date, long price)
    {
        var symbol = options.Symbol;
        var chart = _parentArea.Chart.ViewModel;
        if (symbol == null || chart == null)
            return;

        var points = _source.Points;
        // A date and price of -1 draw the temporary drag points instead of the stored ones.
        if (price == date && date == -1 && _source.TempPoints.Count > 0)
            points = _source.TempPoints;

        var saveState = canvas.Save();
        canvas.ClipRect(_parentArea.Rect);

        // A rectangle under construction has one point; its other corner follows the cursor.
        if (points.Count > 0)
        {
            var corners = points.Count > 1
                ? points.Take(2).ToList()
                : [points[0], new ChartDrawingPoint { Date = date, Price = price, TimeFrame = points[0].TimeFrame }];
            if (TryGetRect(corners, symbol, out var rect))
            {
                canvas.DrawRect(rect, RenderInfo.GetFillPaint(chart, FillColor(), false));
                canvas.DrawRect(rect, RenderInfo.GetDrawSkPaint(chart, Avalonia.Media.Color.FromArgb(255, _source.Color.R, _source.Color.G, _source.Color.B),
                    _source.Thick / _parentArea.Chart.Scale, 0, true, new(_source.DashStyle)));
            }
        }

        DrawSelection(canvas, options, price, date);

        canvas.RestoreToCount(saveState);
    }

    public override IMouseInteractionObject OnMouseHover(Point cursorLocation)
    {
        var symbol = _parentArea.Chart.ViewModel?.Symbol;
        if (symbol == null || _source.Points.Count < 2)
            return null;

        // Hovering over the value axis never selects the rectangle.
        if (cursorLocation.X > _parentArea.ValueAxis.Rect.Left)
            return null;

        if (!TryGetRect(_source.Points, symbol, out var rect))
            return null;

        // Inside the rectangle or within 6 pixels of its border.
        var hit = SKRect.Inflate(rect, 6, 6);
        return hit.Contains((float)cursorLocation.X, (float)cursorLocation.Y) ? this : null;
    }

    public override bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
    {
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
            
            // Magnet snapping applies only when one corner is being moved, never when the whole
            // rectangle is dragged.
            if(chart.UseMagnet && mouseDownPoint >= 0)
            {
                var (min, max) = timeBar.RectToDataRange((int)newPos.X);
                var (neatestTime, neartestPrice) = _parentArea.GetNeatestPrice(min, max, (int)newPos.Y);
                // A non-positive price means nothing was found to snap to, and the raw pointer
                // position is used.
                if (neartestPrice > 0)
                {
                    toValue = _parentArea.ValueAxis.DataToRect(neartestPrice, IndicatorScaleType.Price);
                    actualPrice = neartestPrice;
                    actualTime = neatestTime;
                }
            }
            
            // The shift is measured from the mouse-down position, not from the last move, so the
            // original points are offset once and errors never add up.
            var toShiftY = toValue - mouseDownInitLocation.Y;
            var toShiftX = timeBar.RectToData((int)newPos.X) - mouseDownDataOffset;
            var priceDelta = toShiftY == 0 ? 0 : symbol.GetLongPrice(_parentArea.ValueAxis.ScalarToData((int)toShiftY, IndicatorScaleType.Price));
        
            _source.SetTempPoints(
            [
                new()
                {
                    // An end that is not grabbed keeps its stored value. A moved end takes either
                    // the snapped time and price or the stored value plus the shift; price is
                    // subtracted because screen Y grows downward.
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
            
            // The temporary points become permanent only on release, and only then is the drawings
            // store updated.
            _source.ApplyTempPoints();
            symbol.VDrawings.Update(_source, null);
            
            InInteraction = false;
        }
        
        // The rectangle is selected on release even when no drag took place.
        _parentArea.SetSelectedDrawing(this);

        return true;
    }

    public override bool OnMouseDown(KeyModifiers modifiers, PointerPoint pos)
    {
        var mouseEvent = pos.Properties;

        var chart = _parentArea.Chart.ViewModel;
        if (chart == null)
            return false;

        // A right click deletes the object under the cursor rather than starting a drag.
        if (mouseEvent.IsRightButtonPressed)
        {
            chart.DeleteHoveredObject();
            return false;
        }

        if (!mouseEvent.IsLeftButtonPressed)
            return false;

        var symbol = chart.Symbol;
        var timeBar = (_parentArea.Parent as ChartArea)?.TimeBar;
        if (symbol == null || timeBar == null)
            return false;

        InInteraction = true;
        if (_parentArea.Chart.SelectedDrawing != this)
            _parentArea.SetSelectedDrawing(this);

        mouseDownInitLocation = pos.Position;
        mouseDownDataOffset = timeBar.RectToData((int)mouseDownInitLocation.X);
        mouseDownPoint = -1;

        var points = _source.Points;
        // A click within 12 pixels of a corner grabs that corner; the first point wins when both
        // are close.
        for (var i = 0; i < points.Count; i++)
        {
            var x = timeBar.DataToRectCenter(points[i].Date);
            var y = _parentArea.ValueAxis.DataToRect(symbol.GetRealPrice(points[i].Price), IndicatorScaleType.Price);
            if (Distance(x, y, mouseDownInitLocation.X, mouseDownInitLocation.Y) < 12)
            {
                mouseDownPoint = i;
                return true;
            }
        }

        // Otherwise a click inside (or within 6 pixels of) the rectangle moves it whole.
        if (points.Count > 1 && TryGetRect(points, symbol, out var rect)
            && SKRect.Inflate(rect, 6, 6).Contains((float)mouseDownInitLocation.X, (float)mouseDownInitLocation.Y))
            return true;

        InInteraction = false;
        return base.OnMouseDown(modifiers, pos);
    }

    /// <summary>
    /// Creation is finished only once exactly two points exist.
    /// </summary>
    internal override bool CompleteCreation()
    {
        return _source.Points.Count == 2;
    }

    private Avalonia.Media.Color FillColor() =>
        Avalonia.Media.Color.FromArgb(FillAlpha, _source.Color.R, _source.Color.G, _source.Color.B);

    /// <summary>The screen rectangle between the first two points, whatever their order.</summary>
    private bool TryGetRect(IReadOnlyList<ChartDrawingPoint> points, Models.TradingSystem.Symbol symbol, out SKRect rect)
    {
        rect = SKRect.Empty;
        var timeBar = (_parentArea.Parent as ChartArea)?.TimeBar;
        if (timeBar == null || points.Count < 2)
            return false;

        float x1 = timeBar.DataToRectCenter(points[0].Date);
        float x2 = timeBar.DataToRectCenter(points[1].Date);
        float y1 = _parentArea.ValueAxis.DataToRect(symbol.GetRealPrice(points[0].Price), IndicatorScaleType.Price);
        float y2 = _parentArea.ValueAxis.DataToRect(symbol.GetRealPrice(points[1].Price), IndicatorScaleType.Price);
        rect = new SKRect(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));
        return true;
    }
}
