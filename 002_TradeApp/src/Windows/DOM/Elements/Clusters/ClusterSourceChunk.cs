/*
 * Holds one time-stamped chunk of cluster data: a base price and a list of price levels that
 * starts empty.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TradeApp.Windows.DOM.Elements.Clusters
{
    internal sealed class ClusterSourceChunk
    {
        public DateTime Time { get; set; }
        public long BasePrice { get; set; }
        public List<ClusterPriceLevel> Levels { get; } = new();
    }
}
