/*
 * A futures order book that reuses every member of AsterOrderBook unchanged.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;

internal sealed record AsterFuturesOrderBook : AsterOrderBook;
