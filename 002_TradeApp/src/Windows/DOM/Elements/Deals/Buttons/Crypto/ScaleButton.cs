/*
 * Draws the button that shows the DOM's current scale and toggles the scale popup. BuildFrame
 * reads the user settings on every frame, so the label follows scale changes without any notice to
 * the button. Price mode shows an "x" prefix with the price scale, and any other mode shows the
 * percent scale. IsActive, which this class only reads, picks the focused background and the popup
 * visibility requested on a press. DrawHovered paints hover directly onto a canvas, and the
 * virtual hooks let subclasses drop the background or change how the label is drawn.
 */
using Avalonia;
using System.Collections.Generic;
using Avalonia.Input;
using Avalonia.Media;
using SkiaSharp;
using System;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Enums;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Utils;

namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Crypto;

internal class ScaleButton : IMouseInteractionObject, IDisposable
{
    private readonly DomViewModel? domViewModel;
    private bool isActive;
    private bool isHovered;
    private Rect bounds;
    private Point shift;
    /// <summary>
    /// Hand cursor owned by this button and released in Dispose.
    /// </summary>
    private readonly Cursor cursor;

    public ScaleButton(DealsArea parent)
    {
        domViewModel = parent.DomParent.ViewModel;
        cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand);
    }

    public IMouseInteractionObject? ParentElement => null;

    public bool IsActive
    {
        get => isActive;
        set => isActive = value;
    }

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

    public void BuildFrame(ref List<IRenderCommand> res)
    {
        if (domViewModel is null) return;

        var rectangle = new SKRect(
            (int)(Shift.X + Bounds.X),
            (int)(Shift.Y + Bounds.Y),
            (int)(Shift.X + Bounds.X + Bounds.Width),
            (int)(Shift.Y + Bounds.Y + Bounds.Height));
        var background = IsActive
            ? domViewModel.RenderSettings.FocusedControlButtonBackgroundColor
            : domViewModel.RenderSettings.ControlButtonBackgroundColor;
        if (ShouldDrawBackground())
        {
            DrawRoundRectCommand.Add(res,
                rectangle,
                domViewModel.RenderSettings.ControlButtonRound,
                RenderInfo.GetFillPaint(
                    domViewModel,
                    background));
        }

        var color = domViewModel.RenderSettings.ControlButtonFontColor;
        var paint = RenderInfo.GetTextSkPaint(domViewModel, new SKColor(color.R, color.G, color.B, color.A), 11, domViewModel.ControlButtonTypeFace, domViewModel.ControlButtonTypeFaceFamilyName);
        // The modes are compared by their underlying integer values, so the setting's enum must
        // share numbering with DOMScalesViewMode. Percent text keeps at most one decimal in
        // invariant culture: 12.34 becomes "12.3%" and 10 becomes "10%".
        var text = (int)domViewModel.UserSettings.ScalesViewMode == (int)DOMScalesViewMode.Price
            ? $"x{TextUtility.ScaleToText((decimal)domViewModel.UserSettings.ScalePrice)}"
            : $"{domViewModel.UserSettings.ScalePercent.ToString("0.#", NumericUtility.InvariantCultureInfo)}%";
        AddText(ref res, text, rectangle, color, domViewModel);
    }

    /// <summary>
    /// Hit-testing depends only on the shifted bounds, so the button becomes the hover target
    /// whenever the cursor is inside them, in any mode.
    /// </summary>
    public IMouseInteractionObject? OnMouseHover(Point cursorLocation)
    {
        var rectangle = new SKRect(
            (int)(Shift.X + Bounds.X),
            (int)(Shift.Y + Bounds.Y),
            (int)(Shift.X + Bounds.X + Bounds.Width),
            (int)(Shift.Y + Bounds.Y + Bounds.Height));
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
        // Hover is tracked only when a view model exists, since the highlight needs its render
        // settings.
        if (domViewModel is null) return false;
        IsHovered = true;
        return false;
    }

    public void DrawHovered(DomViewModel domViewModel, SKCanvas frame)
    {
        // Subclasses that turn off the background also get no hover highlight.
        if (!IsHovered || !ShouldDrawBackground())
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
        // Every press is reported as handled, even when there is no view model and the toggle does
        // nothing.
        OnScaleButtonMouseClick();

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
        HoveredCursor?.Dispose();
    }

    protected virtual bool ShouldDrawBackground()
    {
        return true;
    }

    protected virtual void AddText(ref List<IRenderCommand> res, string text, SKRect rect, Color color, DomViewModel viewModel)
    {
        var paint = RenderInfo.GetTextSkPaint(
            viewModel,
            new SKColor(color.R, color.G, color.B, color.A),
            11,
            viewModel.ControlButtonTypeFace,
            viewModel.ControlButtonTypeFaceFamilyName);
        // Horizontally centered, with the baseline ceil((height - text size) / 2) above the
        // bottom, for example 5 pixels for a 20-pixel rect and 11-point text.
        DrawTextCommand.Add(res,
            text,
            rect.Left + (rect.Width * 0.5f),
            rect.Bottom - (int)Math.Ceiling((rect.Height - paint.TextSize) / 2),
            paint,
            true);
    }

    private void OnScaleButtonMouseClick()
    {
        if (domViewModel is null) return;
        // Passes the opposite of IsActive as the requested popup visibility: an inactive button
        // asks for true and an active one for false.
        domViewModel.ChangeScalePopupVisibility(!IsActive);
    }
}
