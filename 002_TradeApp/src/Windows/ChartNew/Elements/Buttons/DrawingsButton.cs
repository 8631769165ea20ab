/*
 * Draws the split chart-panel button for line drawings and handles its clicks. The main part shows
 * the icon of the last used drawing type and starts that drawing. A right strip
 * MainPanelButtonSmall wide posts a toggle of the drawing-type popup. The static constructor
 * parses six SVGs into shared SKSvg fields. GetActiveSvg maps
 * ConfigManager.Chart.LastLineDrawingType to one of them, with the mouse icon as fallback. The
 * arrow SVG is only drawn in the hover state over the right strip. CustomBuildFrame queues the
 * normal icon, and DrawHovered paints its own background, icon and arrow straight onto the canvas
 * without calling the base.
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
using static TradeApp.Core.ProgramCore;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.ChartNew.Settings;
using TradeApp.Windows.ChartNew.Settings.Theme;
namespace TradeApp.Windows.ChartNew.Elements.Buttons;

internal sealed class DrawingsButton : ChartButtonBase
{
    /// <summary>
    /// The same parent that goes to the base constructor. It is used for the icon paints and for
    /// the popup's x position, taken from its Rect.
    /// </summary>
    private readonly MainPanelElement _islandsElement;

    /// <summary>
    /// All icon SVGs are static, so they are parsed once and shared by every DrawingsButton. Each
    /// draw path checks Picture for null before using it.
    /// </summary>
    private static readonly SKSvg MouseSvg = new();
    private static readonly SKSvg HorLineSvg = new();
    private static readonly SKSvg RaySvg = new();
    private static readonly SKSvg HorRaySvg = new();
    private static readonly SKSvg RectangleSvg = new();
    private static readonly SKSvg ArrowSvg = new();

    /// <summary>
    /// Each SVG is loaded from its own UTF-8 MemoryStream, which is disposed right after Load.
    /// </summary>
    static DrawingsButton()
    {
        const String mouseSvg = """
                                <svg width="24" height="24" viewBox="0 0 24 24" fill="none" xmlns="http://www.w3.org/2000/svg">
                                <circle cx="5.5" cy="18.5" r="1.75" stroke="white" stroke-width="1.5"/>
                                <circle cx="19.5" cy="4.5" r="1.75" stroke="white" stroke-width="1.5"/>
                                <path d="M18 6L7 17" stroke="white" stroke-width="1.5"/>
                                </svg>

                                """;

        const String raySvg = """
                              <svg width="24" height="24" viewBox="0 0 24 24" fill="none" xmlns="http://www.w3.org/2000/svg">
                              <circle cx="6.5" cy="15.5" r="1.75" stroke="white" stroke-width="1.5"/>
                              <path d="M20.3789 1.62109L8 14" stroke="white" stroke-width="1.5" stroke-linecap="round"/>
                              </svg>

                              """;

        const String horLineSvg = """
                                  <svg width="24" height="24" viewBox="0 0 24 24" fill="none" xmlns="http://www.w3.org/2000/svg">
                                  <circle cx="12.5767" cy="11.5004" r="1.75" transform="rotate(45 12.5767 11.5004)" stroke="white" stroke-width="1.5"/>
                                  <path d="M21.2563 11.4995L14.859 11.4994" stroke="white" stroke-width="1.5" stroke-linecap="round"/>
                                  <path d="M10.3909 11.5017L3.79382 11.5016" stroke="white" stroke-width="1.5" stroke-linecap="round"/>
                                  </svg>

                                  """;

        const String horRaySvg =
            """
            <svg width="24" height="24" viewBox="0 0 24 24" fill="none" xmlns="http://www.w3.org/2000/svg">
            <circle cx="6.53564" cy="11.9965" r="1.75" transform="rotate(45 6.53564 11.9965)" stroke="white" stroke-width="1.5"/>
            <path d="M21.1506 11.9968H8.65698" stroke="white" stroke-width="1.5" stroke-linecap="round"/>
            </svg>

            """;

        // A small chevron, drawn only in DrawHovered when the cursor is over the right strip.
        // GetActiveSvg never returns it.
        const String arrowSvg = """
                                <svg width="4" height="6" viewBox="0 0 4 6" fill="none" xmlns="http://www.w3.org/2000/svg">
                                <path d="M0.37467 5.74065C0.3254 5.74088 0.276579 5.73127 0.231073 5.71238C0.185567 5.69349 0.144292 5.6657 0.10967 5.63065C0.0394449 5.56033 0 5.46502 0 5.36565C0 5.26627 0.0394449 5.17096 0.10967 5.10065L2.34467 2.86565L0.10967 0.630646C0.0434302 0.559559 0.00736821 0.465535 0.00908232 0.368385C0.0107964 0.271234 0.0501528 0.178541 0.118859 0.109835C0.187566 0.0411284 0.280258 0.00177253 0.377409 5.84237e-05C0.47456 -0.00165568 0.568582 0.0344058 0.63967 0.100646L3.13967 2.60065C3.2099 2.67096 3.24934 2.76627 3.24934 2.86565C3.24934 2.96502 3.2099 3.06033 3.13967 3.13065L0.63967 5.63065C0.605048 5.6657 0.563773 5.69349 0.518267 5.71238C0.472761 5.73127 0.42394 5.74088 0.37467 5.74065V5.74065Z" fill="white"/>
                                </svg>

                                """;

        const String rectangleSvg =
            """
            <svg width="24" height="24" viewBox="0 0 24 24" fill="none" xmlns="http://www.w3.org/2000/svg">
            <circle cx="5.5" cy="7.5" r="1.75" stroke="#C8CCD8" stroke-width="1.5"/>
            <circle cx="18.5" cy="7.5" r="1.75" stroke="#C8CCD8" stroke-width="1.5"/>
            <path d="M16.5 7.5H7.5" stroke="#C8CCD8" stroke-width="1.5" stroke-linecap="round"/>
            <circle cx="18.5" cy="16.5" r="1.75" stroke="#C8CCD8" stroke-width="1.5"/>
            <circle cx="5.5" cy="16.5" r="1.75" stroke="#C8CCD8" stroke-width="1.5"/>
            <path d="M5.5 9.5V14.5" stroke="#C8CCD8" stroke-width="1.5" stroke-linecap="round"/>
            <path d="M18.5 14.5V9.5" stroke="#C8CCD8" stroke-width="1.5" stroke-linecap="round"/>
            <path d="M7.5 16.5H16.5" stroke="#C8CCD8" stroke-width="1.5" stroke-linecap="round"/>
            </svg>

            """;

        using (MemoryStream stream = new(Encoding.UTF8.GetBytes(mouseSvg)))
            MouseSvg.Load(stream);

        using (MemoryStream stream = new(Encoding.UTF8.GetBytes(raySvg)))
            RaySvg.Load(stream);

        using (MemoryStream stream = new(Encoding.UTF8.GetBytes(horLineSvg)))
            HorLineSvg.Load(stream);

        using (MemoryStream stream = new(Encoding.UTF8.GetBytes(horRaySvg)))
            HorRaySvg.Load(stream);

        using (MemoryStream stream = new(Encoding.UTF8.GetBytes(rectangleSvg)))
            RectangleSvg.Load(stream);

        using (MemoryStream stream = new(Encoding.UTF8.GetBytes(arrowSvg)))
            ArrowSvg.Load(stream);
    }

    public DrawingsButton(MainPanelElement parent) : base(parent)
    {
        _islandsElement = parent;
        // The width is the big button size, so the right strip tested in DrawHovered and
        // OnMouseDown lies inside this width.
        Bounds = new Rect(0, 0, ThemeSettings.Instance.Global.MainPanelButtonBig,
            ThemeSettings.Instance.Global.MainPanelButtonHeight);
    }

    /// <summary>
    /// True when the chart's current drawing object equals the last line drawing type from the
    /// config. With no chart, null never equals that value, so this is false.
    /// </summary>
    public override Boolean IsActive => _chart?.DrawObject == ConfigManager.Chart.LastLineDrawingType;

    public override void DrawHovered(ChartViewModelNew chartViewModel, SKCanvas frame)
    {
        // Read once into a local so the null check and the later LastCursorPoint read use the same
        // reference.
        ChartWindowNew? windows = _chart;

        if (windows == null)
            return;

        if (!IsHovered)
            return;

        GlobalSettings theme = ThemeSettings.Instance.Global;

        SKPicture? arrow = ArrowSvg.Picture;

        // The arrow picture is needed for the hover strip, so a missing arrow skips the whole
        // hover drawing, including the background and the icon.
        if (theme == null || arrow == null)
            return;

        // Bounds values are truncated one by one before adding, unlike the other buttons, which
        // truncate the sums. For example, Shift.X 10.6 and Bounds.Left 4.7 give 14, not 15.
        SKRect newRect = new((Int32)Shift.X + (Int32)Bounds.Left, (Int32)Shift.Y + (Int32)Bounds.Y,
            (Int32)Shift.X + (Int32)Bounds.Right, (Int32)Shift.Y + (Int32)Bounds.Y + (Int32)Bounds.Height);

        // The hover background is filled before the icon, so the icon stays on top of it.
        frame.DrawRoundRect(newRect, theme.ControlButtonRound, theme.MainPanelButtonRadius,
            RenderInfo.GetFillPaint(chartViewModel, theme.HoveredControlButtonBackgroundColor, true));

        Svg.Skia.SKSvg svgElement = GetActiveSvg();

        SKPicture? picture = svgElement.Picture;

        // The current-type icon is drawn with the selected paint on hover, whatever IsActive is.
        if (picture != null)
            DrawSVGCommand.Draw(frame, svgElement, newRect.MidX, newRect.MidY, (Int32)picture.CullRect.Width, true,
                _islandsElement.SelectedSvgPaint);

        // The cursor counts as over the right strip once its X reaches Bounds.Right minus
        // MainPanelButtonSmall. For example, Right 60 and Small 16 give X of 44 or more.
        // OnMouseDown uses the same test for clicks.
        if (Bounds.Right - ThemeSettings.Instance.Global.MainPanelButtonSmall <= windows.LastCursorPoint.X)
        {
            // The strip rectangle reuses newRect and spans the last MainPanelButtonSmall pixels of
            // the button, offset by Shift.
            newRect = new SKRect((Int32)Shift.X + (Int32)Bounds.Right -
                                 ThemeSettings.Instance.Global.MainPanelButtonSmall, (Int32)Shift.Y + (Int32)Bounds.Y,
                (Int32)Shift.X + (Int32)Bounds.Right, (Int32)Shift.Y + (Int32)Bounds.Y +
                                                      (Int32)Bounds.Height);

            // The save count lets RestoreToCount undo both translations and the scale, so later
            // drawing on the frame is unaffected.
            Int32 count = frame.Save();

            Single size = arrow.CullRect.Width;
            // The ratio of the truncated cull width to the real one. A width of 4 gives 1, and a
            // width of 4.5 gives 4 / 4.5 ≈ 0.89.
            Single scale = (Int32)arrow.CullRect.Width / size;
            // Moves the origin to the strip's horizontal centre and the button's vertical middle.
            frame.Translate(newRect.Right - (ThemeSettings.Instance.Global.MainPanelButtonSmall / 2), newRect.MidY);
            frame.Scale(scale);

            Single x = arrow.CullRect.MidX;
            Single y = arrow.CullRect.MidY;
            // Shifting by the picture's own midpoint centres the arrow on that origin instead of
            // placing its top-left corner there.
            frame.Translate(-x, -y);

            frame.DrawPicture(arrow, _islandsElement.NormalSvgPaint);

            frame.RestoreToCount(count);

            frame.DrawRoundRect(newRect, theme.ControlButtonRound, theme.MainPanelButtonRadius,
                RenderInfo.GetFillPaint(chartViewModel, theme.HoveredControlButtonBackgroundColor, true));
        }
    }

    public override Boolean OnMouseDown(KeyModifiers modifiers, PointerPoint pos)
    {
        // A click does nothing, and reports unhandled, only when there is no chart view model.
        ChartViewModelNew? chartViewModel = _chart?.ViewModel;

        if (chartViewModel == null)
            return false;

        // A click in the right strip toggles the popup, and a click anywhere else starts a drawing
        // through CustomMouseDown. Both branches return true, and CustomMouseDown's result is
        // ignored.
        if (Bounds.Right - ThemeSettings.Instance.Global.MainPanelButtonSmall <= pos.Position.X)
            Dispatcher.UIThread.Post(() =>
            {
                // The view model is read again inside the posted action because the chart may have
                // changed or gone by the time it runs.
                ChartViewModelNew? model = _chart?.ViewModel;

                if (model == null)
                    return;

                // The popup's x is 3 pixels past the parent panel's right edge, and its y is the
                // top of this button after Shift.
                Single currentPopupWidth = _islandsElement.Rect.Right + 3f;
                // The visibility flag is !IsActive, read when the posted action runs, not when the
                // click happened.
                model.ChangeDrawingButtonsPopupVisibility(!IsActive,
                    new Point(currentPopupWidth, Shift.Y + Bounds.Top));
            });

        else
            CustomMouseDown(chartViewModel);

        return true;
    }

    protected override void CustomBuildFrame(ref List<IRenderCommand>? res, SKRect rect)
    {
        if (_chart?.ViewModel == null)
            return;

        Svg.Skia.SKSvg svgElement = GetActiveSvg();

        SKPicture? picture = svgElement.Picture;

        if (picture == null)
            return;

        // The icon is centred in a MainPanelButtonBig-wide span from the left edge, not at
        // rect.MidX, so it stays clear of the arrow strip. The selected paint marks the active
        // state.
        DrawSVGCommand.Add(res, svgElement, rect.Left + (ThemeSettings.Instance.Global.MainPanelButtonBig / 2),
            rect.MidY, (Int32)picture.CullRect.Width, true,
            IsActive ? _islandsElement.SelectedSvgPaint : _islandsElement.NormalSvgPaint);
    }

    protected override Boolean CustomMouseDown(ChartViewModelNew chartViewModel)
    {
        // Starts a new drawing of whichever type was used last; true is passed through to
        // AddDrawingObject.
        chartViewModel.AddDrawingObject(ConfigManager.Chart.LastLineDrawingType, true);
        return true;
    }

    /// <summary>
    /// Ray, HorLine, Rectangle and HorRay get their own icons, and every other value, including the
    /// default, shows the mouse icon.
    /// </summary>
    private Svg.Skia.SKSvg GetActiveSvg() =>
        ConfigManager.Chart.LastLineDrawingType switch
        {
            VDrawingObjectType.Ray => RaySvg,
            VDrawingObjectType.HorLine => HorLineSvg,
            VDrawingObjectType.Rectangle => RectangleSvg,
            VDrawingObjectType.HorRay => HorRaySvg,
            _ => MouseSvg
        };
}
