/*
 * Contract for a rate limiter whose state can be cleared by calling Reset.
 */
namespace TradeApp.TradingSystem.Exchanges.RateLimiting;

internal interface IRateLimitResettable
{
    void Reset();
}
