/*
 * Prop-styled volume button: it shows the base text without a leading "$ " prefix, draws its
 * background only while active, and lays out its text through PropControlTypography.
 */
using Avalonia.Media;

using SkiaSharp;

using System;
using System.Collections.Generic;

using TradeApp.Controls.Render.Commands;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Elements.Deals.Buttons.Crypto;

namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Prop;

internal sealed class PropVolumeButton(DealsArea parent, int index) : VolumeButton(parent, index)
{
    /// <summary>
    /// An ordinal check on the exact two characters: "$ 100" becomes "100", while "$100" stays as
    /// it is.
    /// </summary>
    public override string Text => base.Text.StartsWith("$ ", StringComparison.Ordinal)
        ? base.Text[2..]
        : base.Text;

    protected override void AddText(ref List<IRenderCommand> res, string text, SKRect rect, float padding, Color color, DomViewModel viewModel)
    {
        // The text starts 4 px in from the left edge of the button rect.
        SKRect textRect = new(rect.Left + 4f, rect.Top, rect.Right, rect.Bottom);
        PropControlTypography.AddText(ref res, text, textRect, color, viewModel);
    }

    protected override bool ShouldDrawBackground() => IsActive;
}
