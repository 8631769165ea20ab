using Braroro.Enums;

namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>
/// What follows a change of the DOM's connection or symbol: the preview modes (trading allowed,
/// market data up), the pre-trading mode and the leverage shown for the new pair.
/// </summary>
internal sealed partial class DomViewModel
{
    private void RefreshConnectionState()
    {
        UpdatePreviewMode();
        UpdateConnectionPreviewMode();
    }

    private void OnActiveConnectionOrSymbolChanged()
    {
        RefreshConnectionState();
        UpdateLeveragesButtonState();
    }

    /// <summary>A symbol listed but not yet trading puts the DOM in pre-trading mode; its first deal ends it.</summary>
    private void DefinePreTradingMode() => IsPreTradingMode = Symbol?.Status == TradeStatus.PreTrading;
}
