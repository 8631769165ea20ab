/*
 * Network choice. None is 0 and the default, followed by BNB, ETH and ARB.
 */
namespace TradeApp.Models.TradingSystem.Enums;

enum NetworkType
{
    None = 0,
    BNB = 1,
    ETH = 2,
    ARB = 3,
}
