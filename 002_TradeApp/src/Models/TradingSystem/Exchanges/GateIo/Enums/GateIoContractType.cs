/*
 * Two contract kinds, inverse and direct, named in lowercase.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;

enum GateIoContractType
{
    inverse,
    direct
}
