/*
 * Translates interval and status values between the app's shared enums and Kraken-specific forms,
 * each through a single switch expression. The two interval methods are inverse mappings over the
 * same eight intervals, from one minute to one week. The futures variant yields short text codes
 * instead of an enum. Any input outside the listed cases throws ArgumentOutOfRangeException rather
 * than falling back to a default.
 */
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken;

internal static class KrakenEnumConverters
{
    /// <summary>
    /// Reads Kraken intervals back into the app's interval type; an unmapped value throws with no
    /// message text.
    /// </summary>
    internal static KlineIntervalType ConvertToKlineIntervalType(KrakenKlineIntervalType intervalType)
    {
        return intervalType switch
        {
            KrakenKlineIntervalType.Minute1 => KlineIntervalType.OneMinute,
            KrakenKlineIntervalType.Minute5 => KlineIntervalType.FiveMinutes,
            KrakenKlineIntervalType.Minute15 => KlineIntervalType.FifteenMinutes,
            KrakenKlineIntervalType.Minute30 => KlineIntervalType.ThirtyMinutes,
            KrakenKlineIntervalType.Hour1 => KlineIntervalType.OneHour,
            KrakenKlineIntervalType.Hour4 => KlineIntervalType.FourHours,
            KrakenKlineIntervalType.Day1 => KlineIntervalType.OneDay,
            KrakenKlineIntervalType.Week1 => KlineIntervalType.OneWeek,
            _ => throw new ArgumentOutOfRangeException(nameof(intervalType), intervalType, null)
        };
    }

    /// <summary>
    /// KrakenSpotRestClient.GetKlineHistoryAsync casts the result to int and sends that number as
    /// the interval query value, so the numeric values of the KrakenKlineIntervalType members are
    /// what reach the request. Any app interval not listed throws before a request is built.
    /// </summary>
    internal static KrakenKlineIntervalType ConvertToKrakenKlineIntervalType(KlineIntervalType intervalType)
    {
        return intervalType switch
        {
            KlineIntervalType.OneMinute => KrakenKlineIntervalType.Minute1,
            KlineIntervalType.FiveMinutes => KrakenKlineIntervalType.Minute5,
            KlineIntervalType.FifteenMinutes => KrakenKlineIntervalType.Minute15,
            KlineIntervalType.ThirtyMinutes => KrakenKlineIntervalType.Minute30,
            KlineIntervalType.OneHour => KrakenKlineIntervalType.Hour1,
            KlineIntervalType.FourHours => KrakenKlineIntervalType.Hour4,
            KlineIntervalType.OneDay => KrakenKlineIntervalType.Day1,
            KlineIntervalType.OneWeek => KrakenKlineIntervalType.Week1,
            _ => throw new ArgumentOutOfRangeException(nameof(intervalType), intervalType,
                "This interval is not supported by Kraken.")
        };
    }

    /// <summary>
    /// Extension method on the app interval: for example, FourHours becomes "4h" and OneWeek
    /// becomes "1w".
    /// </summary>
    internal static string ConvertToKrakenFuturesKlineIntervalType(this KlineIntervalType intervalType)
    {
        return intervalType switch
        {
            KlineIntervalType.OneMinute => "1m",
            KlineIntervalType.FiveMinutes => "5m",
            KlineIntervalType.FifteenMinutes => "15m",
            KlineIntervalType.ThirtyMinutes => "30m",
            KlineIntervalType.OneHour => "1h",
            KlineIntervalType.FourHours => "4h",
            KlineIntervalType.OneDay => "1d",
            KlineIntervalType.OneWeek => "1w",
            _ => throw new ArgumentOutOfRangeException(nameof(intervalType), intervalType,
                "This interval is not supported by Kraken.")
        };
    }

    /// <summary>
    /// Collapses the eight listed symbol statuses into four app states. online, post_only and
    /// limit_only count as Trading; reduce_only and cancel_only count as CloseOnly; maintenance and
    /// delisted count as PostTrading; work_in_progress counts as PreTrading. GetSymbolsAsync uses
    /// the result for both the status and tradingEnabled of each spot symbol.
    /// </summary>
    internal static TradeStatus ConvertToTradeStatus(this KrakenSpotSymbolStatus status)
    {
        return status switch
        {
            KrakenSpotSymbolStatus.online => TradeStatus.Trading,
            KrakenSpotSymbolStatus.post_only => TradeStatus.Trading,
            KrakenSpotSymbolStatus.limit_only => TradeStatus.Trading,
            KrakenSpotSymbolStatus.reduce_only => TradeStatus.CloseOnly,
            KrakenSpotSymbolStatus.cancel_only => TradeStatus.CloseOnly,
            KrakenSpotSymbolStatus.maintenance => TradeStatus.PostTrading,
            KrakenSpotSymbolStatus.work_in_progress => TradeStatus.PreTrading,
            KrakenSpotSymbolStatus.delisted => TradeStatus.PostTrading,
            _ => throw new ArgumentOutOfRangeException(nameof(status), status,
                "This status is not supported by Kraken.")
        };
    }
}
