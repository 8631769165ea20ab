/*
 * Draws the chart-panel button that toggles the chart's UseMagnet flag. The static constructor
 * parses one SVG icon into a shared SKSvg. CustomBuildFrame queues that icon with the selected
 * paint while the magnet is on, and DrawHovered adds the icon in the selected paint after the base
 * hover drawing. A click flips UseMagnet directly on the chart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Avalonia.Input;
using SkiaSharp;
using Svg.Skia;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.ChartNew.Elements.Buttons;

internal sealed class MagnetButton : ChartButtonBase
{
    /// <summary>
    /// The same parent that goes to the base constructor, kept typed as MainPanelElement for its
    /// SelectedSvgPaint and NormalSvgPaint.
    /// </summary>
    private readonly MainPanelElement _islandsElement;

    /// <summary>
    /// Parsed once by the static constructor and shared by every instance. Both draw paths skip the
    /// icon while Picture is null.
    /// </summary>
    private static readonly SKSvg Svg = new();

    static MagnetButton()
    {
        const String svg = """
                           <svg width="16" height="16" viewBox="0 0 16 16" fill="none" xmlns="http://www.w3.org/2000/svg">
                           <path d="M14.75 11.6389L14.75 13.5833C14.75 14.2276 14.2799 14.75 13.7 14.75L12.3 14.75C11.7201 14.75 11.25 14.2276 11.25 13.5833L11.25 11.6389M14.75 11.6389L14.75 8.52778C14.75 3.8125 12.0227 0.75 7.75 0.75C3.47732 0.75 0.75 3.8125 0.75 8.52778L0.75 11.6389M14.75 11.6389L11.25 11.6389M11.25 11.6389L11.25 8.52778C11.25 6 9.9375 4.25 7.75 4.25C5.5625 4.25 4.25 6 4.25 8.52778L4.25 11.6389M0.75 11.6389L0.75 13.5833C0.75 14.2276 1.22012 14.75 1.8 14.75L3.2 14.75C3.77988 14.75 4.25 14.2276 4.25 13.5833L4.25 11.6389M0.75 11.6389L4.25 11.6389" stroke="#C8CCD8" stroke-width="1.5" stroke-linecap="round" stroke-linejoin="round"/>
                           </svg>

                           """;

        using MemoryStream stream = new(Encoding.UTF8.GetBytes(svg));

        Svg.Load(stream);
    }

    public MagnetButton(MainPanelElement parent) : base(parent)
    {
        _islandsElement = parent;
    }

    /// <summary>
    /// Mirrors UseMagnet directly, so the icon follows every toggle. It is false when no chart is
    /// attached.
    /// </summary>
    public override Boolean IsActive => _chart?.UseMagnet ?? false;

    public override void DrawHovered(ChartViewModelNew chartViewModel, SKCanvas frame)
    {
        base.DrawHovered(chartViewModel, frame);

        SKPicture? picture = Svg.Picture;

        if (picture == null)
            return;

        // Each edge is truncated to a whole pixel before the icon's centre is taken.
        var rect = new SKRect((Int32)(Shift.X + Bounds.Left), (Int32)(Shift.Y + Bounds.Top),
            (Int32)(Shift.X + Bounds.Right), (Int32)(Shift.Y + Bounds.Bottom));

        DrawSVGCommand.Draw(frame, Svg, rect.MidX, rect.MidY, (Int32)picture.CullRect.Width, true,
            _islandsElement.SelectedSvgPaint);
    }

    protected override void CustomBuildFrame(ref List<IRenderCommand>? res, SKRect rect)
    {
        // No commands are queued without a chart view model, so the icon is not rendered then.
        if (_chart?.ViewModel == null)
            return;

        SKPicture? picture = Svg.Picture;

        if (picture == null)
            return;

        DrawSVGCommand.Add(res, Svg, rect.MidX, rect.MidY, (Int32)picture.CullRect.Width, true,
            IsActive ? _islandsElement.SelectedSvgPaint : _islandsElement.NormalSvgPaint);
    }

    protected override Boolean CustomMouseDown(ChartViewModelNew chartViewModel)
    {
        // With no chart the click changes nothing but still returns true, so it counts as handled.
        if (_chart != null)
            _chart.UseMagnet = !_chart.UseMagnet;

        return true;
    }
}
