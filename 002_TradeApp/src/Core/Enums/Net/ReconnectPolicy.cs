/*
 * Reconnect behavior: disabled, a fixed delay or exponential backoff between attempts.
 */
namespace TradeApp.Core.Enums.Net
{
    internal enum ReconnectPolicy
    {
        Disabled,
        FixedDelay,
        ExponentialBackoff
    }
}
