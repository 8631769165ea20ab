/*
 * Spot order book, reusing the shared BinanceOrderBook shape as its own type.
 */
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;

internal sealed record BinanceSpotOrderBook : BinanceOrderBook;
