/*
 * Bitget margin mode: isolated (0) or crossed (1).
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;

public enum BitgetMarginMode
{
    isolated = 0,
    crossed = 1,
}
