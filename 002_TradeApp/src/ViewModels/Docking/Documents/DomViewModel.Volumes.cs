using TradeApp.Models.Configuration.DOM;
using System.Globalization;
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
        _purchasingPower = _totalPurchasingPower;
    }
    /// <summary>
    /// The USDT a leverage volume stands for: that multiple of the purchasing power (the inverse of
    /// SaveVolumeValue); none without a symbol.
    /// </summary>
    private decimal? CalculateMarginRequirement(decimal leverage) =>
        Symbol == null ? null : GetPurchasingPower() * leverage;

    /// <summary>
    /// The settings are shared per symbol: the changed copy is stored under the symbol's hash, where
    /// the other DOM windows of the symbol read it.
    /// </summary>
    private void PropagateSettingsToChildren()
    {
        int symbolHash = Symbol?.GetHashCode() ?? -1;
        DOMUserConfig.AddOrUpdateSettings(symbolHash, UserSettings.Clone(symbolHash.ToString(CultureInfo.InvariantCulture)));
    }
}
