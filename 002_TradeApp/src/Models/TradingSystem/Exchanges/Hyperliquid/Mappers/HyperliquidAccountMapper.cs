/*
 * Extension methods that turn Hyperliquid balance data into the app's Asset type. Spot balances
 * use their total and the total minus the locked part, while a futures account becomes one asset
 * whose name depends on its dex.
 */
using Braroro.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket.Futures;
using TradeApp.TradingSystem.Exchanges.Hyperliquid;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Mappers;

internal static class HyperliquidAccountMapper
{
    public static Asset ToAsset(this REST.HyperliquidBalanceItem hyperliquidAsset)
    {
        return new Asset(
            hyperliquidAsset.Asset,
            AssetType.Spot,
            hyperliquidAsset.TotalBalance,
            hyperliquidAsset.TotalBalance - hyperliquidAsset.Locked);
    }

    public static Asset ToAsset(this HyperliquidAccountInfo hyperliquidAsset)
    {
        var assetName = "USDC";
        // Dex names listed in DeployerAssets are named "dex:asset"; any other dex keeps "USDC".
        if (HyperliquidConsts.DeployerAssets.TryGetValue(hyperliquidAsset.DexName, out var deployAsset))
            assetName = $"{hyperliquidAsset.DexName}:{deployAsset}";
        return new Asset(
            assetName,
            AssetType.Future,
            hyperliquidAsset.Balances?.TotalBalance ?? decimal.Zero,
            hyperliquidAsset.Available);
    }
}
