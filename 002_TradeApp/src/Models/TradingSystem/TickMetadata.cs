/*
 * Holds, as one read-only value, the cluster elements, symbol, time frame, price scale and
 * volume-unit flag that travel with tick data in a metadata message.
 */
namespace TradeApp.Models.TradingSystem;

internal readonly struct TickMetadata(
    Windows.DOM.Elements.Clusters.AllClusters clustersElements,
    Symbol symbol,
    Core.Enums.TimeFrame frame,
    int scalePrice,
    bool volumeInDollars)
{
    internal Windows.DOM.Elements.Clusters.AllClusters ClustersElements { get; } = clustersElements;

    internal Symbol Symbol { get; } = symbol;

    internal Core.Enums.TimeFrame Frame { get; } = frame;

    internal int ScalePrice { get; } = scalePrice;

    internal bool VolumeInDollars { get; } = volumeInDollars;
}
