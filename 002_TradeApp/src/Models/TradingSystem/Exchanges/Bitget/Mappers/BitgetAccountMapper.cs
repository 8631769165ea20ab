/*
 * Converts Bitget spot and futures account balances into the shared Asset type, with one overload
 * each for socket messages and REST responses. Every overload passes the asset name, a spot or
 * future tag, available plus frozen balance as the third argument and available balance alone as
 * the fourth.
 */
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Spot;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Mappers;

internal static class BitgetAccountMapper
{
    public static Asset ToAsset(this BitgetSpotAccountMessage bitgetAccount)
    {
        // For example, available 7.5 and frozen 2.5 give 10 as the third argument and 7.5 as the
        // fourth.
        return new Asset(bitgetAccount.Asset, AssetType.Spot, bitgetAccount.AvailableBalance + bitgetAccount.FrozenBalance, bitgetAccount.AvailableBalance);
    }

    public static Asset ToAsset(this BitgetFuturesAccountMessage bitgetAccount)
    {
        return new Asset(bitgetAccount.Asset, AssetType.Future, bitgetAccount.AvailableBalance + bitgetAccount.FrozenBalance, bitgetAccount.AvailableBalance);
    }

    public static Asset ToAsset(this BitgetSpotAccount bitgetAccount)
    {
        return new Asset(bitgetAccount.Asset, AssetType.Spot, bitgetAccount.AvailableBalance + bitgetAccount.FrozenBalance, bitgetAccount.AvailableBalance);
    }

    public static Asset ToAsset(this BitgetFuturesAccount bitgetAccount)
    {
        return new Asset(bitgetAccount.Asset, AssetType.Future, bitgetAccount.AvailableBalance + bitgetAccount.FrozenBalance, bitgetAccount.AvailableBalance);
    }
}
