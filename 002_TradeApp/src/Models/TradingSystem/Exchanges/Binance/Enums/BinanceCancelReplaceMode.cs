/*
 * Cancel-replace mode: STOP_ON_FAILURE (0) or ALLOW_FAILURE (1).
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;

public enum BinanceCancelReplaceMode
{
    STOP_ON_FAILURE = 0,
    ALLOW_FAILURE = 1,
}
