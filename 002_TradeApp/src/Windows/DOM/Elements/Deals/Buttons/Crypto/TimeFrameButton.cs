/*
 * Draws a button in the deals area labeled with the view model's current time frame, and toggles
 * the time-frame popup when clicked. BuildFrame adds a rounded background and centered text to the
 * render command list, and DrawHovered paints a hover background straight onto the canvas.
 * ShouldDrawBackground and AddText are virtual, so a subclass can drop the background, which also
 * drops the hover fill, or change how the label is drawn.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Docking.Documents;
using SkiaSharp;
using Braroro.Utils;

namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Crypto;

internal class TimeFrameButton : IMouseInteractionObject, IDisposable
{
    private readonly DomViewModel? _dom;

    private bool _isActive;
    private bool _isHovered;

    public bool IsActive
    {
        get => _isActive;
        set => _isActive = value;
    }

    public bool IsHovered
    {
        get => _isHovered;
        set => _isHovered = value;
    }

    public Rect Bounds { get; set; }

    public Point Shift { get; set; }

    /// <summary>
    /// Always null, so the button reports no parent element.
    /// </summary>
    public IMouseInteractionObject? ParentElement => null;

    public IMouseInteractionObject.HandledActions SupportsActions =>
        IMouseInteractionObject.HandledActions.Hover | IMouseInteractionObject.HandledActions.Up;

    private readonly Cursor _cursor = new Cursor(StandardCursorType.Hand);
    public Cursor HoveredCursor => _cursor;
    public Cursor InteractionCursor => HoveredCursor;

    public bool InInteraction => false;

    public TimeFrameButton(DealsArea parent)
    {
        _dom = parent.DomParent.ViewModel;
    }

    public void BuildFrame(ref List<IRenderCommand> res)
    {
        if (_dom == null)
            return;

        SKRect rect = new SKRect((int)(Shift.X + Bounds.X), (int)(Shift.Y + Bounds.Y), (int)(Shift.X + Bounds.Width), (int)(Shift.Y + Bounds.Height));

        // The background uses the focused color while IsActive is set, then the same variable is
        // reused for the label's font color.
        var color = IsActive
            ? _dom.RenderSettings.FocusedControlButtonBackgroundColor
            : _dom.RenderSettings.ControlButtonBackgroundColor;
        if (ShouldDrawBackground())
        {
            DrawRoundRectCommand.Add(res, rect, _dom.RenderSettings.ControlButtonRound, RenderInfo.GetFillPaint(_dom, color));
        }
        color = _dom.RenderSettings.ControlButtonFontColor;

        TimeFrame toAdd = _dom?.TimeFrame ?? TimeFrame.FiveSeconds;
        // The label comes from the TimeFrame's GetDescription.
        AddText(ref res, toAdd.GetDescription(), rect, color, _dom!);
    }

    /// <summary>
    /// Unlike the other handlers, the hit test does not check _dom, so it can still return this
    /// button when there is no view model.
    /// </summary>
    public IMouseInteractionObject? OnMouseHover(Point cursorLocation)
    {
        SKRect rect = new SKRect((int)(Shift.X + Bounds.X), (int)(Shift.Y + Bounds.Y), (int)(Shift.X + Bounds.Width), (int)(Shift.Y + Bounds.Height));
        if (!rect.Contains((float)(cursorLocation.X), (float)(cursorLocation.Y)))
            return null;

        return this;
    }

    public bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos) => false;

    public bool OnMouseLeave(KeyModifiers modifiers, PointerPoint pos)
    {
        IsHovered = false;
        return false;
    }

    public bool OnMouseEnter(KeyModifiers modifiers, PointerPoint pos)
    {
        if (_dom == null)
            return false;

        IsHovered = true;
        return false;
    }

    public void DrawHovered(DomViewModel domViewModel, SKCanvas frame)
    {
        // The hover fill is tied to ShouldDrawBackground, so a subclass that hides the background
        // also gets no hover highlight.
        if (!IsHovered || !ShouldDrawBackground())
            return;

        var settings = _dom?.RenderSettings;
        if (settings == null)
            return;

        // Each part is cast to int on its own before summing, and the right and bottom edges are X
        // + Width and Y + Height.
        SKRect rect = new SKRect(
            (int)Shift.X + (int)Bounds.X,
            (int)Shift.Y + (int)Bounds.Y,
            (int)Shift.X + (int)Bounds.X + (int)Bounds.Width,
            (int)Shift.Y + (int)Bounds.Y + (int)Bounds.Height);

        frame.DrawRoundRect(rect, settings.ControlButtonRound, settings.ControlButtonRound, RenderInfo.GetFillPaint(domViewModel, settings.HoveredControlButtonBackgroundColor));
    }

    /// <summary>
    /// Every press is treated as handled, even when OnClick returns early because there is no view
    /// model.
    /// </summary>
    public bool OnMouseDown(KeyModifiers modifiers, PointerPoint pos)
    {
        OnClick();

        return true;
    }

    public bool OnMouseUp(KeyModifiers modifiers, PointerPoint pos) => false;

    public bool OnMouseDoubleClick(KeyModifiers modifiers, PointerPoint pos) => false;

    public void Dispose()
    {
        HoveredCursor?.Dispose();
    }

    protected virtual bool ShouldDrawBackground()
    {
        return true;
    }

    protected virtual void AddText(ref List<IRenderCommand> res, string text, SKRect rect, Avalonia.Media.Color color, DomViewModel viewModel)
    {
        // Fixed 11-point text in the view model's control-button typeface.
        SKPaint textPaint = RenderInfo.GetTextSkPaint(viewModel, new SKColor(color.R, color.G, color.B, color.A), 11f, viewModel.ControlButtonTypeFace, viewModel.ControlButtonTypeFaceFamilyName);

        // x is the rect's horizontal middle. The baseline sits above the bottom by the rounded-up
        // half of the spare height, e.g. height 20 with text size 11 gives ceil(4.5) = 5, so the
        // baseline is at Bottom - 5.
        DrawTextCommand.Add(res, text, rect.Left + rect.Width * 0.5f,
            rect.Bottom - (float)Math.Ceiling(((rect.Height - textPaint.TextSize) / 2.0f)),
            textPaint, true);
    }

    private void OnClick()
    {
        if (_dom == null)
            return;

        // Asks the view model to show the popup when the button is not active and hide it when it
        // is.
        _dom.ChangeTimeFramePopupVisibility(!IsActive);
    }
}
