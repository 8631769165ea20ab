/*
 * Kraken socket message kinds, either snapshot or update.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;

internal enum KrakenSocketMessageType
{
    snapshot,
    update
}
