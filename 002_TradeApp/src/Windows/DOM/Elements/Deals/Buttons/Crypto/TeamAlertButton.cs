/*
 * Draws a small rounded button in the deals area that opens or closes the team-alert popup, and
 * briefly shows a second icon after an alert is sent. BuildFrame adds render commands for the
 * background and the centered icon, and DrawHovered paints the hover icon straight onto the
 * canvas. The hover and click handlers rely on IsVisible, so the button is hidden and ignores
 * input unless alerts can be sent. AlertSendedStatusAsync sets _drawAlert for two seconds, which
 * switches the icon, suppresses the hover icon and keeps the button visible even when the window
 * is inactive.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Docking.Documents;
using SkiaSharp;
using static TradeApp.TradingSystem.TradingCore;

namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Crypto;

internal class TeamAlertButton : IMouseInteractionObject, IDisposable
{
    /// <summary>
    /// SVG path data parsed by SKPath.ParseSvgPathData each time a frame or hover pass draws the
    /// normal icon.
    /// </summary>
    private static readonly string Icon2String = "M3.0625 7.7622V11.1858C3.0625 11.4169 3.1404 11.6103 3.296 11.7661 3.4515 11.922 3.6445 12 3.875 12 4.1056 12 4.2986 11.922 4.4541 11.7661 4.6097 11.6103 4.6875 11.4169 4.6875 11.1858V7.7622H6.1459L9.5145 9.7808C9.8409 9.9771 10.1701 9.9788 10.5019 9.786 10.834 9.5933 11 9.3098 11 8.9354V.9939C11 .6196 10.834.3361 10.5019.1434 10.1701-.0495 9.8409-.0478 9.5145.1485L6.1459 2.1672H1.9584C1.4181 2.1672.9567 2.3589.5742 2.7425.1914 3.1259 0 3.5883 0 4.1296V5.7998C0 6.3411.1914 6.8034.5742 7.1868.9567 7.5704 1.4181 7.7622 1.9584 7.7622H3.0625Z";
    /// <summary>
    /// SVG path data for the icon drawn while _drawAlert is set.
    /// </summary>
    private static readonly string SendedIconString = "M3.91466 8.24713C3.84752 8.24487 3.78155 8.22892 3.72079 8.20026C3.66003 8.1716 3.60577 8.13084 3.56132 8.08046L0.22799 4.74713C0.164436 4.70592 0.111073 4.65082 0.0719325 4.58597C0.0327917 4.52112 0.00889532 4.44823 0.00204759 4.3728C-0.00480014 4.29736 0.00557981 4.22136 0.0324037 4.15052C0.0592275 4.07969 0.101794 4.01587 0.15689 3.9639C0.211985 3.91192 0.27817 3.87314 0.350446 3.85048C0.422723 3.82783 0.499202 3.82189 0.574109 3.83312C0.649016 3.84434 0.720394 3.87244 0.782853 3.91529C0.845312 3.95814 0.89722 4.01462 0.934657 4.08046L3.91466 7.04046L10.8947 0.0804643C10.9886 0.0195371 11.1003 -0.00807686 11.2119 0.00204814C11.3234 0.0121731 11.4283 0.059451 11.5098 0.136304C11.5912 0.213157 11.6445 0.315134 11.6611 0.425891C11.6777 0.536649 11.6567 0.649773 11.6013 0.747131L4.26799 8.08046C4.22355 8.13084 4.16928 8.1716 4.10852 8.20026C4.04777 8.22892 3.9818 8.24487 3.91466 8.24713Z";

    /// <summary>
    /// Taken from the parent's DomParent at construction; every drawing and click path returns
    /// early when it is null.
    /// </summary>
    private readonly DomViewModel? _dom;

    private bool _isActive;
    private bool _isHovered;
    /// <summary>
    /// Set only during the two-second window in AlertSendedStatusAsync.
    /// </summary>
    private bool _drawAlert;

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

    public IMouseInteractionObject.HandledActions SupportsActions =>
        IMouseInteractionObject.HandledActions.Hover | IMouseInteractionObject.HandledActions.Up;

    private readonly Cursor _cursor = new Cursor(StandardCursorType.Hand);
    public Cursor HoveredCursor => _cursor;
    public Cursor InteractionCursor => HoveredCursor;

    public bool InInteraction => false;

    private readonly IMouseInteractionObject? _parent;

    public IMouseInteractionObject? ParentElement => _parent;

    public TeamAlertButton(DealsArea parent)
    {
        _dom = parent.DomParent.ViewModel;
    }

    /// <summary>
    /// Alerts must be available before anything else counts; after that, an active window or a
    /// running alert flash makes the button visible.
    /// </summary>
    internal bool IsVisible
    {
        get
        {
            if (!BraroroLK.BraroroTeams.SendAlertsAvailable)
                return false;
            else if ((_dom?.IsActiveWindow ?? false) || _drawAlert)
                return true;
            else
                return false;
        }
    }

    public void BuildFrame(ref List<IRenderCommand> res)
    {
        if (_dom == null || !IsVisible)
            return;

        // Rectangle built from Shift plus Bounds, with each coordinate truncated to a whole pixel;
        // OnMouseHover and DrawHovered build the same one.
        SKRect rect = new SKRect((int)(Shift.X + Bounds.X), (int)(Shift.Y + Bounds.Y), (int)(Shift.X + Bounds.Width), (int)(Shift.Y + Bounds.Height));

        Avalonia.Media.Color color = IsActive
            ? _dom.RenderSettings.FocusedVolumeButtonBackgroundColor
            : _dom.RenderSettings.VolumeButtonBackgroundColor;

        DrawRoundRectCommand.Add(res, rect, _dom.RenderSettings.ControlButtonRound, _dom.RenderSettings.ControlButtonRound, RenderInfo.GetFillPaint(_dom, color));

        SKPath path;
        Avalonia.Media.Color iconClr;

        // The sent-alert icon and its color replace the normal icon for as long as the flash
        // lasts.
        if (_drawAlert)
        {
            path = SKPath.ParseSvgPathData(SendedIconString);
            iconClr = _dom.RenderSettings.AlertSendedIconColor;
        }
        else
        {
            path = SKPath.ParseSvgPathData(Icon2String);
            iconClr = _dom.RenderSettings.Icon2Color;
        }

        path.MoveTo(0, 0);
        // Centers the icon by offsetting it to the rect's middle minus half the path's size, e.g.
        // Left 100, Width 20 and path width 11 give an x offset of 100 + 10 - 5.5 = 104.5.
        path.Offset(rect.Left + rect.Width * 0.5f - path.Bounds.Width * 0.5f, rect.Top + rect.Height * 0.5f - path.Bounds.Height * 0.5f);
        DrawPath2Command.Add(res, path, RenderInfo.GetDrawSkPaint(_dom, iconClr, 0.5f));
    }

    /// <summary>
    /// Hit test: returns this button only when it is visible and the cursor lies inside the drawn
    /// rect, otherwise null.
    /// </summary>
    public IMouseInteractionObject? OnMouseHover(Point cursorLocation)
    {
        if (!IsVisible)
            return null;

        SKRect rect = new SKRect((int)(Shift.X + Bounds.X), (int)(Shift.Y + Bounds.Y), (int)(Shift.X + Bounds.Width), (int)(Shift.Y + Bounds.Height));
        if (!rect.Contains((float)cursorLocation.X, (float)cursorLocation.Y))
            return null;

        return this;
    }

    public bool OnMouseMove(KeyModifiers modifiers, PointerPoint point) => false;

    public bool OnMouseLeave(KeyModifiers modifiers, PointerPoint point)
    {
        IsHovered = false;
        return false;
    }

    public bool OnMouseEnter(KeyModifiers modifiers, PointerPoint point)
    {
        if (_dom == null || !IsVisible)
            return false;

        IsHovered = true;
        return false;
    }

    /// <summary>
    /// Draws outside the render command list, straight onto the frame, using Icon1Color so the
    /// hover icon differs from the normal one. It is skipped during the alert flash so the sent
    /// icon is not covered.
    /// </summary>
    public void DrawHovered(DomViewModel domViewModel, SKCanvas frame)
    {
        if (!IsHovered || !IsVisible || _drawAlert)
            return;

        DomViewModel? dom = _dom;
        if (dom == null)
            return;

        if (dom.RenderSettings == null)
            return;


        SKPath path = SKPath.ParseSvgPathData(Icon2String);
        SKRect rect = new SKRect((int)(Shift.X + Bounds.X), (int)(Shift.Y + Bounds.Y), (int)(Shift.X + Bounds.Width), (int)(Shift.Y + Bounds.Height));
        path.MoveTo(0, 0);
        path.Offset(rect.Left + rect.Width * 0.5f - path.Bounds.Width * 0.5f, rect.Top + rect.Height * 0.5f - path.Bounds.Height * 0.5f);

        frame.DrawPath(path, RenderInfo.GetDrawSkPaint(dom, dom.RenderSettings.Icon1Color, 0.5f));
    }

    /// <summary>
    /// Toggles the popup to the opposite of IsActive and returns true, the only handler here that
    /// does.
    /// </summary>
    public bool OnMouseDown(KeyModifiers modifiers, PointerPoint point)
    {
        if (_dom is null)
            return false;

        _dom.ChangeTeamAlertPopupVisibility(!IsActive);

        return true;
    }

    public bool OnMouseUp(KeyModifiers modifiers, PointerPoint point) => false;

    public bool OnMouseDoubleClick(KeyModifiers modifiers, PointerPoint point) => false;

    public void Dispose()
    {
        HoveredCursor?.Dispose();
    }

    /// <summary>
    /// Each call restarts the flash, but the earliest pending call clears _drawAlert when its own
    /// 2000 ms run out. Because of ConfigureAwait(false), the clear and the second UpdateMiddle may
    /// run on a thread-pool thread.
    /// </summary>
    public async Task AlertSendedStatusAsync()
    {
        if (_dom is null)
            return;

        _drawAlert = true;
        // Requests a redraw so the new icon appears at once.
        _dom.UpdateMiddle();
        await Task.Delay(2000).ConfigureAwait(false);
        _drawAlert = false;
        _dom?.UpdateMiddle();
    }
}
