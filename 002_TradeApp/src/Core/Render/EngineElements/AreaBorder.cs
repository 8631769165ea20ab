using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using TradeApp.Core.Interfaces;
using TradeApp.Windows.DOM;
using TradeApp.Windows.DOM.Elements.Deals;

namespace TradeApp.Core.Render.EngineElements;

/// <summary>
/// Represents a border area between visual engine components that supports mouse interaction for resizing.
/// </summary>
/// <remarks>AreaBorder enables users to resize adjacent areas by dragging the border, and visually
/// indicates interaction through cursor changes. It is typically used in multi-pane engines where each area can be
/// resized independently. Mouse interaction is enabled only when the parent area is not expanded, and hover
/// interactions are suppressed while certain DOM buttons are active. Implements IMouseInteractionObject and IDisposable for integration
/// with the engine interaction model.</remarks>
internal sealed class AreaBorder : IMouseInteractionObject, IDisposable
{
    /// <summary>
    /// Specifies the thickness, in pixels, of the DOM area border.
    /// </summary>
    private const int DOMAreaBorderWidth = 6;

    /// <summary>
    /// Represents the visual area to which this border is associated.
    /// </summary>
    private readonly VisualArea _Area;

    /// <summary>
    /// Gets a value indicating whether the area is located on the left side of the DOM.
    /// </summary>
    private readonly bool _IsLeft;

    /// <summary>
    /// Gets the cursor displayed when the pointer hovers over the interactive element.
    /// </summary>
    private readonly Cursor _OnHoverCursor;

    /// <summary>
    /// Reference to the DOM window associated with this instance. Used for accessing and manipulating DOM elements.
    /// </summary>
    private readonly DOMWindow _Window;

    /// <summary>
    /// Stores the most recent pointer position recorded while hovering. Used as the starting point of a drag
    /// operation.
    /// </summary>
    private Point? _mouseDownPoint;

    /// <summary>
    /// Stores the most recent mouse position recorded during a mouse-drag operation, or null if not currently dragging.
    /// </summary>
    private Point? _mouseLastPoint;

    /// <summary>
    /// Initializes a new instance of the AreaBorder class that represents a border area between two visual regions in the
    /// engine.
    /// </summary>
    /// <param name="engine">The DOM window engine that hosts the border area. Cannot be null.</param>
    /// <param name="parent">The parent visual area that contains the border. Cannot be null.</param>
    /// <param name="isLeft">true to configure the border for the left side; false to configure it for the right side. The default is true.</param>
    public AreaBorder(DOMWindow engine, VisualArea parent, bool isLeft = true)
    {
        _Area = parent;
        _IsLeft = isLeft;
        _Window = engine;
        _OnHoverCursor = new(StandardCursorType.SizeWestEast);
    }

    /// <summary>
    /// Gets the set of supported actions that this instance can perform.
    /// </summary>
    public IMouseInteractionObject.HandledActions SupportsActions => IMouseInteractionObject.HandledActions.Hover |
    IMouseInteractionObject.HandledActions.Down | IMouseInteractionObject.HandledActions.Up | IMouseInteractionObject.HandledActions.Move;

    /// <summary>
    /// Gets the cursor displayed when the pointer hovers over the element.
    /// </summary>
    /// <remarks>Use this property to customize the mouse pointer appearance for hover scenarios, such as
    /// indicating interactivity or application status. The cursor remains unchanged when the pointer leaves the element.
    /// Changing the cursor can help users identify interactive areas or provide visual feedback.</remarks>
    public Cursor HoveredCursor => _OnHoverCursor;

    /// <summary>
    /// Gets the object that represents the parent element in the interaction model.
    /// </summary>
    /// <remarks>Use this property to access the immediate interaction parent of the current element. The
    /// value may be null if the element does not have a parent defined in the interaction hierarchy.</remarks>
    public IMouseInteractionObject ParentElement => _Area;

    /// <summary>
    /// Gets the cursor that is displayed during user interactions with the control.
    /// </summary>
    public Cursor InteractionCursor => HoveredCursor;

    /// <summary>
    /// Gets or sets a value indicating whether the object is currently interacting.
    /// </summary>
    public bool InInteraction { get; set; }

    /// <summary>
    /// Determines whether the mouse cursor is located within the bounds of the area border and records the cursor
    /// location.
    /// </summary>
    /// <param name="cursorLocation">The current location of the mouse cursor.</param>
    /// <returns>An object implementing IMouseInteractionObject if the cursor is within the area border; otherwise, null.</returns>
    public IMouseInteractionObject OnMouseHover(Point cursorLocation)
    {
        // Resizing is disabled while the area is expanded. Returning null lets the hit test
        // continue to other objects.
        if (_Area.IsExpandedArea) return null;

        // Avoid conflict with borders of DOM buttons.
        var dealsArea = _Window.DealsArea;

        // These buttons sit close to the border, so while any of them is active the border yields
        // to them. A null deals area matches none of these patterns and does not block the border.
        if (dealsArea is { ScaleButton.IsActive: true }
            or { TimeFrameButton.IsActive: true }
            or { LeverageButton.IsActive: true }
            or { TeamAlertButton.IsActive: true }) return null;

        // The scale is fixed at 1, so the hit strip is exactly DOMAreaBorderWidth pixels wide.
        const float DPI = 1;

        var dpiWidth = Math.Ceiling(DOMAreaBorderWidth * DPI);

        // The strip lies inside the area's full bounds, on its left edge or on the last 6 pixels
        // of its right edge. It runs the full window height from y = 0.
        var areBorder = new Rect(_IsLeft ? _Area.GetFullBounds().Left : _Area.GetFullBounds().Right - dpiWidth, 0,
            dpiWidth, _Window.Bounds.Height);

        // The position is recorded on every hover call before the bounds test. A later drag
        // therefore starts from the last hovered point, even if that point was outside the strip.
        _mouseDownPoint = cursorLocation;

        if (!areBorder.Contains(cursorLocation)) return null;

        return this;
    }

    /// <summary>
    /// Occurs when the mouse pointer moves.
    /// </summary>
    /// <remarks>Use this method to handle changes in mouse position, such as tracking user interactions or
    /// updating the UI in response to pointer movement.</remarks>
    /// <param name="modifiers">A combination of key modifiers, such as Shift, Ctrl, or Alt, that are active when the mouse pointer moves.</param>
    /// <param name="pos">The position of the mouse pointer, including screen coordinates and button state information.</param>
    /// <returns>true if the mouse move operation is handled and should not be propagated further; otherwise, false.</returns>
    public bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
    {
        // Moves are ignored until OnMouseDown sets InInteraction, and they are not consumed.
        if (!InInteraction)
        {
            return false;
        }

        // The fallbacks cover a drag that begins without a prior hover, so the first delta is 0.
        _mouseDownPoint ??= pos.Position;
        _mouseLastPoint ??= _mouseDownPoint;

        // The delta is the previous X minus the current X, so dragging left by 5 pixels passes +5.
        // The reference point advances only when ChangeWidth accepts the change, so a rejected
        // move is added to the next one instead of being lost.
        if (_Area.ChangeWidth((int)(_mouseLastPoint?.X - pos.Position.X), _IsLeft))
        {
            // The window background is redrawn only when a width change has been accepted.
            _Window.UpdateBackground();
            _mouseLastPoint = pos.Position;
        }

        // Once interacting, the move is consumed even if the width did not change.
        return true;
    }

    /// <summary>
    /// Occurs when the mouse pointer leaves the bounds of the control.
    /// </summary>
    /// <remarks>Use this method to update the control's appearance or behavior when the mouse pointer
    /// exits. This can include removing hover effects or updating other UI elements that depend on mouse position.</remarks>
    /// <param name="modifiers">A combination of key modifiers, such as Ctrl or Shift, that are active when the event occurs.</param>
    /// <param name="pos">The position of the mouse pointer in client coordinates when the pointer left the control.</param>
    /// <returns>true if the event is handled and should not be propagated further; otherwise, false.</returns>
    public bool OnMouseLeave(KeyModifiers modifiers, PointerPoint pos) => false;

    /// <summary>
    /// Occurs when the mouse pointer enters the bounds of the control.
    /// </summary>
    /// <remarks>Override this method to implement custom behavior when the mouse pointer enters the control,
    /// such as highlighting the control or displaying additional information.</remarks>
    /// <param name="modifiers">A combination of key modifiers (such as Ctrl, Alt, or Shift) that are active during the event.</param>
    /// <param name="pos">The position of the mouse pointer in client coordinates when the pointer enters the control.</param>
    /// <returns>true if the event is handled and should not be propagated further; otherwise, false.</returns>
    public bool OnMouseEnter(KeyModifiers modifiers, PointerPoint pos) => false;

    /// <summary>
    /// Occurs when the user presses a mouse button while the pointer is over the interactive element.
    /// </summary>
    /// <remarks>Use this method to implement custom behavior in response to mouse button presses, such as
    /// initiating dragging or selection operations. This method is typically invoked by the engine in response to user
    /// input.</remarks>
    /// <param name="modifiers">A combination of key modifiers (such as Ctrl, Alt, or Shift) that are active during the event.</param>
    /// <param name="pos">The position of the mouse pointer in client coordinates when the button was pressed.</param>
    /// <returns>true if the event is handled and should not be propagated further; otherwise, false.</returns>
    public bool OnMouseDown(KeyModifiers modifiers, PointerPoint pos) => InInteraction = true;

    /// <summary>
    /// Occurs when a mouse button is released while the pointer is over the interactive element.
    /// </summary>
    /// <remarks>Use this method to implement custom behavior in response to mouse button releases in a
    /// interactive content engine or similar engine. This method is typically invoked by the engine in response to user
    /// input.</remarks>
    /// <param name="modifiers">A combination of key modifiers (such as Ctrl, Alt, or Shift) that are active during the event.</param>
    /// <param name="pos">The position of the pointer in client coordinates when the mouse button was released.</param>
    /// <returns>true if the event is handled and should not be propagated further; otherwise, false.</returns>
    public bool OnMouseUp(KeyModifiers modifiers, PointerPoint pos)
    {
        // Only the last point is cleared. The hover point is kept and is replaced by the next
        // hover call.
        _mouseLastPoint = null;

        // The assignment yields false, so the release is reported as not handled and it still
        // propagates.
        return InInteraction = false;
    }

    /// <summary>
    /// Occurs when the mouse pointer is double-clicked.
    /// </summary>
    /// <remarks>Override this method to implement custom behavior in response to a double-click event. The
    /// method is typically invoked by the engine when the user interacts with the visual elements within the area.</remarks>
    /// <param name="modifiers">A combination of key modifiers (such as Ctrl, Alt, or Shift) that were held down during the double-click.</param>
    /// <param name="pos">The position of the mouse pointer on the screen when the double-click occurred.</param>
    /// <returns>true if the double-click event has been handled; otherwise, false. Returns false by default if not overridden.</returns>
    public bool OnMouseDoubleClick(KeyModifiers modifiers, PointerPoint pos) => false;

    /// <summary>
    /// Releases resources used by the current instance.
    /// </summary>
    /// <remarks>Call this method when the object is no longer needed to free unmanaged resources associated
    /// with the hover cursor. After calling Dispose, the object should not be used.</remarks>
    public void Dispose() => _OnHoverCursor?.Dispose();
}
