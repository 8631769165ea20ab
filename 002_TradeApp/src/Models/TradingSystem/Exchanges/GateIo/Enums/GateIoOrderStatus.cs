/*
 * Gate.io order states, with Unknown as the default zero value.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;

public enum GateIoOrderStatus
{
    Unknown,
    open,
    closed,
    finished,
    cancelled,
    reduce_out
}
