/*
 * Chart button that switches how prices are rendered. The static constructor parses one embedded
 * candle-and-wick SVG icon, which every instance shares. When the chart has a view model and the
 * picture loaded, frame building queues the icon centred in the button rect. A mouse down calls
 * TogglePriceView on the chart view model. Unlike the rectangle button, it passes null where that
 * button passes a panel paint.
 */
using System.Collections.Generic;
using System.Text;
using SkiaSharp;
using Svg.Skia;
using TradeApp.Controls.Render.Commands;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.ChartNew.Elements
{
    internal sealed class TogglePriceRenderTypeButton : ChartButtonBase
    {
        private static readonly SKSvg ExtendedWickIcon;

        static TogglePriceRenderTypeButton()
        {
            ExtendedWickIcon = new SKSvg();
            var svg = """
                <svg width="24" height="24" viewBox="0 0 24 24" fill="none" xmlns="http://www.w3.org/2000/svg">
                <mask id="path-2-inside-1_5034_128256" fill="white">
                <rect x="5" y="5.80078" width="5.99997" height="12" rx="1"/>
                </mask>
                <rect x="5" y="5.80078" width="5.99997" height="12" rx="1" stroke="#C8CCD8" stroke-width="3" mask="url(#path-2-inside-1_5034_128256)"/>
                <mask id="path-3-inside-2_5034_128256" fill="white">
                <rect x="13" y="7.80078" width="5.99997" height="8" rx="1"/>
                </mask>
                <rect x="13" y="7.80078" width="5.99997" height="8" rx="1" stroke="#C8CCD8" stroke-width="3" mask="url(#path-3-inside-2_5034_128256)"/>
                <rect x="7.2998" y="1.80078" width="1.5" height="5.39998" rx="0.749998" fill="#C8CCD8"/>
                <rect x="7.2998" y="16.8008" width="1.5" height="5.39998" rx="0.749998" fill="#C8CCD8"/>
                <rect x="15.2998" y="14.8008" width="1.5" height="5.39998" rx="0.749998" fill="#C8CCD8"/>
                <rect x="15.2998" y="3.80078" width="1.5" height="5.39998" rx="0.749998" fill="#C8CCD8"/>
                </svg>

                """;

            // The SVG text becomes UTF-8 bytes in a memory stream, which is disposed as soon as
            // Load returns.
            using (var stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(svg)))
            {
                ExtendedWickIcon.Load(stream);
            }
        }

        public TogglePriceRenderTypeButton(PanelElement parent) : base(parent)
        {
        }

        protected override void CustomBuildFrame(ref List<IRenderCommand> res, SKRect rect)
        {
            // Without an attached chart view model, the button queues no icon.
            if (_chart?.ViewModel is null)
                return;

            var pic = ExtendedWickIcon.Picture;

            if (pic is null)
                return;

            // The size argument is the picture's cull-rect width truncated to an int, so a width
            // of 24.9 gives 24.
            res.Add(new DrawSVGCommand(
                ExtendedWickIcon,
                rect.MidX, rect.MidY,
                (int)pic.CullRect.Width,
                true, null
                ));
        }

        protected override bool CustomMouseDown(ChartViewModelNew chartViewModel)
        {
            // After each toggle this returns true, as the rectangle button does after its request.
            chartViewModel.TogglePriceView();

            return true;
        }
    }
}
