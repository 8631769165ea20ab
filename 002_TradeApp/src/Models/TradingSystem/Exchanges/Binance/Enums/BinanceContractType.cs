/*
 * Binance contract kinds, from PERPETUAL (0) to TRADIFI_PERPETUAL (6), kept exactly as spelled.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;

enum BinanceContractType
{
    PERPETUAL = 0,
    CURRENT_MONTH = 1,
    CURRENT_QUARTER = 2,
    NEXT_QUARTER = 3,
    NEXT_MONTH = 4,
    PERPETUAL_DELIVERING = 5,
    TRADIFI_PERPETUAL = 6
}
