/*
 * Cached Bybit futures risk tiers, held in a dictionary sorted by its decimal key, with a
 * timestamp that IsExpired checks against the core's fast unix millisecond clock.
 */
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Futures;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit;

internal sealed class BybitRiskLimitCacheItem
{
    public BybitRiskLimitCacheItem()
    {
        Tiers = new SortedDictionary<decimal, BybitFuturesRiskTier>();
    }

    public SortedDictionary<decimal, BybitFuturesRiskTier> Tiers { get; set; }

    /// <summary>
    /// Время обновления (unix ms) из TradingCore.GetFastUnixTimeMs()
    /// </summary>
    public long LastUpdatedMs { get; set; }

    public bool IsExpired(long ttlMs)
    {
        // The comparison is strict, so with ttlMs 60000 an item updated exactly 60000 ms ago is
        // not yet expired.
        return TradeApp.TradingSystem.TradingCore.GetFastUnixTimeMs() - LastUpdatedMs > ttlMs;
    }
}
