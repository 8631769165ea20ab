namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>
/// What follows a change of the DOM's connection or symbol: the preview modes (trading allowed,
/// market data up) and the leverage shown for the new pair.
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
}
