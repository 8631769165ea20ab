/*
 * Reports the current rate-limit block state and lets callers subscribe to changes through an
 * Action<bool> callback.
 */
namespace TradeApp.TradingSystem.Exchanges.RateLimiting;

internal interface IRateLimitBlockStateNotifier
{
    bool IsBlocked { get; }

    IDisposable SubscribeBlockedStateChanged(Action<bool> callback);
}
