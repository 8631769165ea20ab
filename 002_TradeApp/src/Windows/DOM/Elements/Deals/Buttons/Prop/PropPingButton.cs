/*
 * Prop-styled ping readout: no background, no status-based text color, text laid out by
 * PropControlTypography, and a ping drawn only when the view model has order ping data.
 */
using System.Collections.Generic;

using Avalonia.Media;

using SkiaSharp;

using TradeApp.Controls.Render.Commands;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Elements.Deals.Buttons.Crypto;

namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Prop;

internal sealed class PropPingButton(DealsArea parent) : PingButton(parent)
{
    protected override bool ShouldDrawBackground() => false;

    protected override bool ShouldUseStatusTextColor() => false;

    /// <summary>
    /// The only gate is HasOrderPingData on the passed view model.
    /// </summary>
    protected override bool ShouldRenderPing(DomViewModel domViewModel)
    {
        return domViewModel.HasOrderPingData;
    }

    protected override void AddText(ref List<IRenderCommand> res, string text, SKRect rect, Color color, DomViewModel viewModel)
    {
        PropControlTypography.AddText(ref res, text, rect, color, viewModel);
    }
}
