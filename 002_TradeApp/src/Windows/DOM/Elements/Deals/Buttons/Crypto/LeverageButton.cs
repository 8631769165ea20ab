/*
 * Draws the deals-area leverage button into a render-command list, and answers hover and press by
 * toggling the DOM view model's leverage popup. The button is visible only when both the global
 * DOM ShowLeverages option and the view model's IsLeverageVisible flag are on. Hover and press
 * also need IsLeverageEnabled. UpdateTextSKPaints must run before BuildFrame can draw anything,
 * because it creates the only text paint. DrawHovered paints the hover overlay straight onto a
 * canvas once OnMouseEnter has set IsHovered, and a press clears IsHovered again.
 */
using Avalonia;
using Avalonia.Input;

using SkiaSharp;

using System;
using System.Collections.Generic;

using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration.DOM;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Crypto;

/// <summary>
/// Кнопка кредитного плеча
/// </summary>
internal class LeverageButton : IMouseInteractionObject, IDisposable
{
    #region Var

    private readonly DomViewModel _domViewModel;

    /// <summary>
    /// Text paint. It stays null until UpdateTextSKPaints runs, and BuildFrame draws nothing while
    /// it is null.
    /// </summary>
    private SKPaint _paint;
    private bool _isActive;
    private bool _isHovered;
    private Rect _bounds;
    /// <summary>
    /// Offset added to Bounds each time a screen rect is built below.
    /// </summary>
    private Point _shift;
    private readonly Cursor _hoveredCursor;

    #endregion

    /// <param name="parent">Родительский контейнер</param>
    public LeverageButton(DealsArea parent)
    {
        _domViewModel = parent.DomParent.ViewModel;
        _hoveredCursor = new Cursor(StandardCursorType.Hand);
    }

    #region Props

    public IMouseInteractionObject? ParentElement => null;

    public bool IsActive { get => _isActive; set => _isActive = value; }
    public bool IsHovered { get => _isHovered; set => _isHovered = value; }
    public Rect Bounds { get => _bounds; set => _bounds = value; }
    public Point Shift { get => _shift; set => _shift = value; }
    public IMouseInteractionObject.HandledActions SupportsActions => IMouseInteractionObject.HandledActions.Hover | IMouseInteractionObject.HandledActions.Up;
    public Cursor HoveredCursor => _hoveredCursor;
    public Cursor InteractionCursor => HoveredCursor;
    public bool InInteraction => false;

    /// <summary>
    /// False when the global ShowLeverages option is off or the view model is null; otherwise the
    /// view model's IsLeverageVisible flag decides.
    /// </summary>
    internal bool IsVisible => ProgramCore.ConfigManager.DOM.ShowLeverages
        ? _domViewModel?.IsLeverageVisible ?? false
        : false;

    private bool IsEnabled => _domViewModel?.IsLeverageEnabled ?? false;

    #endregion

    #region Methods

    /// <inheritdoc />
    public void BuildFrame(ref List<IRenderCommand> res)
    {
        if (_domViewModel is null || !IsVisible)
        {
            return;
        }

        if (_paint is null)
        {
            return;
        }

        // Each edge is the sum of Shift and Bounds, cut to int after adding: Shift.X 10.7 plus
        // Bounds.X 5.6 gives 16.3, so the left edge is 16.
        SKRect rect = new((int)(Shift.X + Bounds.X), (int)(Shift.Y + Bounds.Y), (int)(Shift.X + Bounds.X + Bounds.Width), (int)(Shift.Y + Bounds.Y + Bounds.Height));
        // IsActive chooses the focused background color over the normal volume-button one.
        Avalonia.Media.Color buttonColor = IsActive
            ? _domViewModel.RenderSettings.FocusedVolumeButtonBackgroundColor
            : _domViewModel.RenderSettings.VolumeButtonBackgroundColor;

        DrawRoundRectCommand.Add(
            res,
            rect,
            _domViewModel.RenderSettings.ControlButtonRound,
            _domViewModel.RenderSettings.ControlButtonRound,
            RenderInfo.GetFillPaint(_domViewModel, buttonColor, true));

        float textX = rect.Left + rect.Width * 0.5f;
        // With no CurrentMaxPSStr, only the leverage text is drawn, with its baseline set to
        // center it vertically. For a height of 20 and a text size of 10, the baseline is ceil(5)
        // = 5 above the bottom.
        if (string.IsNullOrEmpty(_domViewModel.CurrentMaxPSStr))
        {
            DrawTextCommand.Add(
                res,
                _domViewModel.CurrentLeverageStr,
                textX,
                rect.Bottom - (float)Math.Ceiling((rect.Height - _paint.TextSize) / 2),
                _paint,
                true);
            return;
        }

        // Two stacked lines: each baseline is one cap height plus LeverageMaxPSMarginX below the
        // one before, starting from the rect top.
        float textY = rect.Top + _paint.FontMetrics.CapHeight + _domViewModel.RenderSettings.LeverageMaxPSMarginX;
        DrawTextCommand.Add(res, _domViewModel.CurrentLeverageStr, textX, textY, _paint, true);
        DrawTextCommand.Add(res, _domViewModel.CurrentMaxPSStr, textX, textY + _paint.FontMetrics.CapHeight + _domViewModel.RenderSettings.LeverageMaxPSMarginX, _paint, true);
    }

    /// <inheritdoc />
    public IMouseInteractionObject? OnMouseHover(Point cursorLocation)
    {
        if (!IsVisible || !IsEnabled)
        {
            return null;
        }

        // Built the same way as in BuildFrame, so the hit area matches the drawn button.
        SKRect rect = new((int)(Shift.X + Bounds.X), (int)(Shift.Y + Bounds.Y), (int)(Shift.X + Bounds.X + Bounds.Width), (int)(Shift.Y + Bounds.Y + Bounds.Height));
        if (!rect.Contains((float)cursorLocation.X, (float)cursorLocation.Y))
        {
            return null;
        }

        return this;
    }

    /// <inheritdoc />
    public bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    /// <inheritdoc />
    public bool OnMouseLeave(KeyModifiers modifiers, PointerPoint pos)
    {
        IsHovered = false;
        return false;
    }

    /// <inheritdoc />
    public bool OnMouseEnter(KeyModifiers modifiers, PointerPoint pos)
    {
        if (_domViewModel is null || !IsVisible || !IsEnabled)
        {
            return false;
        }

        IsHovered = true;
        return false;
    }

    public void DrawHovered(DomViewModel domViewModel, SKCanvas frame)
    {
        if (!IsHovered || !IsVisible)
        {
            return;
        }

        VisualSettings s = _domViewModel?.RenderSettings;
        if (s is null)
        {
            return;
        }

        // Here each part is cut to int before adding, so an edge can land one pixel off the
        // BuildFrame rect. Shift.X 0.6 and Bounds.X 0.6 give 0 here but 1 in BuildFrame.
        SKRect rect = new((int)Shift.X + (int)Bounds.X, (int)Shift.Y + (int)Bounds.Y, (int)Shift.X + (int)Bounds.X + (int)Bounds.Width, (int)Shift.Y + (int)Bounds.Y + (int)Bounds.Height);
        // Draws straight onto the frame rather than queuing a command. The settings come from the
        // button's own view model, but the paint comes from the one passed in.
        frame.DrawRoundRect(rect, s.ControlButtonRound, s.ControlButtonRound, RenderInfo.GetFillPaint(domViewModel, s.HoveredControlButtonBackgroundColor, true));
    }

    /// <inheritdoc />
    public bool OnMouseDown(KeyModifiers modifiers, PointerPoint pos)
    {
        if (_domViewModel is null || !IsEnabled)
        {
            return false;
        }

        // Asks the view model to show the popup when the button is not active and to hide it when
        // it is; IsActive itself is not changed here. Clearing IsHovered makes DrawHovered stop
        // drawing the overlay right after the press.
        _domViewModel.ChangeLeveragesPopupVisibility(!IsActive);
        IsHovered = false;
        return true;
    }

    /// <inheritdoc />
    public bool OnMouseUp(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    /// <inheritdoc />
    public bool OnMouseDoubleClick(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        HoveredCursor?.Dispose();
    }

    #endregion

    internal void UpdateTextSKPaints()
    {
        if (_domViewModel is null)
        {
            return;
        }

        // Uses a fixed text size of 10, the control-button typeface and the volume-button font
        // color. Each call builds a new paint that replaces the previous one.
        _paint = RenderInfo.GetTextSkPaint(_domViewModel, _domViewModel.RenderSettings.VolumeButtonFontColor, 10, _domViewModel.ControlButtonTypeFace, _domViewModel.ControlButtonTypeFaceFamilyName);
    }
}
