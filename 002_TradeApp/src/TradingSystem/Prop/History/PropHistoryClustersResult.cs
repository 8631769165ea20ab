using TradeApp.Models.TradingSystem.History;

namespace TradeApp.TradingSystem.Prop.History;

/// <summary>
/// Native cluster-level array produced from one logical Prop order-flow history request.
/// </summary>
internal sealed class PropHistoryClustersResult
{
    /// <summary>
    /// Holds the array as given, without copying.
    /// </summary>
    internal PropHistoryClustersResult(ClusterHistoryLevel[] levels)
    {
        Levels = levels;
    }

    internal ClusterHistoryLevel[] Levels { get; }
}
