/*
 * Draws a fixed-width column just left of the DOM quotes area that shows each density lifetime
 * text from the view model, right-aligned on its price's row. The constructor registers the area
 * on the DOM window and builds its paint. The colour and font handlers rebuild the paint, and the
 * font handler also reloads the row padding. The background build reads the frame's
 * DomRenderOptions to place each row.
 */
using SkiaSharp;
using System.Collections.Generic;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Render.EngineElements;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Elements.General;

namespace TradeApp.Windows.DOM.Elements.Quotes;

internal sealed class DensityLifetimeArea : VisualArea
{
    private readonly DOMWindow _dom;
    /// <summary>The DOM's own text paint (its TextPaints, shared by its views and areas), freed by none of them.</summary>
    private SKPaint? _textPen;
    private float _rowPadding;

    public DensityLifetimeArea(DOMWindow dom, DOMRootArea parent) : base(parent, "DensityLifetime")
    {
        _dom = dom;
        // The width is an absolute 58 px rather than a share of the parent.
        IsAbsoluteWidth = true;
        IsExpandedArea = false;
        Width = 58;
        MinAbsoluteWidth = 0;

        // If the DOM has no view model yet, both calls below return early, and _textPen stays
        // null, so nothing is drawn until a settings handler runs again.
        _dom.DensityLifetimeArea = this;
        OnUpdateSettingsFont();
        OnUpdateSettingsColors();
    }

    public override void UpdateBounds()
    {
        if (Parent == null || _dom.QuotesArea == null)
            return;

        var bounds = _dom.QuotesArea.GetFullBounds();
        var width = (float)Width;
        // The column spans the parent's full height and ends exactly at the quotes area's left
        // edge.
        SetRect(new SKRect(bounds.Left - width, 0, bounds.Left, Parent.Rect.Height));
        base.UpdateBounds();
    }

    internal void OnUpdateSettingsColors()
    {
        var viewModel = _dom.ViewModel;
        if (viewModel == null)
            return;
        UpdateTextPen(viewModel);
    }

    internal void OnUpdateSettingsFont()
    {
        var viewModel = _dom.ViewModel;
        if (viewModel == null)
            return;
        _rowPadding = Core.ProgramCore.ConfigManager.DOM.RowPadding;
        UpdateTextPen(viewModel);
    }

    protected override void InternalBuildBackground(ref List<IRenderCommand>? res, IRenderOptions options)
    {
        if (_dom.ViewModel is not { } viewModel || options is not DomRenderOptions domRenderOptions)
            return;
        if (!viewModel.IsDensityLifetimeVisible || _textPen == null)
            return;

        foreach (var (price, text) in viewModel.GetDensityLifetimeTexts(domRenderOptions.QuoteRenderElements))
        {
            // Rows use the frame's price-to-y mapping and are centred on y, one quote element
            // high, with the baseline raised from the row bottom by the configured padding.
            var y = viewModel.PriceToY(domRenderOptions.MiddlePrice, domRenderOptions.ScalePrice, price, domRenderOptions.MiddleY);
            var rowRect = new SKRect(Rect.Left, y - viewModel.QuoteElementHalfHeight, Rect.Right, y + viewModel.QuoteElementHalfHeight);
            // For a row spanning 0 to 58, a 40 px text gives x = max(3, 15) = 15, and a 60 px text
            // gives max(3, −5) = 3.
            var textWidth = TextBlobCache.MeasureText(text, _textPen);
            // Text is right-aligned with a 3 px margin, but never starts left of 3 px from the
            // row's left edge; wider text overflows right.
            var x = System.Math.Max(rowRect.Left + 3, rowRect.Right - textWidth - 3);

            DrawTextCommand.Add(
                res,
                text,
                x,
                rowRect.Bottom - _rowPadding,
                _textPen);
        }
    }

    private void UpdateTextPen(DomViewModel viewModel)
    {
        // The font size comes from the app-wide general setting, so the colour and font handlers
        // build the same paint.
        var fontSize = Core.ProgramCore.ConfigManager.General.AppFontSize.Value;
        var textPen = RenderInfo.GetTextSkPaint(
            viewModel,
            viewModel.RenderSettings.DensityLifetimeFontColor,
            fontSize,
            viewModel.NormalTypeFace,
            viewModel.NormalTypeFaceFamilyName);
        _textPen = textPen;
    }
}
