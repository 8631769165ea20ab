/*
 * Marks a zone on the right edge of the deals area and draws its hover overlay only while the root
 * area has a moved order; presses are forwarded to the deals area. The zone comes from Rect, which
 * is set from outside. Its width and vertical extent are kept, but it is always re-anchored to the
 * deals area's right edge. OnMouseHover does no hit test, and OnMouseLeave checks the re-anchored
 * zone to decide whether the pointer really left, clearing Rect when it did.
 */
using Avalonia;
using Avalonia.Input;

using SkiaSharp;


using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Crypto;

/// <summary>
/// Кнопка отмены ордера
/// </summary>
internal class OrderButton : IMouseInteractionObject
{
    #region Var

    private readonly Cursor _hoveredCursor;
    private readonly Cursor _hoveredDragCursor;
    private readonly DomViewModel _domViewModel;

    private bool _isDrag;
    private SKRect? _rect = null;

    #endregion

    internal OrderButton(DomViewModel domView)
    {
        _hoveredCursor = new Cursor(StandardCursorType.Arrow);
        _hoveredDragCursor = new Cursor(StandardCursorType.Arrow);
        _domViewModel = domView;
    }

    #region Props

    public IMouseInteractionObject? ParentElement => null;

    public IMouseInteractionObject.HandledActions SupportsActions => IMouseInteractionObject.HandledActions.Hover;

    /// <summary>
    /// Both cursors are arrows, so IsDrag does not change the cursor shown.
    /// </summary>
    public Cursor HoveredCursor => IsDrag ? _hoveredDragCursor : _hoveredCursor;
    /// <summary>
    /// A new DragMove cursor is created each time this is read.
    /// </summary>
    public Cursor InteractionCursor => new(StandardCursorType.DragMove);
    public bool InInteraction => false;

    internal bool IsDrag { get => _isDrag; set => _isDrag = value; }

    internal SKRect? Rect { get => _rect; set => _rect = value; }

    #endregion

    #region Methods

    public bool OnMouseDoubleClick(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    /// <summary>
    /// The zone is a marker of the deals area, so a press on it is the deals area's (there an
    /// SL/TP label is grabbed for dragging).
    /// </summary>
    public bool OnMouseDown(KeyModifiers modifiers, PointerPoint pos)
    {
        return _domViewModel.OwnerWindow?.DealsArea?.OnMouseDown(modifiers, pos) == true;
    }

    public bool OnMouseEnter(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    public IMouseInteractionObject OnMouseHover(Point cursorLocation)
    {
        return this;
    }

    public bool OnMouseLeave(KeyModifiers modifiers, PointerPoint pos)
    {
        if (_rect is null)
        {
            return false;
        }

        DealsArea da = _domViewModel.OwnerWindow?.DealsArea;
        SKRect? b = _rect;
        if (da is null || b is null)
        {
            return false;
        }

        // Example: a deals area with right edge 300 and a zone 40 wide from top 100 to bottom 120
        // gives 260..300 by 100..120. A pointer at (270, 110) is still inside, so the leave is
        // ignored and Rect is kept.
        b = new(da.Rect.Right - b.Value.Width, b.Value.Top, da.Rect.Right, b.Value.Bottom);
        if (b.Value.Contains((int)pos.Position.X, (int)pos.Position.Y))
        {
            return false;
        }

        // Clearing Rect also stops DrawHovered from drawing until Rect is set again.
        _rect = null;

        return true;
    }

    public bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    public bool OnMouseUp(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    public void DrawHovered(DomViewModel domViewModel, SKCanvas frame)
    {
        DealsArea da = domViewModel.OwnerWindow?.DealsArea;
        SKRect? r = Rect;
        if (da is null || r is null || da.DomParent?.RootArea?.MovedOrder is null)
        {
            return;
        }

        r = new(da.Rect.Right - r.Value.Width, r.Value.Top, da.Rect.Right, r.Value.Bottom);
        frame.DrawRect(r.Value, RenderInfo.GetFillPaint(domViewModel, domViewModel.RenderSettings.HoveredControlButtonBackgroundColor, false));
    }

    #endregion
}
