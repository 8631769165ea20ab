/*
 * Kraken order direction, either buy or sell.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;

internal enum KrakenOrderSide
{
    buy,
    sell
}
