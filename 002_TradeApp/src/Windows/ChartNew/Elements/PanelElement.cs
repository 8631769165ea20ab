/*
 * A chart panel that queues drawing commands for a background rectangle and its child buttons, and
 * passes hover, move, enter and leave events on to those buttons. Hover asks the buttons first and
 * only then tests the panel's own Rect, so a button under the cursor wins over the panel. Down, up
 * and double-click return false without reaching the buttons. A hidden panel draws nothing and
 * reports no hover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using TradeApp.Controls.Render;
using TradeApp.Core.Interfaces;
using TradeApp.Windows.ChartNew.Settings;
using SkiaSharp;
using TradeApp.Controls.Render.Commands;
using Avalonia.Media;

namespace TradeApp.Windows.ChartNew.Elements;

// This class do not support any interaction except hover. It should be processed as a frame (drawing only).
internal class PanelElement : IMouseInteractionObject
{
    #region Properties

    public List<ChartButtonBase> Buttons { get; }
    public SKRect Rect { get; internal set; }

    // Draw above all panels.
    public bool IsFloat { get; set; }
    public byte RoundCornerMask { get; set; }

    // Chart area should be always visible, but this element can be hidden.
    public virtual bool Visible { get; set; }

    public bool IsVertical { get; set; }
    #endregion Properties

    private readonly ChartArea chartArea;
    public ChartWindowNew Chart => chartArea.Chart;

    public PanelElement(ChartArea chartArea)
    {
        // The capacity of 16 only preallocates; more buttons can still be added.
        Buttons = new List<ChartButtonBase>(16);
        this.chartArea = chartArea;
        HoveredCursor = new Cursor(StandardCursorType.Hand);
    }

    #region IMouseInteractionObject

    public IMouseInteractionObject.HandledActions SupportsActions =>
        IMouseInteractionObject.HandledActions.Hover |
        IMouseInteractionObject.HandledActions.Up |
        IMouseInteractionObject.HandledActions.Move;

    public Cursor? HoveredCursor { get; }

    public Cursor? InteractionCursor => HoveredCursor;
    public bool InInteraction { get; } = false;
    private readonly IMouseInteractionObject? parentElement = null;

    public IMouseInteractionObject? ParentElement => parentElement;

    public IMouseInteractionObject? OnMouseHover(Point cursorLocation)
    {
        if (!Visible) return null;

        // Buttons are asked in list order, and the first non-null result is returned, so an
        // earlier button shadows a later one that overlaps it.
        foreach (var btn in Buttons)
        {
            var result = btn.OnMouseHover(cursorLocation);
            if (result != null) return result;
        }

        if (Rect.Contains((float)cursorLocation.X, (float)cursorLocation.Y)) return this;
        return null;
    }

    public bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
    {
        if (!Visible) return false;
        foreach (var btn in Buttons)
        {
            bool res = btn.OnMouseMove(modifiers, pos);
            if (res) return res;
        }
        // When no button claims the move, a visible panel still returns true.
        return true;
    }

    public bool OnMouseLeave(KeyModifiers modifiers, PointerPoint pos)
    {
        if (!Visible) return false;
        foreach (var btn in Buttons)
        {
            bool res = btn.OnMouseLeave(modifiers, pos);
            if (res) return res;
        }
        return true;
    }

    public bool OnMouseEnter(KeyModifiers modifiers, PointerPoint pos)
    {
        if (!Visible) return false;
        foreach (var btn in Buttons)
        {
            bool res = btn.OnMouseEnter(modifiers, pos);
            if (res) return res;
        }
        return true;
    }
    public bool OnMouseDown(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    public bool OnMouseUp(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }
    public bool OnMouseDoubleClick(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    #endregion IMouseInteractionObject

    #region Frame
    public virtual void BuildFrame(ref List<IRenderCommand> res)
    {
        if (!Visible) return;
        // A mask strictly between 0 and 15 with its lowest bit clear moves the drawn left edge
        // left by ControlButtonRound. Because the clip below stays at Rect, the rounding on that
        // side falls outside the clip, so that edge looks square. For example, mask 6, radius 4
        // and Rect.Left 100 draw from 96. Masks 0 and 15 and above draw Rect unchanged.
        var r = RoundCornerMask > 0 && RoundCornerMask < 15 ?
            new SKRect(((RoundCornerMask & 1) == 0) ? Rect.Left - ThemeSettings.Instance.Global.ControlButtonRound : Rect.Left, Rect.Top, Rect.Right, Rect.Bottom)
            :
            Rect;
        var bkgPaint = RenderInfo.GetFillPaint(this.Chart.ViewModel, ThemeSettings.Instance.Global.BackColor, false);
        // The save token is handed to RestoreCommand at the end, so the clip covers only this
        // panel's background and buttons.
        var save = SaveCommand.Add(res);
        ClipRectCommand.Add(res, Rect);
        // Only mask 0 draws square corners. Any nonzero mask draws a rounded rectangle using the
        // shared ControlButtonRound radius.
        if (RoundCornerMask == 0)
            DrawRectCommand.Add(res, r, bkgPaint);
        else
            DrawRoundRectCommand.Add(res, r, ThemeSettings.Instance.Global.ControlButtonRound, bkgPaint);
        foreach (var p in Buttons)
        {
            p.BuildFrame(ref res);
        }

        RestoreCommand.Add(res, save);
    }

    #endregion Frame

    internal virtual void UpdateSettings() { }
}
