/*
 * Draws a two-point ray on a chart plot and lets the user drag it. RenderBackground emits render
 * commands for the stored points and skips them while a drag is running. RenderForeground paints
 * straight onto a canvas, using the temp points or the cursor date and price where points are
 * missing. The mouse path is down, then move, then up. OnMouseDown picks an endpoint or the whole
 * line and records the origin, OnMouseMove writes shifted temp points into the source, and
 * OnMouseUp applies them and passes the source to symbol.VDrawings.Update.
 */
using TradeApp.Core.Attributes;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using DashStyle = TradeApp.Core.Enums.DashStyle;
using SkiaSharp;
using TradeApp.Controls.Render.Commands;
using TradeApp.Controls.Render;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Render.EngineElements;
using TradeApp.Models;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.ChartNew;
using TradeApp.Windows.DOM.Elements;

namespace TradeApp.Windows.ChartNew.Elements;

/// <summary>
/// Each screen end is extended to the plot's left edge or the value axis's left edge, and the
/// drawing is clipped to the plot rectangle.
/// </summary>
internal sealed class RayElement : ChartDrawingObject
{
  #region Fields
  /// <summary>На какую зону мышка нажала в прошлый раз</summary>
  private Point _originPoint;

  /// <summary>Позиция времени мышки</summary>
  private long _originTime;

  /// <summary>Какая точка перемещается</summary>
  private int _movedPointIndex;
  #endregion

  #region Constructors
  public RayElement(VDrawingObject source, PlotArea parentPlot) : base(source, parentPlot) { }
  #endregion

  #region Methods

  [Method]
  public override void RenderBackground(ref List<IRenderCommand> res, IRenderOptions options)
  {
    // No commands are emitted during a drag. The moving position exists only in the temp points
    // written by OnMouseMove.
    if (InInteraction)
      return;

    // The points are copied so that replacing endpoints below for display leaves _source.Points
    // untouched.
    List<ChartDrawingPoint> points = _source.Points.ToList();
    Symbol? symbol = options.Symbol;
    if (symbol == null)
      return;

    if (points.Count < 2)
      return;

    ChartViewModelNew? vm = _parentArea.Chart.ViewModel;
    if (vm is null || Source.Points.Count < 2)
      return;

    TimeBarArea? timeBarRect = (_parentArea.Parent as ChartArea)?.TimeBar;
    if (timeBarRect == null)
      return;

    // When the first point is later than the second, the ray runs back in time. Point 1 is always
    // recomputed by Calc at the first requested kline date, and point 0 is pulled back to the last
    // visible time when it lies beyond it.
    if (points[0].Date > points[1].Date)
    {
      // Цикл внутри графика
      if (vm.ActualLastVisibleTime < points[0].Date)
        points[0] = Calc(vm.ActualLastVisibleTime, points, -1);

      points[1] = Calc(vm.Klines.FirstRequestedDate, _source.Points, -1);
    }
    else
    {
      // Обычное добавление линии
      if (vm.ActualLastVisibleTime < points[0].Date)
        points[0] = Calc(vm.ActualLastVisibleTime, points, 0);
      // Otherwise, each point later than the last visible time is recomputed by Calc at that time,
      // with its own index passed in.
      if (vm.ActualLastVisibleTime < points[1].Date)
        points[1] = Calc(vm.ActualLastVisibleTime, points, 1);
    }

    // Dates map to bar-centre x and long prices map through GetRealPrice to y, both in plot
    // pixels.
    float startLabelX = timeBarRect.DataToRectCenter(points[0].Date);
    float finishLabelX = timeBarRect.DataToRectCenter(points[1].Date);

    int startY = _parentArea.ValueAxis.DataToRect(symbol.GetRealPrice(points[0].Price), IndicatorScaleType.Price);
    int finishY = _parentArea.ValueAxis.DataToRect(symbol.GetRealPrice(points[1].Price), IndicatorScaleType.Price);

    // The finish is moved to the value axis's left edge along the same line, with k = (axisLeft -
    // startX) / (finishX - startX). For example, start (100, 200), finish (200, 150) and axisLeft
    // 500 give k = 4, so the finish becomes (500, 200 + 4 * -50 = 0).
    if (finishLabelX > startLabelX) // За экран
    {
      float k = (_parentArea.ValueAxis.Rect.Left - startLabelX) / (finishLabelX - startLabelX);
      finishY = (int) (startY + k * (finishY - startY));
      finishLabelX = (int) _parentArea.ValueAxis.Rect.Left;
    }
    else if (finishLabelX < startLabelX) // В экран
    {
      // This is the same interpolation toward the plot's left edge. For example, start x 300,
      // finish x 200 and left 0 give k = 3.
      float k = (_parentArea.Rect.Left - startLabelX) / (finishLabelX - startLabelX);
      finishY = (int) (startY + k * (finishY - startY));
      finishLabelX = (int) _parentArea.Rect.Left;
    }
    else if (points.Count == 0)
    {
      finishLabelX = (int) _parentArea.ValueAxis.Rect.Left;
    }
    // The saved state is restored at the end, so the clip to the plot rectangle applies only to
    // this line and its selection.
    RenderSaveState save = SaveCommand.Add(res);
    ClipRectCommand.Add(res, _parentArea.Rect);

    // Отрисовка линии
    DrawLineCommand.Add(res, new SKPoint(startLabelX, startY), new SKPoint(finishLabelX, finishY),
      RenderInfo.GetDrawSkPaint(vm, _source.Color,
        _source.Thick / _parentArea.Chart.Scale, 0,
        true, new DashStyleModel(_source.DashStyle)), true);

    // The selection is drawn inside the same clip, and only when the drawing is selected.
    if (IsSelected) DrawSelection(ref res, options);

    RestoreCommand.Add(res, save);
  }

  [Method]
  public override void RenderForeground(SKCanvas canvas, IRenderOptions options, long date, long price)
  {
    List<ChartDrawingPoint> points = _source.Points;
    Symbol? symbol = options.Symbol;
    if (symbol == null)
      return;

    ChartViewModelNew? vm = _parentArea.Chart.ViewModel;
    if (vm == null)
      return;

    TimeBarArea? timeBarRect = (_parentArea.Parent as ChartArea)?.TimeBar;
    if (timeBarRect == null)
      return;

    // When date and price are both -1 and temp points exist, the dragged copy is drawn. Otherwise
    // the stored points are used, and any missing point takes the cursor date and price, so one
    // placed point previews a ray to the cursor.
    if (price == date && date == -1 && _source.TempPoints.Count > 0)
      points = _source.TempPoints;

    float startLabelX = timeBarRect.DataToRectCenter(points.Count > 0 ? points[0].Date : date);
    float finishLabelX = timeBarRect.DataToRectCenter(points.Count > 1 ? points[1].Date : date);

    int startY = _parentArea.ValueAxis.DataToRect(symbol.GetRealPrice(points.Count > 0 ? points[0].Price : price), IndicatorScaleType.Price);
    int finishY = _parentArea.ValueAxis.DataToRect(symbol.GetRealPrice(points.Count > 1 ? points[1].Price : price), IndicatorScaleType.Price);

    if (finishLabelX > startLabelX) // За экран
    {
      float k = (_parentArea.ValueAxis.Rect.Left - startLabelX) / (finishLabelX - startLabelX);
      finishY = (int) (startY + k * (finishY - startY));
      finishLabelX = (int) _parentArea.ValueAxis.Rect.Left;
    }
    else if (finishLabelX < startLabelX) // В экран
    {
      float k = (_parentArea.Rect.Left - startLabelX) / (finishLabelX - startLabelX);
      finishY = (int) (startY + k * (finishY - startY));
      finishLabelX = (int) _parentArea.Rect.Left;
    }
    else if (points.Count == 0)
    {
      finishLabelX = (int) _parentArea.ValueAxis.Rect.Left;
    }

    // The alpha is forced to 255, unlike the background path, which uses _source.Color as stored.
    var color = Color.FromArgb(255, _source.Color.R, _source.Color.G, _source.Color.B);
    // Save returns the stack depth, and RestoreToCount below removes the clip set here.
    int saved = canvas.Save();
    // sets new boundaries inside of which you can draw
    canvas.ClipRect(_parentArea.Rect);

    // Отрисовка линии
    if (points.Count > 0)
      canvas.DrawLine(new SKPoint(startLabelX, startY), new SKPoint(finishLabelX, finishY),
        RenderInfo.GetDrawSkPaint(vm, color, _source.Thick / _parentArea.Chart.Scale,
          0, true, new DashStyleModel(_source.DashStyle)));

    // Unlike RenderBackground, the selection is drawn here whether or not the drawing is selected.
    DrawSelection(canvas, options, price, date);

    // returns the boundaries, turns of the clipping rect mode
    canvas.RestoreToCount(saved);
  }

  /// <summary>Информирует область, что по ней проходит курсор мыши. Переопределите его в дочернем классе для отслеживания движения мышки в пределах этой области.</summary>
  /// <returns>Возвращает себя, если мышь наведена и нужно перерисоваться</returns>
  [Method]
  public override IMouseInteractionObject? OnMouseHover(Point cursorLocation)
  {
    // The hit test uses the raw stored points, not the ends recomputed by Calc in
    // RenderBackground.
    List<ChartDrawingPoint> points = _source.Points;
    if (points.Count < 2)
      return null;

    ChartViewModelNew? vm = _parentArea.Chart.ViewModel;
    if (vm is null)
      return null;

    Symbol? symbol = vm.Symbol;
    if (symbol is null)
      return null;

    // Если линия попала на область, где есть индикатор
    if (cursorLocation.X > _parentArea.ValueAxis.Rect.Left)
      return null;

    TimeBarArea? timeBarRect = (_parentArea.Parent as ChartArea)?.TimeBar;
    if (timeBarRect == null)
      return null;

    float startLabelX = timeBarRect.DataToRectCenter(points[0].Date);
    int startY = _parentArea.ValueAxis.DataToRect(symbol.GetRealPrice(points[0].Price), IndicatorScaleType.Price);

    float finishLabelX = timeBarRect.DataToRectCenter(points[1].Date);
    int finishY = _parentArea.ValueAxis.DataToRect(symbol.GetRealPrice(points[1].Price), IndicatorScaleType.Price);

    // A cursor more than 6 px from the ray through the two screen points, as measured by
    // DistancePointToRay, is not a hit.
    if (DistancePointToRay(cursorLocation.X, cursorLocation.Y, startLabelX, startY, finishLabelX, finishY) > 6)
      return null;

    return this;
  }

  /// <summary>Информирует область, что движется мышка по ней, когда это нужно.</summary>
  /// <returns>Нужно ли перерисовывать график</returns>
  [Method]
  public override bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
  {
    // If any of the view model, symbol or time bar is missing, the drag ends and nothing is
    // redrawn.
    if (InInteraction)
    {
      ChartViewModelNew? vm = _parentArea.Chart.ViewModel;
      if (vm is null)
      {
        InInteraction = false;
        return false;
      }

      Symbol? symbol = vm.Symbol;
      if (symbol is null)
      {
        InInteraction = false;
        return false;
      }

      TimeBarArea? timeBarRect = (_parentArea.Parent as ChartArea)?.TimeBar;
      if (timeBarRect is null)
      {
        InInteraction = false;
        return false;
      }

      Point position = pos.Position;
      double tempPoint = position.Y;
      decimal neatestPrice = -1;
      long neatestTime = -1;
      // The magnet applies only when a single endpoint is dragged. GetNeatestPrice searches the
      // date range under the cursor column, and a price above zero replaces the cursor y and
      // supplies the snapped date and price.
      if (vm.UseMagnet && _movedPointIndex >= 0) // -1 если движется вся линия
      {
        (long minDate, long maxDate) = timeBarRect.RectToDataRange((int) position.X);
        (long time, decimal price) = _parentArea.GetNeatestPrice(minDate, maxDate, (int) position.Y);
        if (price > 0m)
        {
          tempPoint = _parentArea.ValueAxis.DataToRect(price, IndicatorScaleType.Price);
          neatestPrice = price;
          neatestTime = time;
        }
      }

      // The deltas are measured from the mouse-down origin, and the temp points are rebuilt from
      // the stored Points on each move, so repeated moves do not accumulate. The y delta becomes a
      // long price and is subtracted, so a positive deltaY lowers the price.
      double deltaY = tempPoint - _originPoint.Y;
      long deltaTime = timeBarRect.RectToData((int) position.X) - _originTime;
      long deltaPointPrice = deltaY == 0 ? 0 : symbol.GetLongPrice(_parentArea.ValueAxis.ScalarToData((int) deltaY, IndicatorScaleType.Price));

      _source.SetTempPoints(new[]
      {
        new ChartDrawingPoint
      {
          // A point keeps its stored value when the other index is dragged. Otherwise it takes the
          // snapped value or is shifted by the deltas. For example, dragging index 0 by deltaTime
          // 60 turns date 1000 into 1060 and leaves point 1 as it is, while index -1 shifts both
          // points equally.
          Date = _movedPointIndex == 1 ? _source.Points[0].Date : neatestTime == -1 ? _source.Points[0].Date + deltaTime : neatestTime,
          TimeFrame = vm.TimeFrame,
          Price = _movedPointIndex == 1 ? _source.Points[0].Price : neatestPrice == -1 ? _source.Points[0].Price - deltaPointPrice : symbol.GetLongPrice(neatestPrice)
        },
        new ChartDrawingPoint
        {
          Date = _movedPointIndex == 0 ? _source.Points[1].Date : neatestTime == -1 ? _source.Points[1].Date + deltaTime : neatestTime,
          TimeFrame = vm.TimeFrame,
          Price = _movedPointIndex == 0 ? _source.Points[1].Price : neatestPrice == -1 ? _source.Points[1].Price - deltaPointPrice : symbol.GetLongPrice(neatestPrice)
        }
      });

      return true;
    }

    // When no drag is running, the base class handles the move.
    return base.OnMouseMove(modifiers, pos);
  }

  /// <summary>Информирует область, что отпустили мышку внутри. Переопределите его в дочернем классе для отслеживания отпускания мышкой по этой области.</summary>
  [Method]
  public override bool OnMouseUp(KeyModifiers modifiers, PointerPoint pos)
  {
    if (InInteraction)
    {
      ChartViewModelNew? vm = _parentArea.Chart.ViewModel;
      if (vm is null)
      {
        InInteraction = false;
        return false;
      }

      Symbol? symbol = vm.Symbol;
      if (symbol == null)
      {
        InInteraction = false;
        return false;
      }

      TimeBarArea? timeBar = (_parentArea.Parent as ChartArea)?.TimeBar;
      if (timeBar == null)
      {
        InInteraction = false;
        return false;
      }

      // The temp points become the real points before the source is passed to the symbol's drawing
      // collection.
      _source.ApplyTempPoints();
      symbol.VDrawings.Update(_source);

      InInteraction = false;
    }

    // The drawing is selected and a redraw is requested even when no drag took place.
    _parentArea.SetSelectedDrawing(this);
    return true;
  }

  [Method]
  public override bool OnMouseDown(KeyModifiers modifiers, PointerPoint pos)
  {
    PointerPointProperties pp = pos.Properties;
    ChartViewModelNew? vm = _parentArea.Chart.ViewModel;
    if (vm is null)
      return false;

    // A right click deletes the hovered object through the view model and does not start a drag.
    if (pp.IsRightButtonPressed)
    {
      vm.DeleteHoveredObject();
      return false;
    }

    if (!pp.IsLeftButtonPressed)
      return false;

    // На этом этапе выделяем существующий объект
    if (vm.Symbol is not { } symbol)
      return false;

    if (_parentArea.Parent as ChartArea is not { TimeBar: { } timeBarRect })
      return false;

    // The drag flag is set before hit testing and cleared again on a miss.
    InInteraction = true;
    if (_parentArea.Chart.SelectedDrawing != this)
      _parentArea.SetSelectedDrawing(this);

    // Обработка перемещения точки
    _originPoint = pos.Position;
    // The origin time is taken from the pressed x, and OnMouseMove subtracts it to get deltaTime.
    _originTime = timeBarRect.RectToData((int) _originPoint.X);

    // The value -1 means the whole line moves, and it also turns off the magnet in OnMouseMove.
    _movedPointIndex = -1;
    Point[] points = _source.Points.Select(point =>
        new Point(timeBarRect.DataToRectCenter(point.Date),
          _parentArea.ValueAxis.DataToRect(symbol.GetRealPrice(point.Price), IndicatorScaleType.Price)))
      .ToArray();
    for (var index = 0; index < points.Length; index++)
    {
      Point point = points[index];
      // Endpoints are checked in order within 12 px, so point 0 wins when the click is near both.
      if (Distance(point.X, point.Y, _originPoint.X, _originPoint.Y) < 12)
      {
        _movedPointIndex = index;
        return true;
      }
    }
    // If no endpoint is hit, a press within 6 px of the ray drags the whole line.
    if (points.Length > 1)
    {
      if (DistancePointToRay(_originPoint.X, _originPoint.Y, points[0].X, points[0].Y, points[1].X, points[1].Y) > 6)
      {
        InInteraction = false;
        return false;
      }
      return true;
    }

    // With fewer than two points the drag is cancelled and the base class handles the press.
    InInteraction = false;
    return base.OnMouseDown(modifiers, pos);
  }

  /// <summary>Проверка, хватит ли данных для завершения создания</summary>
  internal override bool CompleteCreation() => _source.Points.Count == 2;
  #endregion
}
