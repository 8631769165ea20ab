/*
 * Bundles a socket request string with its timeout as mutable public fields.
 */
namespace TradeApp.Models.TradingSystem;

internal struct PeriodicSocketSubscriptionArgs(string request, int timeout)
{
    public string Request = request;
    public int Timeout = timeout;
}
