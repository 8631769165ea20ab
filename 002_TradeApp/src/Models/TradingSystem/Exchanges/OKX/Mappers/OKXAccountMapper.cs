#region Using Directives

using Braroro.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

#endregion

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Mappers;

/// <summary>
/// Class containing methods for converting account objects from OKX format to default ones
/// </summary>
internal static class OKXAccountMapper
{
    /// <summary>
    /// Converts an OKX account balance detail to an Asset object.
    /// </summary>
    /// <param name="okxAsset">The OKX account balance detail to convert.</param>
    /// <returns>An Asset object representing the OKX account balance detail.</returns>
    public static Asset ToAsset(this OKXAccountBalanceDetail okxAsset)
    {
        // Balance is available plus frozen; if either side is null the sum is null and the balance
        // becomes zero, while the available balance still keeps its own value.
        return new Asset(
            name: okxAsset.Asset,
            type: AssetType.Unified,
            totalBalance: (okxAsset.AvailableBalance + okxAsset.FrozenBalance).GetValueOrDefault(),
            availableBalance: okxAsset.AvailableBalance.GetValueOrDefault());
    }
}
