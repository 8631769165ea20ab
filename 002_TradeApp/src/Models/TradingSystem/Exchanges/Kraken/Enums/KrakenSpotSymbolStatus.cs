/*
 * Kraken spot pair states, including several restricted trading modes and maintenance.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;

public enum KrakenSpotSymbolStatus
{
    online,
    cancel_only,
    post_only,
    limit_only,
    reduce_only,
    delisted,
    maintenance,
    work_in_progress
}
