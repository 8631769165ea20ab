/*
 * Stop-loss/take-profit modes, and trigger price sources with an UNKNOWN member last.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

enum BybitStopLossTakeProfitMode
{
    Full,
    Partial
}

enum BybitTriggerType
{
    LastPrice,
    IndexPrice,
    MarkPrice,
    UNKNOWN
}
