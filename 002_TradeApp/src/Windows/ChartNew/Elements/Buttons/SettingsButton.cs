using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SkiaSharp;
using Svg.Skia;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.ChartNew.Elements.Buttons;

/// <summary>
/// The last button of the chart's toolbar: opens the settings window on its chart page.
/// </summary>
internal sealed class SettingsButton : ChartButtonBase
{
    /// <summary>
    /// Index of the chart page (ChartTabItem) among the settings window's tabs.
    /// </summary>
    private const Int32 ChartSettingsTabIndex = 6;

    private readonly MainPanelElement _islandsElement;

    private static readonly SKSvg Svg = new();

    static SettingsButton()
    {
        const String svg = """
                           <svg width="16" height="16" viewBox="0 0 16 16" fill="none" xmlns="http://www.w3.org/2000/svg">
                           <circle cx="8" cy="8" r="2.25" stroke="#C8CCD8" stroke-width="1.5"/>
                           <circle cx="8" cy="8" r="6.25" stroke="#C8CCD8" stroke-width="1.5" stroke-dasharray="3 1.9"/>
                           </svg>
                           """;

        using MemoryStream stream = new(Encoding.UTF8.GetBytes(svg));

        Svg.Load(stream);
    }

    public SettingsButton(MainPanelElement parent) : base(parent)
    {
        _islandsElement = parent;
    }

    public override void DrawHovered(ChartViewModelNew chartViewModel, SKCanvas frame)
    {
        base.DrawHovered(chartViewModel, frame);

        SKPicture? picture = Svg.Picture;

        if (picture == null)
            return;

        var rect = new SKRect((Int32)(Shift.X + Bounds.Left), (Int32)(Shift.Y + Bounds.Top),
            (Int32)(Shift.X + Bounds.Right), (Int32)(Shift.Y + Bounds.Bottom));

        DrawSVGCommand.Draw(frame, Svg, rect.MidX, rect.MidY, (Int32)picture.CullRect.Width, true,
            _islandsElement.SelectedSvgPaint);
    }

    protected override void CustomBuildFrame(ref List<IRenderCommand>? res, SKRect rect)
    {
        if (_chart?.ViewModel == null)
            return;

        SKPicture? picture = Svg.Picture;

        if (picture == null)
            return;

        DrawSVGCommand.Add(res, Svg, rect.MidX, rect.MidY, (Int32)picture.CullRect.Width, true,
            _islandsElement.NormalSvgPaint);
    }

    protected override Boolean CustomMouseDown(ChartViewModelNew chartViewModel)
    {
        // Like the other settings dialogs, it opens over the active main window through the bus.
        if (ProgramCore.DockingManager.ActiveWindow?.Host is global::TradeApp.MainWindow mainWindow)
            ProgramCore.BusService.SendMessage(chartViewModel, ProgramCore.DockingManager,
                new ShowConnectionSettingsMessage(mainWindow, ChartSettingsTabIndex));

        return true;
    }
}
