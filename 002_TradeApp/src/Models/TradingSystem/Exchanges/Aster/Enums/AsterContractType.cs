/*
 * Aster contract kinds. PERPETUAL, value 0, is the only member.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;

enum AsterContractType
{
    PERPETUAL = 0
}
