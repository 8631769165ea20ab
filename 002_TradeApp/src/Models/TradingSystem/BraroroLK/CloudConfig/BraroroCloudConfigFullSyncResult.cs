/*
 * Holds the price-level configs returned by a full cloud config sync.
 */
using System.Collections.Generic;

namespace TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;

public sealed record BraroroCloudConfigFullSyncResult
{
    public List<BraroroPriceLevelConfig> Levels { get; set; }
}
