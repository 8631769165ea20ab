namespace TradeApp.Models.TradingSystem.History;

/// <summary>
/// One price level of a historical cluster: the cluster's UTC start, the level's long price and its
/// ask and bid volumes in long quantity units.
/// </summary>
public readonly record struct ClusterHistoryLevel(DateTime Time, long Price, long AskVolume, long BidVolume);
