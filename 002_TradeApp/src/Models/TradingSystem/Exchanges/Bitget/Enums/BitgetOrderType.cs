/*
 * Bitget order type: limit or market. UNKNOWN is 0.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;

public enum BitgetOrderType
{
    UNKNOWN = 0,
    limit = 1,
    market = 2
}
