/*
 * Trading state of a Binance symbol, from PRE_TRADING (1) to DELIVERED (16). Unknown is 0, the
 * value default(T) yields.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;

public enum BinanceSymbolStatus
{
    Unknown = 0,
    PRE_TRADING = 1,
    PENDING_TRADING = 2,
    TRADING = 3,
    POST_TRADING = 4,
    END_OF_DAY = 5,
    HALT = 6,
    AUCTION_MATCH = 7,
    BREAK = 8,
    CLOSE = 9,
    PRE_DELIVERING = 10,
    DELIVERING = 11,
    PRE_SETTLE = 12,
    SETTLING = 13,
    TRADING_CANCEL_ONLY = 14,
    CANCEL_ONLY = 15,
    DELIVERED = 16
}
