/*
 * Kraken futures product categories, including an all selector.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;

internal enum KrakenFuturesSymbolType
{
    flexible_futures,
    futures_inverse,
    futures_vanilla,
    options,
    all
}
