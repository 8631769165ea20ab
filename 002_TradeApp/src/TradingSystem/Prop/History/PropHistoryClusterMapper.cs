/*
 * Decodes each Prop order-flow response and appends its levels with nonzero volume, as native
 * cluster levels, to a list the caller owns. The requested bounds are converted to UTC and floored
 * to the kline interval. The decoder's filter then drops clusters whose UTC start falls outside
 * that half-open range. A first pass counts levels with a nonzero raw ask or bid to reserve
 * capacity. A second pass scales each price by the step and converts prices and volumes through
 * the symbol.
 */
using System.Globalization;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.History;
using TradeApp.TradingSystem.Prop.Infrastructure.Protocol;
using V2 = global::Braroro.Enums;

namespace TradeApp.TradingSystem.Prop.History;

/// <summary>
/// Converts decoded Prop order-flow clusters into native terminal cluster levels. Only clusters whose
/// start falls inside the requested interval are kept.
/// </summary>
internal static class PropHistoryClusterMapper
{
    internal static void Append(IReadOnlyList<PropHistoryDataResponse> responses, Symbol symbol,
        V2.KlineIntervalType intervalType, DateTime startInclusiveUtc, DateTime endExclusiveUtc,
        List<ClusterHistoryLevel> destination)
    {
        ArgumentNullException.ThrowIfNull(responses);
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(destination);
        // The enum's numeric value is read as the interval length in seconds, the same way
        // PropHistoryCycle.FromInterval reads it.
        var intervalSeconds = (int)intervalType;
        if (intervalSeconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(intervalType), intervalType, "History cluster interval must be positive.");

        // The bounds are taken in UTC and floored to whole multiples of the interval.
        var startUtc = startInclusiveUtc.Kind == DateTimeKind.Utc ? startInclusiveUtc : startInclusiveUtc.ToUniversalTime();
        var endUtc = endExclusiveUtc.Kind == DateTimeKind.Utc ? endExclusiveUtc : endExclusiveUtc.ToUniversalTime();
        var intervalTicks = checked(intervalSeconds * TimeSpan.TicksPerSecond);
        // Example: a 60-second interval is 600,000,000 ticks, so a start at 10:00:45 floors to
        // 10:00:00.
        var intervalStart = new DateTime(startUtc.Ticks - startUtc.Ticks % intervalTicks, DateTimeKind.Utc);
        var intervalEnd = new DateTime(endUtc.Ticks - endUtc.Ticks % intervalTicks, DateTimeKind.Utc);
        if (intervalEnd <= intervalStart)
            return;

        foreach (var response in responses)
        {
            if (response.IsEmpty || response.Data.Length == 0)
                continue;
            var clusters = PropHistoryClusterDecoder.Decode(response.Data,
                serverTime => { var canonicalTime = PropServerTimeConverter.ToUtc(serverTime); return canonicalTime >= intervalStart && canonicalTime < intervalEnd; });
            var retainedLevelCount = 0;
            foreach (var cluster in clusters)
                foreach (var level in cluster.Levels)
                    if (level.Ask != 0 || level.Bid != 0)
                        retainedLevelCount = checked(retainedLevelCount + 1);
            // Capacity is reserved once per response, so appending many levels does not grow the
            // list again and again.
            destination.EnsureCapacity(checked(destination.Count + retainedLevelCount));
            foreach (var cluster in clusters)
            {
                var canonicalTime = PropServerTimeConverter.ToUtc(cluster.Time);
                var step = Convert.ToDecimal(cluster.Step, CultureInfo.InvariantCulture);
                foreach (var level in cluster.Levels)
                {
                    // The price is the tick count times the step, in decimal: Price 1234 with Step
                    // 0.25 gives 308.5, which GetLongPrice then converts.
                    var price = level.Price * step;
                    var longPrice = symbol.GetLongPrice(price);
                    var askVolume = symbol.GetLongQuantity(level.Ask);
                    var bidVolume = symbol.GetLongQuantity(level.Bid);
                    if (askVolume == 0L && bidVolume == 0L)
                        continue;
                    destination.Add(new ClusterHistoryLevel(canonicalTime, longPrice, askVolume, bidVolume));
                }
            }
        }
    }
}
