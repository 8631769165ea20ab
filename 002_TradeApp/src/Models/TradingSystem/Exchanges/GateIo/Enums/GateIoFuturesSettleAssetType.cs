/*
 * Gate.io futures settlement assets, either btc or usdt.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;

public enum GateIoFuturesSettleAssetType
{
    btc,
    usdt
}
