/*
 * Three position sides, SHORT, LONG and BOTH, valued 0 to 2 by default.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;

enum BinancePositionSide
{
    SHORT,
    LONG,
    BOTH
}
