/*
 * Holds one time window's cluster: its start time, its first chunk's base price, its
 * highest-volume price, and volumes keyed by scaled price.
 */
namespace TradeApp.Windows.DOM.Elements.Clusters;

using System;
using System.Collections.Generic;

internal sealed class ClusterElements
{
	public long OpenPrice { get; set; }
	public DateTime StartTime { get; set; }
	public long MaxVolumePrice { get; set; }

	public Dictionary<long, ClusterVisualPriceLevel> ScaledElements { get; set; } = new ();
}
