/*
 * Thrown when the local limiter refuses a request before it is sent, which keeps this client-side
 * rejection apart from errors returned by the server.
 */
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Exchanges.BinanceAlpha;

internal sealed class BinanceAlphaLocalRateLimitException : DefaultRestException
{
    public BinanceAlphaLocalRateLimitException()
        : base("Binance Alpha local rate limiter rejected the request")
    {
    }

    public BinanceAlphaLocalRateLimitException(string message) : base(message)
    {
    }

    public BinanceAlphaLocalRateLimitException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
