/*
 * Market kind of a symbol: SPOT (0) or FUTURES (1).
 */
namespace TradeApp.Models.TradingSystem.Enums;


public enum BraroroSymbolType
{
    SPOT,
    FUTURES
}
