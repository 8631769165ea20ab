using System;
using System.Collections.Generic;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Interfaces
{
    /// <summary>
    /// Candle store for one symbol, queried by interval and time range. It can also be flushed to a
    /// cache and can hand back recent trade ticks.
    /// </summary>
    interface IKlineStorage
    {
        /// <summary>
        /// Gets the count of all Klines.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Adds a kline to the storage.
        /// </summary>
        /// <param name="kline">The kline object to be added.</param>
        void Add(IKline kline);

        /// <summary>
        /// Gets all klines of a specific interval within a given time range.
        /// </summary>
        /// <param name="interval">The kline interval type.</param>
        /// <param name="start">The exact start time for the range (new).</param>
        /// <param name="end">The exact end time for the range (new).</param>
        /// <returns>An enumerable collection of kline objects.</returns>
        IEnumerable<IKline> GetKlines(KlineIntervalType interval, DateTime start, DateTime end);

        /// <summary>
        /// Gets all klines of a specific interval within a given Unix timestamp range.
        /// </summary>
        /// <param name="interval">The kline interval type.</param>
        /// <param name="start">The start of the date interval of klines (timestamp).</param>
        /// <param name="end">The end of the date interval of klines (timestamp).</param>
        /// <returns>An enumerable collection of kline objects.</returns>
        IEnumerable<IKline> GetKlines(KlineIntervalType interval, long start, long end);

        /// <summary>
        /// Saves kline data to the cache.
        /// </summary>
        void SaveToCache();

        /// <summary>
        /// Returns the trade ticks held alongside the candles, separate from the candle ranges
        /// queried by GetKlines.
        /// </summary>
        IEnumerable<ITick> GetLastTicks();

        /// <summary>
        /// Empties the storage, so Count and range queries start again from nothing.
        /// </summary>
        void Clear();
    }
}
