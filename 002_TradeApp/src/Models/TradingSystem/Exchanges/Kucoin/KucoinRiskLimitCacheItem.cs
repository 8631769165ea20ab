using System.Collections.Generic;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;
using TradeApp.TradingSystem;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin
{
    /// <summary>
    /// Represents a cached risk limit entry for a specific symbol, including all its tiers and the time they were cached.
    /// </summary>
    internal sealed record KucoinRiskLimitCacheItem
    {
        /// <summary>
        /// List of risk tiers for this cached symbol.
        /// </summary>
        public SortedDictionary<decimal, IKucoinFuturesRiskTier> Tiers { get; set; } = new();

        /// <summary>
        /// Timestamp (Unix ms) when these tiers were cached.
        /// </summary>
        public long LastUpdatedMs { get; set; }

        /// <summary>
        /// Determines whether this item should be refreshed, based on TTL.
        /// </summary>
        /// <param name="ttlMs">Cache TTL in milliseconds. 60000 = 1 minute.</param>
        public bool IsExpired(long ttlMs) => (TradingCore.GetFastUnixTimeMs() - LastUpdatedMs) > ttlMs;
    } // end of class
} // end of namespace
