/*
 * Mutable holder grouping a symbol, name, time frame and tick list, with empty defaults.
 */
using TradeApp.Core.Enums;

namespace TradeApp.Models.TradingSystem.Cache;

internal sealed class ClusterSaveInfo
{
   internal Symbol Symbol { get; set; }

   internal string Name { get; set; } = string.Empty;

   internal TimeFrame Frame { get; set; }

   internal List<Tick> Ticks { get; set; } = new();
}
