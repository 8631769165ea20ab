/*
 * Draws the chart-panel button that opens the indicators popup. The static constructor parses one
 * SVG icon into a shared SKSvg. CustomBuildFrame always queues that icon with the normal paint,
 * because this class does not tie the icon to IsActive, unlike its sibling buttons. DrawHovered
 * runs the base hover drawing and then draws the icon in the selected paint. A click goes through
 * two UI-thread posts before the view model toggles the popup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;
using SkiaSharp;
using Svg.Skia;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.ChartNew.Elements.Buttons;

internal sealed class IndicatorsButton : ChartButtonBase
{
    /// <summary>
    /// The same parent that goes to the base constructor. It supplies the icon paints and, through
    /// its Rect, the popup's x position.
    /// </summary>
    private readonly MainPanelElement _islandsElement;

    /// <summary>
    /// Parsed once by the static constructor and shared by every instance. Both draw paths skip the
    /// icon while Picture is null.
    /// </summary>
    private static readonly SKSvg Svg = new();

    static IndicatorsButton()
    {
        const String svg = """
                           <svg width="24" height="24" viewBox="0 0 24 24" fill="none" xmlns="http://www.w3.org/2000/svg">
                           <path d="M7.89189 17.3636H5C4.44772 17.3636 4 17.8114 4 18.3636V20C4 20.5523 4.44772 21 5 21H7.89189M7.89189 17.3636V15.1818C7.89189 14.6295 8.33961 14.1818 8.89189 14.1818H11.2162C11.7685 14.1818 12.2162 14.6295 12.2162 15.1818V15.5455M7.89189 17.3636V21M12.2162 15.5455H16.1081M12.2162 15.5455V21M16.1081 15.5455V12C16.1081 11.4477 16.5558 11 17.1081 11H19C19.5523 11 20 11.4477 20 12V20C20 20.5523 19.5523 21 19 21H16.1081M16.1081 15.5455V21M16.1081 21H12.2162M12.2162 21H7.89189" stroke="white" stroke-width="1.5"/>
                           <path d="M4 11L9.74359 5.66667L13.0256 9.22222L20 3" stroke="white" stroke-width="1.5" stroke-linecap="round"/>
                           </svg>

                           """;

        using MemoryStream stream = new(Encoding.UTF8.GetBytes(svg));

        Svg.Load(stream);
    }

    public IndicatorsButton(MainPanelElement parent) : base(parent)
    {
        _islandsElement = parent;
    }

    public override void DrawHovered(ChartViewModelNew chartViewModel, SKCanvas frame)
    {
        base.DrawHovered(chartViewModel, frame);

        SKPicture? picture = Svg.Picture;

        if (picture == null)
            return;

        // Each edge is truncated to a whole pixel before the centre is taken. For example, Shift.Y
        // 3.9 plus Bounds.Top 2 gives 5.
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

        // The paint is always the normal one, so this icon never shows a selected look in the
        // built frame.
        DrawSVGCommand.Add(res, Svg, rect.MidX, rect.MidY, (Int32)picture.CullRect.Width, true,
            _islandsElement.NormalSvgPaint);
    }

    protected override Boolean CustomMouseDown(ChartViewModelNew chartViewModel)
    {
        // Posting defers the popup change until the current mouse handling finishes, and the click
        // is reported handled at once.
        Dispatcher.UIThread.Post(OpenIndicatorsPopup);
        return true;
    }

    private void OpenIndicatorsPopup()
    {
        // This posts a second time, so the toggle runs one more dispatcher turn later. The view
        // model, IsActive and Shift are all read at that point.
        Dispatcher.UIThread.Post(() =>
        {
            ChartViewModelNew? model = _chart?.ViewModel;

            if (model == null)
                return;

            // The popup is placed 3 pixels right of the parent panel's right edge, level with this
            // button's top after Shift. It is shown when IsActive, which this class does not
            // override, is false.
            Single currentPopupWidth = _islandsElement.Rect.Right + 3f;
            model.ChangeIndicatorsButtonsPopupVisibility(!IsActive, new Point(currentPopupWidth, Shift.Y + Bounds.Top));
        });
    }
}
