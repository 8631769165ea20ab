/*
 * Converts a MEXC account snapshot into the app's Asset array. It makes one entry per balance, in
 * the same order, carrying the asset name, total and available amounts.
 */
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.Mappers;

internal static class MexcAccountMapper
{
    public static Asset[] ToAsset(this MexcAccountInfo mexcAccount, IExchange exchange, AssetType type)
    {
        // The array is sized to the balance count, so an account with no balances yields an empty
        // array.
        var assets = new Asset[mexcAccount.Balances.Length];
        for (var i = 0; i < mexcAccount.Balances.Length; ++i)
        {
            MexcBalance mexcBalance = mexcAccount.Balances[i];

            assets[i] = new Asset(mexcBalance.Asset, AssetType.Spot, mexcBalance.Total, mexcBalance.Available);
        }

        return assets;
    }
}
