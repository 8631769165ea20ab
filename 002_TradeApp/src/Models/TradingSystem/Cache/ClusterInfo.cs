/*
 * Holds buy and sell volume per price level for one time slot, stored with MessagePack under
 * numeric keys. Renumbering those keys breaks reading data written earlier.
 */
using System;
using System.Collections.Generic;
using MessagePack;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Cache
{
    [MessagePackObject]
    internal sealed class ClusterInfo
    {
        [Key(0)]
        internal long Time { get; set; }

        [Key(1)]
        internal Dictionary<long, long> Buys { get; set; }

        [Key(2)]
        internal Dictionary<long, long> Sells { get; set; }

        public ClusterInfo()
        {
            Buys = new();
            Sells = new();
        }

        /// <summary>
        /// Picks the dictionary by tick side, then adds the tick's quantity to the volume already
        /// at that price or starts a new entry.
        /// </summary>
        internal void Add(Tick tick)
        {
            Dictionary<Int64, Int64> cluster = tick.OrderSide == OrderSide.Buy ? Buys : Sells;

            if (cluster.TryGetValue(tick.Price, out long count))
            {
                cluster[tick.Price] = count + tick.Quantity;
            }
            else
            {
                cluster[tick.Price] = tick.Quantity;
            }
        }
    }
}
