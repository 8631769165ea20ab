/*
 * Draws a ping indicator in the deals area. The latest ping is formatted as text and sorted into a
 * status, and that status picks the background and text colors from the current theme. UpdatePing
 * takes new values and skips repeats. OnDOMThemeChanged reloads the cached theme colors, which
 * status backgrounds then use. BuildFrame adds a rounded background and centered text to the
 * render command list, and the virtual hooks let subclasses drop parts of it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using SkiaSharp;
using System;
using System.Collections.Generic;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Configuration;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Crypto;

internal class PingButton
{
    private readonly DealsArea dealsArea;
    /// <summary>
    /// Captured once at construction for theme colors and background choice, while IsVisible and
    /// BuildFrame read the parent's current view model on each call.
    /// </summary>
    private readonly DomViewModel domViewModel;

    private string currentPing = "-";
    /// <summary>
    /// Starts at uint.MaxValue so that any other first value counts as a change; a first value of
    /// uint.MaxValue itself would be ignored.
    /// </summary>
    private uint lastPingValue = uint.MaxValue;
    private PingStatus pingStatus;
    private Color goodPingColor;
    private Color averagePingColor;
    private Color badPingColor;
    private Color statusTextColor;

    public PingButton(DealsArea parent)
    {
        dealsArea = parent;
        domViewModel = dealsArea.DomParent.ViewModel;
        // When ping data already exists, the indicator is seeded with the last order ping before
        // colors load; otherwise it keeps the "-" placeholder.
        if (domViewModel is { HasOrderPingData: true })
        {
            UpdatePing(domViewModel.LastOrderPing);
            OnDOMThemeChanged();
            return;
        }
        if (domViewModel is not null)
        {
            OnDOMThemeChanged();
        }
    }

    public Rect Bounds { get; set; }
    public Point Shift { get; set; }

    internal bool IsVisible =>
        dealsArea.DomParent.ViewModel is { IsConnectionPreviewMode: false } viewModel &&
        ShouldRenderPing(viewModel);

    public void BuildFrame(ref List<IRenderCommand> res)
    {
        var viewModel = dealsArea.DomParent.ViewModel;
        if (viewModel is null || !IsVisible)
        {
            return;
        }

        var rectangle = new SKRect(
            (int)(Shift.X + Bounds.X),
            (int)(Shift.Y + Bounds.Y),
            (int)(Shift.X + Bounds.Width),
            (int)(Shift.Y + Bounds.Height));

        if (ShouldDrawBackground())
        {
            DrawRoundRectCommand.Add(res,
                rectangle,
                viewModel.RenderSettings.ControlButtonRound,
                viewModel.RenderSettings.ControlButtonRound,
                RenderInfo.GetFillPaint(
                    viewModel,
                    GetBackgroundColor()));
        }

        // The status text color is used only once a ping has been classified; Unknown falls back
        // to the regular button font color.
        var textColor = ShouldUseStatusTextColor() && pingStatus != PingStatus.Unknown
            ? statusTextColor
            : viewModel.RenderSettings.ControlButtonFontColor;
        AddText(ref res, currentPing, rectangle, textColor, viewModel);
    }

    internal void UpdatePing(uint ping)
    {
        // An unchanged ping neither reformats the text nor calls the parent's UpdateMiddle.
        if (ping == lastPingValue)
        {
            return;
        }

        lastPingValue = ping;
        currentPing = PingHandler.FormatPing(ping);
        pingStatus = PingHandler.GetPingStatus(lastPingValue);
        dealsArea.DomParent.UpdateMiddle();
    }

    internal void OnDOMThemeChanged()
    {
        var viewModel = domViewModel;
        if (viewModel is null)
        {
            return;
        }

        // Each cast requires the key to resolve to a Color for the current DOM theme; the results
        // stay cached until the next call.
        var themeResources = ThemesManager.GetResources(viewModel.RenderSettings.InterfaceTheme);
        themeResources.TryGetResource("ping_good_bg", viewModel.DOMTheme, out var resource);
        goodPingColor = (Color)resource;
        themeResources.TryGetResource("yellow", viewModel.DOMTheme, out resource);
        averagePingColor = (Color)resource;
        themeResources.TryGetResource("red", viewModel.DOMTheme, out resource);
        badPingColor = (Color)resource;
        themeResources.TryGetResource("text_01", viewModel.DOMTheme, out resource);
        statusTextColor = (Color)resource;
    }

    protected virtual bool ShouldDrawBackground()
    {
        return true;
    }

    protected virtual bool ShouldUseStatusTextColor()
    {
        return true;
    }

    protected virtual bool ShouldRenderPing(DomViewModel domViewModel)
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
        // The text is centered horizontally, and its baseline sits half the leftover height above
        // the bottom: for a 20-pixel-high rect and 11-point text, (20 - 11) / 2 = 4.5 rounds up to
        // 5.
        DrawTextCommand.Add(res,
            text,
            rect.Left + (rect.Width * 0.5f),
            rect.Bottom - (int)Math.Ceiling((rect.Height - paint.TextSize) / 2),
            paint,
            true);
    }

    private Color GetBackgroundColor()
    {
        var viewModel = domViewModel;
        if (viewModel is null)
        {
            return DomViewModel.DefaultSettings.BadPingColor;
        }

        // Unknown keeps the ordinary button background, and every status other than Good and
        // Average uses the bad-ping color.
        return pingStatus switch
        {
            PingStatus.Unknown => viewModel.RenderSettings.ControlButtonBackgroundColor,
            PingStatus.Good => goodPingColor,
            PingStatus.Average => averagePingColor,
            _ => badPingColor
        };
    }
}
