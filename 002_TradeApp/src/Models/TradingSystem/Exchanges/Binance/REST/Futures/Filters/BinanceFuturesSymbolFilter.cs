/*
 * Empty record type that Binance futures symbol filters can derive from.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures.Filters;

internal record BinanceFuturesSymbolFilter;
