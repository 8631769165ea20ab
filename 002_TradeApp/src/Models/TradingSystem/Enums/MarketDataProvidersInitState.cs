/*
 * Initialization progress of market data providers, numbered 0, 1 and 2 in order.
 */
namespace TradeApp.Models.TradingSystem.Enums;

enum MarketDataProvidersInitState
{
    NotInitialized = 0, Initializing = 1, Initialized = 2
}
