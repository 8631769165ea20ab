/*
 * Prop-styled scale button that keeps ScaleButton's behavior. It draws no background, and instead
 * of the base AddText it sends its text to the shared PropControlTypography layout.
 */
using Avalonia.Media;

using SkiaSharp;

using System.Collections.Generic;

using TradeApp.Controls.Render.Commands;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Elements.Deals.Buttons.Crypto;

namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Prop;

internal sealed class PropScaleButton(DealsArea parent) : ScaleButton(parent)
{
    protected override bool ShouldDrawBackground() => false;

    protected override void AddText(ref List<IRenderCommand> res, string text, SKRect rect, Color color, DomViewModel viewModel)
    {
        PropControlTypography.AddText(ref res, text, rect, color, viewModel);
    }
}
