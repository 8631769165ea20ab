/*
 * Gate.io contract lifecycle states, with Unknown as the default zero value.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;

internal enum GateIoContractStatus
{
    Unknown,
    prelaunch,
    trading,
    delisting,
    delisted
}
