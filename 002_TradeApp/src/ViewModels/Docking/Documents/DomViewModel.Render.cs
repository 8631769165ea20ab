using TradeApp.Models.TradingSystem;
using TradeApp.Windows.DOM.Elements;

namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>
/// What a render frame takes from the view model beyond the ladder: the symbol's funding and
/// mark-price marks, the orders, the position; and the requests that make the next frames redraw.
/// </summary>
internal sealed partial class DomViewModel
{
    private void ApplySymbolRenderOptions(DomRenderOptions options, Symbol? symbol)
    {
        if (symbol == null)
            return;

        DrawFundingLevelAndCountdown(options, symbol);
        DrawMarkPriceDelta(options, symbol);
    }

    /// <summary>The orders are laid on the frame's rows.</summary>
    private void ApplyOrderRenderOptions(DomRenderOptions options, Symbol? symbol)
    {
        if (symbol != null)
            PrepareVisualOrders(options, symbol);
    }

    /// <summary>A frame without a symbol has no position to draw.</summary>
    private static void ApplyPositionRenderOptions(DomRenderOptions options, Symbol? symbol) =>
        options.HasPosition &= symbol != null;

    /// <summary>Rendering started or stopped (book ready, window laid out): the window is drawn again.</summary>
    private void OnRenderActiveChanged() => UpdateBackground();

    /// <summary>The volume buttons are recalculated on the next draw (accuracy, grid or volume display changed).</summary>
    private void NeedUpdateVolumes() => _volumeItemsRecalculated = false;

    /// <summary>The deal labels are measured and drawn again with the settings just changed.</summary>
    private void NeedUpdateDealsElementsTooltips() => RequestRenderOnUpdateSettings();

    /// <summary>After a rescale the deals are measured again: all of them, or only those already due.</summary>
    private void MakeRangeDeal(bool updateAll)
    {
        if (updateAll)
            DealElements.DoActionAll(x => x.NeedUpdate = true);
        UpdateBackground();
    }
}
