/*
 * Maps the app's kline interval enum onto the BingX interval enum as an extension method, with one
 * case per listed interval.
 */
using TradeApp.Models.TradingSystem.Exchanges.BingX.Enums;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX;

internal static class BingXEnumConverters
{
    /// <summary>
    /// Anything unlisted falls back to one minute.
    /// </summary>
    internal static BingXKlineIntervalType ConvertToKlineIntervalType(this KlineIntervalType intervalType)
    {
        // A caller asking for an interval missing from this list gets one-minute candles without
        // any error, so a new KlineIntervalType value needs its own case here.
        var type = intervalType switch
        {
            KlineIntervalType.OneMinute => BingXKlineIntervalType.OneMinute,
            KlineIntervalType.FiveMinutes => BingXKlineIntervalType.FiveMinutes,
            KlineIntervalType.FifteenMinutes => BingXKlineIntervalType.FifteenMinutes,
            KlineIntervalType.ThirtyMinutes => BingXKlineIntervalType.ThirtyMinutes,
            KlineIntervalType.OneHour => BingXKlineIntervalType.OneHour,
            KlineIntervalType.TwoHours => BingXKlineIntervalType.TwoHours,
            KlineIntervalType.FourHours => BingXKlineIntervalType.FourHours,
            KlineIntervalType.OneDay => BingXKlineIntervalType.OneDay,
            KlineIntervalType.OneWeek => BingXKlineIntervalType.OneWeek,
            KlineIntervalType.OneMonth => BingXKlineIntervalType.OneMonth,
            _ => BingXKlineIntervalType.OneMinute,
        };

        return type;
    }
}
