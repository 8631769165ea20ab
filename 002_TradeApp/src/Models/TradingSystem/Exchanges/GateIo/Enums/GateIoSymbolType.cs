/*
 * Gate.io market kinds, either spot or futures.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;

public enum GateIoSymbolType
{
    spot,
    futures
}
