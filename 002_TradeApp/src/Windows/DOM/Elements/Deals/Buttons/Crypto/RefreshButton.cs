/*
 * Draws a refresh button that appears only in pre-trading mode and, once pressed, plays a one-turn
 * spinner before returning to its idle icon. OnMouseDown sets IsProcessing and calls UpdateMiddle
 * on the view model. Each later BuildFrame call advances the rotation and clears IsProcessing once
 * a full turn is reached. While processing, hover hit-testing returns null and presses are
 * ignored. The class follows the shared mouse-interaction contract, owns a hand cursor that
 * Dispose releases, and paints its hover highlight directly onto a canvas in DrawHovered.
 */
using Avalonia;
using Avalonia.Input;
using SkiaSharp;
using System;
using System.Collections.Generic;
using Avalonia.Media;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Crypto;

internal class RefreshButton : IMouseInteractionObject, IDisposable
{
    private static readonly string RefreshIconData = "M 15.57 27.612 C 13.007 27.612 10.548 26.593 8.735 24.781 C 6.922 22.968 5.904 20.509 5.904 17.945 C 5.904 15.381 6.922 12.923 8.735 11.11 C 10.548 9.297 13.007 8.279 15.57 8.279 L 17.156 8.279 L 14.864 5.987 C 14.766 5.895 14.687 5.785 14.632 5.662 C 14.577 5.54 14.548 5.407 14.546 5.273 C 14.543 5.139 14.568 5.005 14.618 4.881 C 14.669 4.756 14.743 4.643 14.838 4.548 C 14.933 4.453 15.046 4.378 15.171 4.328 C 15.295 4.278 15.429 4.253 15.563 4.255 C 15.697 4.258 15.83 4.287 15.952 4.342 C 16.075 4.396 16.186 4.475 16.277 4.573 L 20.277 8.573 C 20.464 8.761 20.57 9.015 20.57 9.28 C 20.57 9.545 20.464 9.799 20.277 9.987 L 16.277 13.987 C 16.185 14.08 16.075 14.154 15.953 14.205 C 15.832 14.255 15.702 14.281 15.57 14.28 C 15.439 14.281 15.309 14.255 15.188 14.205 C 15.066 14.154 14.956 14.08 14.864 13.987 C 14.676 13.799 14.571 13.545 14.571 13.28 C 14.571 13.015 14.676 12.761 14.864 12.573 L 17.158 10.279 L 15.57 10.279 C 14.054 10.279 12.572 10.728 11.311 11.571 C 10.05 12.413 9.068 13.61 8.487 15.011 C 7.907 16.412 7.755 17.954 8.051 19.441 C 8.347 20.928 9.077 22.294 10.149 23.366 C 11.221 24.439 12.588 25.169 14.075 25.465 C 15.562 25.76 17.103 25.609 18.504 25.028 C 19.905 24.448 21.103 23.465 21.945 22.205 C 22.787 20.944 23.237 19.462 23.237 17.945 C 23.237 17.68 23.342 17.426 23.53 17.238 C 23.718 17.051 23.972 16.945 24.237 16.945 C 24.502 16.945 24.757 17.051 24.944 17.238 C 25.132 17.426 25.237 17.68 25.237 17.945 C 25.234 20.508 24.214 22.965 22.402 24.777 C 20.59 26.589 18.133 27.608 15.57 27.612 Z";
    private static readonly string ProcessingIconData = "M 11.768 1.99 C 19.466 1.99 24.277 10.323 20.428 16.99 C 16.579 23.656 6.957 23.656 3.108 16.99 C 2.23 15.469 1.768 13.745 1.768 11.99 L 3.768 11.99 C 3.768 18.148 10.435 21.997 15.768 18.918 C 21.101 15.839 21.101 8.141 15.768 5.061 C 14.552 4.359 13.172 3.99 11.768 3.99 L 11.768 1.99 Z";
    private static readonly Color ProcessingIconColor = new(255, 15, 139, 253);
    private readonly DomViewModel? domViewModel;
    /// <summary>
    /// Spinner angle in degrees, advanced only by BuildFrame while IsProcessing is set and reset to
    /// zero when it reaches 360.
    /// </summary>
    private float iconRotation;
    private bool isHovered;
    private Rect bounds;
    private Point shift;
    private readonly Cursor cursor;
    /// <summary>
    /// Set by OnMouseDown and cleared only by BuildFrame, so the animation ends only as frames keep
    /// being built.
    /// </summary>
    private bool isProcessing;

    public RefreshButton(DealsArea parent)
    {
        domViewModel = parent.DomParent.ViewModel;
        cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand);
    }

    public IMouseInteractionObject? ParentElement => null;

    public bool IsHovered
    {
        get => isHovered;
        set => isHovered = value;
    }

    public Rect Bounds
    {
        get => bounds;
        set => bounds = value;
    }

    public Point Shift
    {
        get => shift;
        set => shift = value;
    }
    public IMouseInteractionObject.HandledActions SupportsActions => IMouseInteractionObject.HandledActions.Hover | IMouseInteractionObject.HandledActions.Up;
    public Cursor HoveredCursor => cursor;
    public Cursor InteractionCursor => HoveredCursor;
    public bool InInteraction => false;
    public bool IsProcessing
    {
        get => isProcessing;
        private set => isProcessing = value;
    }
    /// <summary>
    /// Also false when there is no view model, which hides the button and turns off hover and enter
    /// handling.
    /// </summary>
    public bool IsVisible => domViewModel?.IsPreTradingMode ?? false;

    public void BuildFrame(ref List<IRenderCommand> res)
    {
        if (domViewModel is null || !IsVisible)
        {
            return;
        }

        var visualSettings = domViewModel.RenderSettings;

        var rectangle = new SKRect(
            (int)(Shift.X + Bounds.X),
            (int)(Shift.Y + Bounds.Y),
            (int)(Shift.X + Bounds.Width),
            (int)(Shift.Y + Bounds.Height));
        // The regular background is always drawn first; during processing the hovered color is
        // layered over it, so the highlight stays while the spinner runs.
        DrawRoundRectCommand.Add(res,
            rectangle,
            visualSettings.ControlButtonRound,
            visualSettings.ControlButtonRound,
            RenderInfo.GetFillPaint(
                domViewModel,
                visualSettings.ControlButtonBackgroundColor));

        // The reset is checked before drawing. Starting from 0 and adding 3 per frame, the angle
        // reaches 360 after 120 processing frames, and the 121st call clears IsProcessing and
        // draws the refresh icon again.
        if (iconRotation >= 360f)
        {
            iconRotation = 0;
            IsProcessing = false;
        }

        SKPath path;
        Color iconColor;
        if (IsProcessing)
        {
            DrawRoundRectCommand.Add(res,
                rectangle,
                visualSettings.ControlButtonRound,
                visualSettings.ControlButtonRound,
                RenderInfo.GetFillPaint(
                    domViewModel,
                    visualSettings.HoveredControlButtonBackgroundColor));

            iconRotation += 3;
            path = SKPath.ParseSvgPathData(ProcessingIconData);
            // Translating by -12, rotating, then translating back turns the icon about the point
            // (12, 12) of its own coordinates instead of the origin.
            path.Transform(SKMatrix.CreateTranslation(-12, -12));
            path.Transform(SKMatrix.CreateRotationDegrees(iconRotation));
            path.Transform(SKMatrix.CreateTranslation(12, 12));
            path.MoveTo(0, 0);
            // The spinner is placed 4 pixels in from the top-left corner, while the idle icon
            // below sits at the corner itself.
            path.Offset(rectangle.Left + 4, rectangle.Top + 4);
            iconColor = ProcessingIconColor;
        } else
        {
            path = SKPath.ParseSvgPathData(RefreshIconData);
            path.MoveTo(0, 0);
            path.Offset(rectangle.Left, rectangle.Top);
            iconColor = visualSettings.ControlButtonFontColor;
        }

        DrawPath2Command.Add(res,
            path,
            RenderInfo.GetDrawSkPaint(domViewModel, iconColor, 0.5f, 0));
    }

    public IMouseInteractionObject? OnMouseHover(Point cursorLocation)
    {
        // Returning null keeps the button from becoming the hover target while the spinner runs.
        if (!IsVisible || IsProcessing)
        {
            return null;
        }
        var rectangle = new SKRect(
            (int)(Shift.X + Bounds.X),
            (int)(Shift.Y + Bounds.Y),
            (int)(Shift.X + Bounds.Width),
            (int)(Shift.Y + Bounds.Height));
        // Hit-testing uses the same shifted rectangle as BuildFrame, so the clickable area matches
        // the drawn background.
        if (!rectangle.Contains((float)cursorLocation.X, (float)cursorLocation.Y))
        {
            return null;
        }

        return this;
    }

    public bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    public bool OnMouseLeave(KeyModifiers modifiers, PointerPoint pos)
    {
        IsHovered = false;
        return false;
    }

    public bool OnMouseEnter(KeyModifiers modifiers, PointerPoint pos)
    {
        if (domViewModel is null || !IsVisible) return false;
        IsHovered = true;
        return false;
    }

    /// <summary>
    /// Paints the highlight straight onto the canvas instead of adding a render command. The
    /// settings come from the button's own view model, while the paint uses the view model passed
    /// in.
    /// </summary>
    public void DrawHovered(DomViewModel domViewModel, SKCanvas frame)
    {
        if (!IsHovered || !IsVisible)
        {
            return;
        }

        var settings = this.domViewModel?.RenderSettings;
        if (settings is null)
        {
            return;
        }

        var rectangle = new SKRect((int)Shift.X + (int)Bounds.X,
            (int)Shift.Y + (int)Bounds.Y,
            (int)Shift.X + (int)Bounds.X + (int)Bounds.Width,
            (int)Shift.Y + (int)Bounds.Y + (int)Bounds.Height);
        frame.DrawRoundRect(rectangle,
            settings.ControlButtonRound,
            settings.ControlButtonRound,
            RenderInfo.GetFillPaint(domViewModel, settings.HoveredControlButtonBackgroundColor));
    }

    public bool OnMouseDown(KeyModifiers modifiers, PointerPoint pos)
    {
        // A press during processing is reported as unhandled. Any other press starts the animation
        // and is reported as handled.
        if (IsProcessing) return false;
        IsProcessing = true;
        domViewModel?.UpdateMiddle();

        return true;
    }

    public bool OnMouseUp(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    public bool OnMouseDoubleClick(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    public void Dispose()
    {
        // Releases the hand cursor created in the constructor.
        HoveredCursor?.Dispose();
    }
}
