using TradeApp.Core.Attributes;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using DashStyle = TradeApp.Core.Enums.DashStyle;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Render.EngineElements;
using TradeApp.Controls.Render.Commands;
using TradeApp.Controls.Render;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.ChartNew;
using TradeApp.Windows.DOM.Elements;

namespace TradeApp.Windows.ChartNew.Elements;

[Intent("Контрол-заглушка, реализующий область работы мыши для подгона высоты частей графика по низу. Так уж получилось, что в этом месте отображается расстояние между barbar и volumebar, хотя с шириной столбцов нет никакой связи")]
internal sealed class PlotBorder(
  ChartWindowNew engine,
  PlotArea parent,
  bool isTop = true)
  : IMouseInteractionObject,
    IDisposable
{
  #region Fields
  private static readonly int _width = 6;

  /// <summary>Контейнер контрола, который будет подгоняться низом</summary>
  private readonly PlotArea _bottomArea = parent;

  /// <summary>Контрол, реализующий перемещение верха подгоняемого области</summary>
  private readonly bool _isTop = isTop;

  private readonly ChartWindowNew _chartEngine = engine;
  private Point? PointerPosition;

  /// <summary>Позиция мыши при начале перетаскивания границы</summary>
  private Point? OriginPoint;

  /// <summary>Курсор для отображения зоны наведения мыши на область</summary>
  private readonly Cursor _cursor = new (StandardCursorType.SizeNorthSouth);

  private bool _inInteraction;
  #endregion

  #region Properties
  /// <summary>Возвращает типы действий, которые обрабатываются компонентом.</summary>
  public IMouseInteractionObject.HandledActions SupportsActions =>
    IMouseInteractionObject.HandledActions.Hover |
    IMouseInteractionObject.HandledActions.Down |
    IMouseInteractionObject.HandledActions.Up |
    IMouseInteractionObject.HandledActions.Move;

  /// <summary>Вид курсора, когда мышь наведена на компонент</summary>
  public Cursor HoveredCursor => _cursor;

  /// <summary>Родительский для этого объекта элемент</summary>
  public IMouseInteractionObject ParentElement => _bottomArea;

  /// <summary>Вид курсора, когда идёт взаимодействие с компонентом</summary>
  public Cursor InteractionCursor => HoveredCursor;

  public bool InInteraction { get => _inInteraction; private set => _inInteraction = value; }

  /// <summary>Позиция планки высоты области или отступа</summary>
  public int Position => (int) (_isTop ? _bottomArea.Rect.Top : -100f);
  #endregion

  #region Methods
  /// <summary>Информирует область, что по ней проходит курсор мыши. Переопределите его в дочернем классе для отслеживания движения мышки в пределах этой области.</summary>
  /// <returns>Возвращает себя, если мышь наведена и нужно перерисоваться</returns>
  [Method]
  public IMouseInteractionObject? OnMouseHover(Point cursorLocation)
  {
    if ((_chartEngine.ViewModel is null) || (_chartEngine.ViewModel.Symbol is null))
      return null;


    VisualArea? parent = _bottomArea.Parent;
    if (parent == null)
      return null;

    // The topmost pane has no pane above it, so its top edge is not draggable.
    if (_isTop)
      if (parent.Rect.Top == _bottomArea.Rect.Top)
        return null;

    // A bottom border needs the time bar to resize against; if the pane already touches the time
    // bar, nothing lies below it to give up height.
    TimeBarArea? timeBar = (parent as ChartArea)?.TimeBar;
    if (!_isTop)
      if (timeBar == null || timeBar.Rect.Top == _bottomArea.Rect.Bottom)
        return null;

    // The grab strip is 6 px tall and lies inside the pane: at the top edge for the top border, or
    // the last 6 px above the bottom edge for the bottom border.
    int n = _width;
    Rect extendedRect = new (_bottomArea.Rect.Left, _isTop ? _bottomArea.Rect.Top : _bottomArea.Rect.Bottom - n, _bottomArea.Rect.Width, n);
    PointerPosition = cursorLocation;

    return extendedRect.Contains(cursorLocation) ? this : null;
  }

  /// <summary>Информирует область, что движется мышка по ней, когда это нужно.</summary>
  /// <returns>Нужно ли перерисовывать график</returns>
  [Method]
  public bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
  {
    if (_bottomArea.Chart.RenderThread is null)
      return false;

    if (InInteraction)
    {
      // Falls back to the last hover or down position if a move arrives before one was recorded,
      // so the first delta is measured from a known point.
      PointerPosition ??= pos.Position;
      OriginPoint ??= PointerPosition;
      // Dragging up gives a positive height, dragging down a negative one. Origin at Y=200 and
      // pointer at Y=190 gives height 10.
      var height = (int) (OriginPoint?.Y - pos.Position.Y)!;
      if (height == 0)
        return true;

      // Resizing happens under the render lock so the render thread never draws a half-updated
      // layout.
      Lock? l = _bottomArea.Chart.Info?.RenderLock;
      try
      {
        l?.Enter();
        // The origin moves only when the pane accepted the change, so a refused resize keeps
        // building on the same origin instead of losing the drag distance.
        if (_bottomArea.ChangeHeight(height, _isTop))
          OriginPoint = pos.Position;
      }
      finally
      {
        l?.Exit();
      }
      return true;
    }
    return false;
  }

  /// <summary>Информирует область, что покидает мышка <see cref="NChart.ChartElements.VisualObjects.VisualObject"/>. Переопределите его в дочернем классе для отслеживания покидания мышкой этой области.</summary>
  public bool OnMouseLeave(KeyModifiers modifiers, PointerPoint pos)
  {
    // Leaving the strip ends the drag without saving the layout; only mouse-up broadcasts it.
    OriginPoint = null;
    InInteraction = false;
    return false;
  }

  /// <summary>Информирует область, что мышка вошла на этот <see cref="NChart.ChartElements.VisualObjects.VisualObject"/>. Переопределите его в дочернем классе для отслеживания входа мышки на эту область.</summary>
  public bool OnMouseEnter(KeyModifiers modifiers, PointerPoint pos) => false;

  /// <summary>Информирует область, что мышку нажали по ней. Переопределите его в дочернем классе для отслеживания нажатия мышкой по этой области.</summary>
  /// <returns>Нужно ли перерисовывать график</returns>
  [Method]
  public bool OnMouseDown(KeyModifiers modifiers, PointerPoint pos)
  {
    PointerPosition = pos.Position;
    OriginPoint = pos.Position;
    return InInteraction = true;
  }

  /// <summary>Информирует область, что отпустили мышку внутри. Переопределите его в дочернем классе для отслеживания отпускания мышкой по этой области.</summary>
  public bool OnMouseUp(KeyModifiers modifiers, PointerPoint pos)
  {
    OriginPoint = null;
    ChartViewModelNew? vm = _bottomArea.Chart.ViewModel;
    if (vm is not null)
      BusService.SendMessage(vm, typeof(ChartViewModelNew), vm.Layout);
    return InInteraction = false;
  }

  /// <summary>Информирует область, что мышку два раза нажали по ней. Переопределите его в дочернем классе для отслеживания двойного нажатия мышкой по этой области.</summary>
  /// <returns>Нужно ли перерисовывать график</returns>
  /// <remarks>Противоречивая команда, поскольку первым действием будет ставиться прямоугольник, поэтому эта команда может не сработать.</remarks>
  public bool OnMouseDoubleClick(KeyModifiers modifiers, PointerPoint pos) => false;

  /// <summary>
  /// The cursor is created per instance, so each border releases its own.
  /// </summary>
  public void Dispose() => HoveredCursor?.Dispose();
  #endregion
}
