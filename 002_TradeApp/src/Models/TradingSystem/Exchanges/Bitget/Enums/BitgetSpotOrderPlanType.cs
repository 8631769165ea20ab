/*
 * Bitget spot plan order kind: amount (0) or total (1).
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;

enum BitgetSpotOrderPlanType
{
    amount = 0,
    total = 1
}
