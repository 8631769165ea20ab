/*
 * Translates between the app's enums and MEXC's order and kline values, in both directions. Kline
 * intervals go from the app enum to the MEXC enum and then to a request string, with separate spot
 * and contract string sets. Order statuses and types come back from spot enums or futures integer
 * codes. Every switch ends in a fallback, so unknown input yields a default (one minute, None,
 * Invalid, GTC or LIMIT). Order-type conversion also consults StrategicOrderHandler with the order
 * ID, so its result can depend on state held outside these methods.
 */
using Braroro.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Enums;
using TradeApp.TradingSystem;
using SystemTimeInForce = TradeApp.Models.TradingSystem.Enums.TimeInForce;
using SystemOrderType = Braroro.Enums.OrderType;
using SystemOrderStatus = Braroro.Enums.OrderStatus;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc;

internal static class MexcEnumConverters
{
    /// <summary>
    /// Unlisted values fall back to one minute, and the two-hour case maps down to one hour, so a
    /// 2h request yields hourly candles.
    /// </summary>
    internal static MexcKlineIntervalType ConvertToKlineIntervalType(this KlineIntervalType intervalType) =>
        intervalType switch
        {
            KlineIntervalType.OneMinute => MexcKlineIntervalType.OneMinute,
            KlineIntervalType.FiveMinutes => MexcKlineIntervalType.FiveMinutes,
            KlineIntervalType.FifteenMinutes => MexcKlineIntervalType.FifteenMinutes,
            KlineIntervalType.ThirtyMinutes => MexcKlineIntervalType.ThirtyMinutes,
            KlineIntervalType.OneHour => MexcKlineIntervalType.OneHour,
            KlineIntervalType.TwoHours => MexcKlineIntervalType.OneHour, // Mexc doesn't have 2h
            KlineIntervalType.FourHours => MexcKlineIntervalType.FourHours,
            KlineIntervalType.OneDay => MexcKlineIntervalType.OneDay,
            KlineIntervalType.OneWeek => MexcKlineIntervalType.OneWeek,
            KlineIntervalType.OneMonth => MexcKlineIntervalType.OneMonth,
            _ => MexcKlineIntervalType.OneMinute
        };
        
    /// <summary>
    /// Spot strings write hours below four in minutes, so OneHour becomes "60m". Week and month use
    /// capital letters, which keeps the month "1M" distinct from the minute "1m".
    /// </summary>
    internal static string GetSpotKlineDescription(this MexcKlineIntervalType intervalType) =>
        intervalType switch
        {
            MexcKlineIntervalType.OneMinute => "1m",
            MexcKlineIntervalType.FiveMinutes => "5m",
            MexcKlineIntervalType.FifteenMinutes => "15m",
            MexcKlineIntervalType.ThirtyMinutes => "30m",
            MexcKlineIntervalType.OneHour => "60m",
            MexcKlineIntervalType.FourHours => "4h",
            MexcKlineIntervalType.OneDay => "1d",
            MexcKlineIntervalType.OneWeek => "1W",
            MexcKlineIntervalType.OneMonth => "1M",
            _ => "1m"
        };
        
    /// <summary>
    /// These are the contract names for the same enum. This is not an extension method, so callers
    /// pass the interval explicitly. Unknown values default to "Min1", like the spot variant.
    /// </summary>
    internal static string GetContractKlineDescription(MexcKlineIntervalType intervalType) =>
        intervalType switch
        {
            MexcKlineIntervalType.OneMinute => "Min1",
            MexcKlineIntervalType.FiveMinutes => "Min5",
            MexcKlineIntervalType.FifteenMinutes => "Min15",
            MexcKlineIntervalType.ThirtyMinutes => "Min30",
            MexcKlineIntervalType.OneHour => "Min60",
            MexcKlineIntervalType.FourHours => "Hour4",
            MexcKlineIntervalType.OneDay => "Day1",
            MexcKlineIntervalType.OneWeek => "Week1",
            MexcKlineIntervalType.OneMonth => "Month1",
            _ => "Min1"
        };
        
    /// <summary>
    /// Partially filled orders still count as open, partially cancelled ones as cancelled; unlisted statuses
    /// become None.
    /// </summary>
    internal static SystemOrderStatus ConvertOrderStatus(MexcOrderStatus mexcStatus) =>
        mexcStatus switch
        {
            MexcOrderStatus.NEW or MexcOrderStatus.PARTIALLY_FILLED =>
                SystemOrderStatus.Open,
            MexcOrderStatus.FILLED => SystemOrderStatus.Filled,
            MexcOrderStatus.CANCELED or MexcOrderStatus.PARTIALLY_CANCELED => SystemOrderStatus.Cancelled,
            _ => SystemOrderStatus.None
        };

    /// <summary>
    /// Example: LIMIT_MAKER with stopPrice 5 is not LIMIT, so it reaches the stop-loss check and
    /// becomes StopLoss or StopMarket. The same order without a stop price becomes Limit.
    /// </summary>
    internal static SystemOrderType ConvertOrderType(MexcOrderType mexcType, string orderId, decimal? stopPrice = null)
    {
        // A null stopPrice compares as false, so it takes the same path as a zero or negative
        // price.
        if (stopPrice > 0)
        {
            if (mexcType == MexcOrderType.LIMIT)
                return SystemOrderType.StopLimit;
            else
                return TradingCore.TradingSystem.StrategicOrderHandler.IsOrderStopLoss(orderId, true)
                                    ? SystemOrderType.StopLoss
                                    : SystemOrderType.StopMarket;
        }
        else if (mexcType == MexcOrderType.LIMIT)
        {
            // Only LIMIT orders without a stop price go through IsOrderTakeProfit. LIMIT_MAKER,
            // IOC and FOK skip that check and become Limit below.
            return TradingCore.TradingSystem.StrategicOrderHandler.IsOrderTakeProfit(orderId, true)
                                ? SystemOrderType.TakeProfit
                                : SystemOrderType.Limit;
        }
        else
        {
            // The time-in-force variants all collapse to Limit here; ConvertTimeInForce reads
            // their distinction separately.
            return mexcType switch
            {
                MexcOrderType.MARKET => SystemOrderType.Market,
                MexcOrderType.LIMIT_MAKER => SystemOrderType.Limit,
                MexcOrderType.IMMEDIATE_OR_CANCEL => SystemOrderType.Limit,
                MexcOrderType.FILL_OR_KILL => SystemOrderType.Limit,
                _ => SystemOrderType.Invalid
            };
        }
    }

    // Status converter for Mexc futures ProtoOrderEntity (data.state)
    internal static SystemOrderStatus ConvertOrderProtoStatus(int protoStatus) =>
        protoStatus switch
        {
            1 or 3 => SystemOrderStatus.Open,
            2 => SystemOrderStatus.Filled,
            4 or 5 => SystemOrderStatus.Cancelled,
            _ => SystemOrderStatus.None
        };
    
    /// <summary>
    /// Only three codes are recognised, and any other yields Invalid.
    /// </summary>
    internal static SystemOrderType ConvertOrderProtoType(int protoType) =>
        protoType switch
        {
            5 => SystemOrderType.Market,
            1 => SystemOrderType.Limit,
            100 => SystemOrderType.TakeProfit,
            _ => SystemOrderType.Invalid
        };

    /// <summary>
    /// Reads the time-in-force carried by the MEXC order type. LIMIT, MARKET and unknown types all
    /// report GTC.
    /// </summary>
    internal static SystemTimeInForce ConvertTimeInForce(MexcOrderType mexcTimeInForce) =>
        mexcTimeInForce switch
        {
            MexcOrderType.LIMIT_MAKER => SystemTimeInForce.GTX,
            MexcOrderType.IMMEDIATE_OR_CANCEL => SystemTimeInForce.IOC,
            MexcOrderType.FILL_OR_KILL => SystemTimeInForce.FOK,
            _ => SystemTimeInForce.GTC
        };

    /// <summary>
    /// Inverse of the method above for the mapped values: GTX, IOC and FOK round-trip. GTC and
    /// anything else become LIMIT, which converts back to GTC.
    /// </summary>
    internal static MexcOrderType ConvertTimeInForce(SystemTimeInForce timeInForce) =>
        timeInForce switch
        {
            SystemTimeInForce.GTX => MexcOrderType.LIMIT_MAKER,
            SystemTimeInForce.IOC => MexcOrderType.IMMEDIATE_OR_CANCEL,
            SystemTimeInForce.FOK => MexcOrderType.FILL_OR_KILL,
            _ => MexcOrderType.LIMIT
        };
}
