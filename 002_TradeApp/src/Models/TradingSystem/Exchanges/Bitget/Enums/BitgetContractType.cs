/*
 * Bitget contract kind: perpetual or delivery. Unknown is 0.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;

public enum BitgetContractType
{
    Unknown = 0,
    perpetual = 1,
    delivery = 2
}
