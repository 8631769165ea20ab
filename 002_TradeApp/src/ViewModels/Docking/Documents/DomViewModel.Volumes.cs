namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class DomViewModel
{
    /// <summary>
    /// The purchasing power that volumes are sized from: the total worked out from the current
    /// leverage and the connection's maximum position (the quote balance on spot), cached until the
    /// next forced read; null while either is unknown.
    /// </summary>
    private void RecalculatePurchasingPower()
    {
        UpdateTotalPurchasingPower();
        _purchasingPower = sb4McQnRF6;
    }
}
