/*
 * Cache entry holding Bitget futures risk tiers, kept sorted by their decimal key, together with
 * the millisecond time of the last refresh.
 */
using System.Collections.Generic;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget
{
    internal sealed class BitgetRiskLimitCacheItem
    {
        private SortedDictionary<decimal, BitgetFuturesRiskTier> _tiers = new SortedDictionary<decimal, BitgetFuturesRiskTier>();
        private long _lastUpdatedMs;

        public SortedDictionary<decimal, BitgetFuturesRiskTier> Tiers
        {
            get => _tiers;
            set => _tiers = value;
        }

        public long LastUpdatedMs
        {
            get => _lastUpdatedMs;
            set => _lastUpdatedMs = value;
        }

        /// <summary>
        /// Expired when elapsed time strictly exceeds the TTL. For example, updated at 1000, now
        /// 7000, TTL 5000 gives true. A fresh item with LastUpdatedMs 0 counts as expired.
        /// </summary>
        public bool IsExpired(long ttlMs)
        {
            return TradeApp.TradingSystem.TradingCore.GetFastUnixTimeMs() - LastUpdatedMs > ttlMs;
        }
    }
}
