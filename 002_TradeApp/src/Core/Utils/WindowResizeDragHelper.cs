using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace TradeApp.Core.Utils;

/// <summary>
/// Resizes a window from one of its edges while the pointer that pressed its resize border moves;
/// the drag ends on release or on StopDrag. Sizes keep to the window's minimum.
/// </summary>
internal sealed class WindowResizeDragHelper
{
    private Window? _window;
    private WindowEdge _edge;
    private PixelPoint _startPointer;
    private PixelPoint _startPosition;
    private Size _startSize;

    internal void StartDrag(Window window, WindowEdge edge, Point position)
    {
        // Any drag still running is ended first, so the handlers are never attached twice.
        StopDrag();

        _window = window;
        _edge = edge;
        // The start values are taken once, and every move is measured from them rather than from
        // the last move, so rounding never builds up.
        _startPointer = window.PointToScreen(position);
        _startPosition = window.Position;
        _startSize = window.Bounds.Size;

        window.PointerMoved += OnPointerMoved;
        window.PointerReleased += OnPointerReleased;
    }

    internal void StopDrag()
    {
        if (_window is null)
            return;

        _window.PointerMoved -= OnPointerMoved;
        _window.PointerReleased -= OnPointerReleased;
        _window = null;
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e) => StopDrag();

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_window is not { } window)
            return;

        var pointer = window.PointToScreen(e.GetPosition(window));
        double scaling = window.RenderScaling;
        // The pointer delta is in physical pixels. Dividing by RenderScaling gives the
        // device-independent units that Width and Height use; 30 px at scaling 1.5 is 20.
        double dx = (pointer.X - _startPointer.X) / scaling;
        double dy = (pointer.Y - _startPointer.Y) / scaling;

        double width = _startSize.Width;
        double height = _startSize.Height;
        int x = _startPosition.X;
        int y = _startPosition.Y;

        if (_edge is WindowEdge.West or WindowEdge.NorthWest or WindowEdge.SouthWest)
        {
            width = Math.Max(window.MinWidth, _startSize.Width - dx);
            // The left edge moves by however much the width really shrank, so the right edge stays
            // put even when MinWidth clamps. The result is turned back into pixels for Position.
            x = _startPosition.X + (int)Math.Round((_startSize.Width - width) * scaling);
        }
        else if (_edge is WindowEdge.East or WindowEdge.NorthEast or WindowEdge.SouthEast)
        {
            width = Math.Max(window.MinWidth, _startSize.Width + dx);
        }

        if (_edge is WindowEdge.North or WindowEdge.NorthWest or WindowEdge.NorthEast)
        {
            height = Math.Max(window.MinHeight, _startSize.Height - dy);
            // The top edge follows the same rule, so the bottom edge stays fixed when MinHeight
            // clamps.
            y = _startPosition.Y + (int)Math.Round((_startSize.Height - height) * scaling);
        }
        else if (_edge is WindowEdge.South or WindowEdge.SouthWest or WindowEdge.SouthEast)
        {
            height = Math.Max(window.MinHeight, _startSize.Height + dy);
        }

        // The position is set before the size, so a west or north drag moves the window and then
        // resizes it.
        window.Position = new PixelPoint(x, y);
        window.Width = width;
        window.Height = height;
    }
}
