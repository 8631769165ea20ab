/*
 * Draws the chart-panel button tied to the chart's DrawAlert flag and handles its clicks. The
 * static constructor parses one SVG icon into a shared SKSvg. CustomBuildFrame queues that icon
 * into the render command list, using the selected paint while DrawAlert is set. DrawHovered runs
 * the base hover drawing first and then draws the icon straight onto the canvas. A click asks the
 * chart view model to add a level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Avalonia;
using Avalonia.Input;
using SkiaSharp;
using Svg.Skia;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.ChartNew.Elements.Buttons;

internal sealed class AddAlertButton : ChartButtonBase
{
    /// <summary>
    /// The same parent that goes to the base constructor, kept typed as MainPanelElement so the
    /// icon paints SelectedSvgPaint and NormalSvgPaint can be read from it.
    /// </summary>
    private readonly MainPanelElement _islandsElement;

    /// <summary>
    /// Parsed once by the static constructor and shared by every instance. The draw methods skip
    /// the icon while its Picture is null.
    /// </summary>
    private static readonly SKSvg Svg = new();

    static AddAlertButton()
    {
        const String svg = """
                           <svg width="24" height="24" viewBox="0 0 24 24" fill="none" xmlns="http://www.w3.org/2000/svg">
                           <path d="M10.2599 11.9433H8.28929C7.55897 11.9433 7.19381 11.9433 7.11698 11.8878C7.03066 11.8255 7.00957 11.7888 7.00022 11.6843C6.99191 11.5913 7.21571 11.2332 7.66333 10.5172C8.12549 9.77787 8.51792 8.70139 8.51792 7.1773C8.51792 6.33463 8.88478 5.52647 9.53779 4.93061C10.1908 4.33475 11.0765 4 12 4C12.9235 4 13.8092 4.33475 14.4622 4.93061C15.1152 5.52647 15.4821 6.33463 15.4821 7.1773C15.4821 8.70139 15.8745 9.77787 16.3367 10.5172C16.7842 11.2332 17.0081 11.5913 16.9998 11.6843C16.9904 11.7888 16.9693 11.8255 16.883 11.8878C16.8062 11.9433 16.441 11.9433 15.7107 11.9433H13.741M10.2599 11.9433L10.259 12.2979C10.259 13.238 11.0385 14 12 14C12.9616 14 13.741 13.238 13.741 12.2979V11.9433M10.2599 11.9433H13.741" stroke="#C8CCD8" stroke-width="1.5" stroke-linecap="round" stroke-linejoin="round"/>
                           <path d="M5 18L19 18" stroke="#C8CCD8" stroke-width="1.5" stroke-linecap="round" stroke-dasharray="1 3"/>
                           </svg>

                           """;

        using MemoryStream stream = new(Encoding.UTF8.GetBytes(svg));

        Svg.Load(stream);
    }

    public AddAlertButton(MainPanelElement parent) : base(parent)
    {
        _islandsElement = parent;
    }

    /// <summary>
    /// False when no chart is attached, so the icon then falls back to the normal paint.
    /// </summary>
    public override Boolean IsActive => _chart?.DrawAlert ?? false;

    public override void DrawHovered(ChartViewModelNew chartViewModel, SKCanvas frame)
    {
        base.DrawHovered(chartViewModel, frame);

        SKPicture? picture = Svg.Picture;

        if (picture == null)
            return;

        // Each edge is truncated to a whole pixel before the centre is taken. For example, Shift.X
        // 10.6 plus Bounds.Left 4 gives a left edge of 14, not 14.6.
        var rect = new SKRect((Int32)(Shift.X + Bounds.Left), (Int32)(Shift.Y + Bounds.Top),
            (Int32)(Shift.X + Bounds.Right), (Int32)(Shift.Y + Bounds.Bottom));

        // While hovered, the icon always uses the selected paint, whatever IsActive is. Its size
        // is the picture's cull width truncated to an integer.
        DrawSVGCommand.Draw(frame, Svg, rect.MidX, rect.MidY, (Int32)picture.CullRect.Width, true,
            _islandsElement.SelectedSvgPaint);
    }

    protected override void CustomBuildFrame(ref List<IRenderCommand>? res, SKRect rect)
    {
        // Without a chart view model no commands are added, so the icon is not rendered in that
        // frame.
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
        // The click counts as handled regardless of what AddLevel does with the true argument.
        chartViewModel.AddLevel(true);
        return true;
    }
}
