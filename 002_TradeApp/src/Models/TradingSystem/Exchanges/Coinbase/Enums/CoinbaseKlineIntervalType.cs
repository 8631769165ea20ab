/*
 * Coinbase candle granularities in seconds. UNKNOWN_GRANULARITY is 0, and SIX_HOUR is 21600.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.Enums;

public enum CoinbaseKlineIntervalType
{
    UNKNOWN_GRANULARITY = 0,
    ONE_MINUTE = 1 * 60,
    FIVE_MINUTE = 5 * 60,
    FIFTEEN_MINUTE = 15 * 60,
    ONE_HOUR = 1 * 60 * 60,
    SIX_HOUR = 6 * 60 * 60,
    ONE_DAY = 1 * 60 * 60 * 24
}
