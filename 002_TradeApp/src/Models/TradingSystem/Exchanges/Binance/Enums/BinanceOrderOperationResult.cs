/*
 * Outcome of an order operation. NOT_ATTEMPTED (3) is a separate value from FAILURE (2).
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;

public enum BinanceOrderOperationResult
{
    Unknown = 0,
    SUCCESS = 1,
    FAILURE = 2,
    NOT_ATTEMPTED = 3
}
