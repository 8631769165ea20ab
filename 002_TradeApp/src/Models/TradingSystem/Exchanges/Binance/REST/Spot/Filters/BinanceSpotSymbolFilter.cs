/*
 * Empty base record that each spot symbol filter record here derives from.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot.Filters;

internal record BinanceSpotSymbolFilter;
