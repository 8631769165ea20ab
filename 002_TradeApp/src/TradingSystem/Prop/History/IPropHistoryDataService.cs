/*
 * Declares asynchronous requests for a symbol's historical bars and clusters at a given interval,
 * plus the base time units a history cycle can use.
 */
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.History;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Prop.History;

internal interface IPropHistoryDataService
{
    /// <summary>
    /// Unlike the cluster request, the bar range is given as two long values rather than DateTime.
    /// </summary>
    Task<PropHistoryBarsResult> RequestBarsAsync(Symbol symbol, KlineIntervalType intervalType,
        long start, long end, CancellationToken cancellationToken);

    Task<PropHistoryClustersResult> RequestClustersAsync(Symbol symbol, KlineIntervalType intervalType,
        System.DateTime startInclusiveUtc, System.DateTime endExclusiveUtc, CancellationToken cancellationToken);
}

internal enum PropHistoryCycleBase
{
    Second = 0,
    Minute = 1,
    Hour = 2,
    Day = 3,
}
