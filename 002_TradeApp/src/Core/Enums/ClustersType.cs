/*
 * Cluster display modes by volume, delta or bid/ask, each tagged with a Description string.
 */
using System.ComponentModel;

namespace TradeApp.Core.Enums
{
    internal enum ClustersType
    {
        [Description("ClusterViewModeVolume")]
        ByVolume,
        [Description("ClusterViewModeDelta")]
        ByDelta,
        [Description("ClusterViewModeBidAsk")]
        ByBidAsk
    }
}
