using System.Runtime.CompilerServices;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Spot;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Mappers;

/// <summary>
/// Provides methods for mapping Binance Account models to application models.
/// </summary>
internal static class BinanceAccountMapper
{
    /// <summary>
    /// Converts a Binance spot asset model to an application asset model.
    /// </summary>
    /// <param name="binanceAsset">The Binance spot asset to convert.</param>
    /// <returns>An application asset model.</returns>
    public static Asset ToAsset(this BinanceSpotAsset binanceAsset)
    {
        // A spot balance is the free part plus the part held by open orders, so 1.5 available and
        // 0.5 locked gives a total of 2.0 with 1.5 available.
        var balance = binanceAsset.Available + binanceAsset.Locked;
        return new Asset(binanceAsset.Asset, AssetType.Spot, balance, binanceAsset.Available);
    }

    /// <summary>
    /// Converts a Binance spot asset message to an application asset model.
    /// </summary>
    /// <param name="binanceAsset">The Binance spot asset message to convert.</param>
    /// <returns>An application asset model.</returns>
    public static Asset ToAsset(this BinanceSpotAssetMessage binanceAsset)
    {
        // This follows the same rule as the REST spot mapping: the total is locked plus available,
        // and the available amount passes through unchanged.
        return new Asset(binanceAsset.Asset, AssetType.Spot, binanceAsset.Locked + binanceAsset.Available, binanceAsset.Available);
    }

    /// <summary>
    /// Converts a Binance futures asset model to an application asset model.
    /// </summary>
    /// <param name="binanceAsset">The Binance futures asset to convert.</param>
    /// <returns>An application asset model.</returns>
    public static Asset ToAsset(this BinanceFuturesAsset binanceAsset)
    {
        // Futures balances are not summed. The wallet balance is used as the total, and unrealized
        // PnL is kept in its own property rather than added to it.
        var asset = new Asset(binanceAsset.Asset, AssetType.Future, binanceAsset.WalletBalance, binanceAsset.AvailableBalance)
        {
            UnrealizedPnl = binanceAsset.UnrealizedPnl
        };
        return asset;
    }

    /// <summary>
    /// Converts a Binance futures asset message to an application asset update model.
    /// </summary>
    /// <param name="binanceAsset">The Binance futures asset message to convert.</param>
    /// <returns>An application asset update model.</returns>
    public static AssetUpdate ToAssetUpdate(this BinanceFuturesAssetMessage binanceAsset)
    {
        // The update carries the new wallet balance and the change that produced it. No available
        // balance is set here.
        var balanceChangeAssetUpdate = new AssetUpdate(binanceAsset.Asset, AssetType.Future, binanceAsset.WalletBalance)
        {
            BalanceChange = binanceAsset.BalanceChange
        };
        return balanceChangeAssetUpdate;
    }
}
