using Avalonia;
using Avalonia.Media;

using SkiaSharp;

using System;
using System.Collections.Generic;
using System.Globalization;

using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Prop;

/// <summary>
/// Информационная кнопка стоимости тика для prop токенов: <c>tickSize * domScalePrice</c>.
/// </summary>
internal sealed class PropPriceStepButton(DealsArea parent)
{
    #region Var

    private readonly DealsArea _parent = parent;

    public Rect Bounds { get; set; }

    public Point Shift { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Nothing is drawn without a view model or a symbol, or while in connection preview mode.
    /// </summary>
    public void BuildFrame(ref List<IRenderCommand> res)
    {
        DomViewModel? viewModel = _parent.DomParent.ViewModel;
        Models.TradingSystem.Symbol? symbol = viewModel?.Symbol;
        if (viewModel is null || symbol is null || viewModel.IsConnectionPreviewMode)
        {
            return;
        }

        SKRect rect = new((int)(Shift.X + Bounds.X), (int)(Shift.Y + Bounds.Y), (int)(Shift.X + Bounds.Right), (int)(Shift.Y + Bounds.Bottom));
        Color fontColor = viewModel.RenderSettings.ControlButtonFontColor;

        // The value shown is the tick cost times the DOM scale, not the raw tick cost.
        string text = FormatPriceStep(viewModel.PriceStepValue, viewModel.DomScalePrice);
        PropControlTypography.AddText(ref res, text, rect, fontColor, viewModel);
    }

    /// <summary>
    /// Форматирует стоимость тика: инвариантный формат,
    /// для мелких значений (&lt; 0.01) — десятичка без сокращений и экспоненты,
    /// иначе округление до 2 знаков — как у кошелька (64.8 → "64.80"); округление делается один раз.
    /// Пока цена ни разу не пришла (<c>tickSizeCost</c> ещё null) — прочерк; при нулевом или отрицательном
    /// шаге цены или масштабе — тоже прочерк.
    /// </summary>
    internal static string FormatPriceStep(decimal? tickSizeCost, int scale)
    {
        // A missing cost, or a zero or negative cost or scale, gives a dash instead of a number.
        if (tickSizeCost is null || tickSizeCost.Value <= 0 || scale <= 0)
        {
            return "—";
        }

        decimal step = tickSizeCost.Value * scale;
        // The 0.01 threshold applies to the scaled step. For example, 0.0005 × 10 = 0.005 gives
        // "0.005", while 0.0648 × 1000 = 64.8 gives "64.80" and 0.125 rounds to "0.13".
        return step < 0.01m
            ? step.ToString("0.############################", CultureInfo.InvariantCulture)
            : Math.Round(step, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
    }

    #endregion
}
