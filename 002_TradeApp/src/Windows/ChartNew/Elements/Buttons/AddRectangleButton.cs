/*
 * Chart toolbar button that starts drawing a rectangle. The static constructor parses one embedded
 * SVG icon, which every instance shares. Frame building queues that icon centred in the given rect
 * with the panel's normal paint, and hovering draws it with the selected paint. A mouse down asks
 * the chart view model to add a rectangle drawing object. The button reports itself active while
 * the chart's current draw object is a rectangle.
 */
using System.Collections.Generic;
using System.Text;
using SkiaSharp;
using Svg.Skia;
using TradeApp.Controls.Render.Commands;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.Chart.Drawings;

namespace TradeApp.Windows.ChartNew.Elements.Buttons
{
    internal sealed class AddRectangleButton : ChartButtonBase
    {
        private static readonly SKSvg RectangleSvg;

        private readonly MainPanelElement _mainPanelElement;

        static AddRectangleButton()
        {
            RectangleSvg = new SKSvg();
            var svg = """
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

            // The SVG text is turned into UTF-8 bytes and loaded from a memory stream; the using
            // block disposes the stream once Load returns.
            using (var stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(svg)))
            {
                RectangleSvg.Load(stream);
            }
        }

        public AddRectangleButton(MainPanelElement parent) : base(parent)
        {
            _mainPanelElement = parent;
        }

        public override bool IsActive => _chart?.DrawObject == VDrawingObjectType.Rectangle;

        public override void DrawHovered(ChartViewModelNew chartViewModel, SKCanvas frame)
        {
            base.DrawHovered(chartViewModel, frame);

            var pic = RectangleSvg.Picture;

            // Without a parsed picture, hovering shows only the base class drawing.
            if (pic is null)
                return;

            // Bounds is offset by Shift and each edge is truncated to whole pixels; for example,
            // Shift.X 10 and Left 4.7 give 14.
            var bounds = new SKRect((int)(Shift.X + Bounds.Left), (int)(Shift.Y + Bounds.Top), (int)(Shift.X + Bounds.Right), (int)(Shift.Y + Bounds.Bottom));

            // The command is run directly on the frame here, instead of being queued like the
            // commands from CustomBuildFrame.
            var command = new DrawSVGCommand(RectangleSvg, bounds.MidX, bounds.MidY, (int)pic.CullRect.Width, true, _mainPanelElement.SelectedSvgPaint);
            command.Execute(frame);
        }

        protected override void CustomBuildFrame(ref List<IRenderCommand> res, SKRect rect)
        {
            // Nothing is queued until the button belongs to a chart that has a view model.
            if (_chart?.ViewModel is null)
                return;

            var pic = RectangleSvg.Picture;

            if (pic is null)
                return;

            res.Add(new DrawSVGCommand(
                RectangleSvg,
                rect.MidX, rect.MidY,
                (int)pic.CullRect.Width,
                true, _mainPanelElement.NormalSvgPaint
                ));
        }

        protected override bool CustomMouseDown(ChartViewModelNew chartViewModel)
        {
            chartViewModel.AddDrawingObject(VDrawingObjectType.Rectangle, true);

            return true;
        }
    }
}
