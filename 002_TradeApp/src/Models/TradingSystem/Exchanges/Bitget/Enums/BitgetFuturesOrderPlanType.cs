/*
 * Bitget futures plan order kinds in snake_case. normal_plan is 0.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;

enum BitgetFuturesOrderPlanType
{
    normal_plan = 0,
    pos_loss = 1,
    pos_profit = 2,
    profit_loss = 3
}
