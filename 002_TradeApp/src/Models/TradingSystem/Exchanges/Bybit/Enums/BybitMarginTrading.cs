/*
 * Four margin trading settings with lowercase or camelCase names, valued 0 to 3.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

enum BybitMarginTrading
{
    none,
    both,
    utaOnly,
    normalSpotOnly
}
