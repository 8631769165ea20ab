/*
 * Parameters a preset may require: symbol, exchange, section and timeframe, kept lowercase.
 */
namespace TradeApp.Models.TradingSystem.Enums;

public enum BraroroPresetRequiredParam
{
    symbol,
    exchange,
    section,
    timeframe
}
