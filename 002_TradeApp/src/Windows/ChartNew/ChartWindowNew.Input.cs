using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.ChartNew;

public partial class ChartWindowNew : UserControl, IRenderObject, IDisposable
{
    /// <summary>
    /// The most bytes this chart's surfaces took (back, middle and special layers); that much is
    /// asked to be purged once the chart is cleaned up.
    /// </summary>
    private long _renderMax;

    /// <summary>
    /// Pointer input goes through the view model's message queue as PointerMessage, so it is
    /// handled in order with data updates; the drag handle moves the floating panel.
    /// </summary>
    private static void InitializeControl(ChartWindowNew control)
    {
        control.AddHandler(PointerEnteredEvent, (_, e) => control.SendPointer(PointerEventType.Enter, e));
        control.AddHandler(PointerExitedEvent, (_, e) => control.SendPointer(PointerEventType.Exit, e));
        control.AddHandler(PointerMovedEvent, (_, e) => control.SendPointer(PointerEventType.Move, e));
        control.AddHandler(PointerPressedEvent, (_, e) => control.SendPointer(PointerEventType.Press, e));
        control.AddHandler(PointerReleasedEvent, (_, e) => control.SendPointer(PointerEventType.Release, e));
        control.AddHandler(PointerWheelChangedEvent, (_, e) => control.SendPointer(PointerEventType.Wheel, e));
        control.DragHandle.PointerPressed += control.OnFloatingPanelDragPressed;
        control.DragHandle.PointerMoved += control.OnFloatingPanelDragMoved;
        control.DragHandle.PointerReleased += control.OnFloatingPanelDragReleased;
        control.DataContextChanged += (_, _) =>
        {
            control.ViewModel = control.DataContext as ChartViewModelNew;
            // The time bar and panel take the view model's paints, and the panes are built from
            // its layout before the next frame.
            control.LoadResources();
            control.NeedRefreshPlots();
            if (control.ViewModel is { } vm)
                control.OnViewModelDataContextChanged(vm);
        };
    }

    private void SendPointer(PointerEventType type, PointerEventArgs e)
    {
        if (ViewModel is { } vm)
            ProgramCore.BusService.SendMessage(vm, vm, new PointerMessage(type, e, this));
    }

    internal void PointerPressed(PointerPressedEventArgs? e, PointerPoint pos)
    {
        if (e == null || ViewModel == null) return;
        lastPressedArgs = e;
        isPointerPressed = true;
        LastPressed = LastHovered ?? RootArea.OnMouseHover(pos.Position);
        // A second click on the same spot is a double click; one the object does not take is a press.
        if (e.ClickCount < 2 || LastPressed?.OnMouseDoubleClick(e.KeyModifiers, pos) != true)
            LastPressed?.OnMouseDown(e.KeyModifiers, pos);
        UpdateCursor();
        UpdateForeground();
    }

    internal void PointerReleased(PointerReleasedEventArgs? e, PointerPoint pos)
    {
        if (e == null) return;
        isPointerPressed = false;
        LastPressed?.OnMouseUp(e.KeyModifiers, pos);
        LastPressed = null;
        UpdateCursor();
        UpdateForeground();
    }

    /// <summary>
    /// Each notch of the wheel widens (up) or narrows (down) the bars about the cursor.
    /// </summary>
    internal void PointerWheelChanged(PointerWheelEventArgs? e)
    {
        if (e == null || ViewModel == null || e.Delta.Y == 0) return;
        RootArea.ChangePointWidth(Math.Sign(e.Delta.Y), (int)LastCursorPoint.X);
        NeedKeyFrame = true;
    }

    /// <summary>
    /// A pressed object keeps the moves until release; otherwise the hover passes to the object
    /// under the cursor, which gets the enter and the old one the leave.
    /// </summary>
    private void HandlePointerMove(KeyModifiers modifiers, PointerPoint pos, IMouseInteractionObject? hovered)
    {
        LastCursorPoint = LastPosition = pos.Position;
        SyncCursorPoint(LastCursorPoint);
        if (LastPressed != null)
        {
            LastPressed.OnMouseMove(modifiers, pos);
            return;
        }

        hovered ??= RootArea.OnMouseHover(pos.Position);
        if (!ReferenceEquals(hovered, LastHovered))
        {
            LastHovered?.OnMouseLeave(modifiers, pos);
            hovered?.OnMouseEnter(modifiers, pos);
            LastHovered = hovered;
            UpdateCursor();
        }
        hovered?.OnMouseMove(modifiers, pos);
    }

    /// <summary>
    /// No cross while a menu is open or the pointer is over the floating panel.
    /// </summary>
    private bool ShouldHideCross(PointerPoint pos) =>
        IsMenOpened || floatingPanelArea.Contains(pos.Position);

    /// <summary>
    /// The full-screen copy shares the view model with the chart it came from, so that chart's
    /// level cursor follows this one.
    /// </summary>
    private void SyncCursorPoint(Point point)
    {
        if (SourceChartWindow is { } source)
            source.LastCursorPoint = point;
    }

    /// <summary>
    /// The pointer left: the buttons lose their hover look and the labels the cursor values.
    /// </summary>
    private void NotifyChartLostFocus()
    {
        NeedUpdateButtons = true;
        NeedUpdateLabels = true;
    }

    /// <summary>
    /// The chart that takes the view model back starts with no drag under way and its cursor to
    /// match.
    /// </summary>
    private static void SetDragCursor(ChartViewModelNew viewModel)
    {
        if (viewModel.OwnerWindow is not { } owner) return;
        owner.RootArea.ResetDragStates();
        owner.LastPressed = null;
        owner.UpdateCursor();
    }

    /// <summary>
    /// Gives up the view model: the chart leaves its render thread and releases its surfaces off
    /// the calling thread.
    /// </summary>
    internal Task Disconnect()
    {
        mainWindow?.ChartRenderThreads.RemoveFromRender(this);
        return Task.Run(Cleanup);
    }

    /// <summary>
    /// The bars are redrawn once the compositor stopped invalidating (see Invalidater).
    /// </summary>
    private void UpdateBar() => UpdateBackground();

    /// <summary>
    /// The angle typed into the edit panel is committed through its binding as the box loses
    /// focus; the drawings are redrawn with it.
    /// </summary>
    private void AngleNumericUpDown_LostFocus(object? sender, RoutedEventArgs e) => NeedUpdateDrawings = true;
}
