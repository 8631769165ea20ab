/*
 * Converts KuCoin spot and futures account data, from both REST responses and socket messages,
 * into the shared Asset type, tagging each result as spot or future by its source type alone.
 */
using System.Runtime.CompilerServices;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Mappers;

internal static class KucoinAccountMapper
{
    public static Asset ToAsset(this KucoinFuturesAccountMessage kucoinAsset)
    {
        return new Asset(kucoinAsset.Asset, AssetType.Future,
            kucoinAsset.TotalBalance, kucoinAsset.AvailableBalance);
    }

    public static Asset ToAsset(this KucoinSpotAccount kucoinAsset)
    {
        return new Asset(kucoinAsset.Asset, AssetType.Spot,
            kucoinAsset.TotalBalance, kucoinAsset.AvailableBalance);
    }

    public static Asset ToAsset(this KucoinSpotAccountMessage kucoinAccount)
    {
        return new Asset(kucoinAccount.Asset, AssetType.Spot, kucoinAccount.TotalBalance,
            kucoinAccount.AvailableBalance);
    }

    /// <summary>
    /// Unlike the other three overloads, this one sums the total from order margin, position margin
    /// and available balance (for example 2 + 3 + 5 = 10). It also copies unrealized PnL onto the
    /// result.
    /// </summary>
    public static Asset ToAsset(this KucoinFuturesAccount kucoinAccount)
    {
        return new Asset(kucoinAccount.Asset, AssetType.Future,
            kucoinAccount.OrderMargin + kucoinAccount.PositionMargin +
            kucoinAccount.AvailableBalance,
            kucoinAccount.AvailableBalance)
        {
            UnrealizedPnl = kucoinAccount.UnrealizedPnl
        };
    }
}
