/*
 * Converts Gate.io futures account, spot balance message and spot REST balance models into the
 * app's Asset, passing through the asset name, the caller-supplied asset type, the total and the
 * available amount.
 */
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Mappers;

internal static class GateAccountMapper
{
    public static Asset ToAsset(this GateIoFuturesAccount gateAsset, IExchange exchange, AssetType type)
    {
        return new Asset(gateAsset.Asset, type, gateAsset.Total, gateAsset.Available);
    }

    public static Asset ToAsset(this GateIoSpotBalanceMessage gateAsset, IExchange exchange, AssetType type)
    {
        return new Asset(gateAsset.Asset, type, gateAsset.Total, gateAsset.Available);
    }

    public static Asset ToAsset(this GateIoSpotBalance gateAsset, IExchange exchange, AssetType type)
    {
        // The REST spot balance has only available and locked amounts, so the total is their sum;
        // for example, 7.5 available and 2.5 locked give a total of 10.
        decimal total = gateAsset.Available + gateAsset.Locked;
        return new Asset(gateAsset.Asset, type, total, gateAsset.Available);
    }
}
