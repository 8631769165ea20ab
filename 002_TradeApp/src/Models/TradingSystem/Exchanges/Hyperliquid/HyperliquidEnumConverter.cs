/*
 * Translates Hyperliquid enum values into the app's own kline interval, order type, order status
 * and time-in-force enums, and maps interval and time-in-force back the other way. Each conversion
 * is a single switch with a catch-all arm, so no input throws. Unknown values fall to a default:
 * OneMinute or Minute1 for intervals, Invalid for order types, None for statuses and GTC or Gtc
 * for time in force. ConvertOrderStatus and the first ConvertTimeInForce are extension methods on
 * the Hyperliquid enums; the other conversions must be called through the class.
 */
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Enums;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid;

internal static class HyperliquidEnumConverter
{
	/// <summary>
	/// Any Hyperliquid interval outside the ten listed arms is reported as OneMinute instead of
	/// failing, so a new exchange interval shows up silently as one-minute candles.
	/// </summary>
	internal static KlineIntervalType ConvertToKlineIntervalType(HyperliquidKlineIntervalType intervalType)
	{
		return intervalType switch
		{
			HyperliquidKlineIntervalType.Minute1  => KlineIntervalType.OneMinute,
			HyperliquidKlineIntervalType.Minute5  => KlineIntervalType.FiveMinutes,
			HyperliquidKlineIntervalType.Minute15 => KlineIntervalType.FifteenMinutes,
			HyperliquidKlineIntervalType.Minute30 => KlineIntervalType.ThirtyMinutes,
			HyperliquidKlineIntervalType.Hour1    => KlineIntervalType.OneHour,
			HyperliquidKlineIntervalType.Hour2    => KlineIntervalType.TwoHours,
			HyperliquidKlineIntervalType.Hour4    => KlineIntervalType.FourHours,
			HyperliquidKlineIntervalType.Day1     => KlineIntervalType.OneDay,
			HyperliquidKlineIntervalType.Week1    => KlineIntervalType.OneWeek,
			HyperliquidKlineIntervalType.Month1   => KlineIntervalType.OneMonth,

			_ => KlineIntervalType.OneMinute
		};
	}
	
	/// <summary>
	/// The mapping is not reversible: unlisted intervals become one minute.
	/// </summary>
	internal static HyperliquidKlineIntervalType ConvertToKlineIntervalType(KlineIntervalType intervalType)
	{
		// For the ten listed intervals a round trip through both overloads returns the original
		// value; every other app interval is sent as Minute1.
		return intervalType switch
		{
			KlineIntervalType.OneMinute      => HyperliquidKlineIntervalType.Minute1,
			KlineIntervalType.FiveMinutes    => HyperliquidKlineIntervalType.Minute5,
			KlineIntervalType.FifteenMinutes => HyperliquidKlineIntervalType.Minute15,
			KlineIntervalType.ThirtyMinutes  => HyperliquidKlineIntervalType.Minute30,
			KlineIntervalType.OneHour        => HyperliquidKlineIntervalType.Hour1,
			KlineIntervalType.TwoHours       => HyperliquidKlineIntervalType.Hour2,
			KlineIntervalType.FourHours      => HyperliquidKlineIntervalType.Hour4,
			KlineIntervalType.OneDay         => HyperliquidKlineIntervalType.Day1,
			KlineIntervalType.OneWeek        => HyperliquidKlineIntervalType.Week1,
			KlineIntervalType.OneMonth       => HyperliquidKlineIntervalType.Month1,
			
			_ => HyperliquidKlineIntervalType.Minute1,
		};
	}

	/// <summary>
	/// Unmapped Hyperliquid order types become OrderType.Invalid rather than a real type, so
	/// callers can detect them; there is no reverse overload in this class.
	/// </summary>
	internal static OrderType ConvertOrderType(HyperliquidOrderType orderType)
	{
		return orderType switch
		{
			HyperliquidOrderType.Limit      => OrderType.Limit,
			HyperliquidOrderType.Market     => OrderType.Market,
			HyperliquidOrderType.StopLimit  => OrderType.StopLimit,
			HyperliquidOrderType.StopMarket => OrderType.StopMarket,

			_ => OrderType.Invalid
		};
	}

    /// <summary>
    /// The exchange's many cancel and reject reasons collapse to a single Cancelled or Rejected, so
    /// the reason is lost. Both spellings, cancelled and canceled, are accepted, and
    /// scheduledCancel also counts as Cancelled. A triggered order is reported as Filled, not Open.
    /// Any status not listed becomes OrderStatus.None.
    /// </summary>
    internal static OrderStatus ConvertOrderStatus(this HyperliquidOrderStatus orderStatus)
    {
        return orderStatus switch
        {
            HyperliquidOrderStatus.open =>
                OrderStatus.Open,
            HyperliquidOrderStatus.filled =>
                OrderStatus.Filled,
            HyperliquidOrderStatus.cancelled or
                HyperliquidOrderStatus.canceled or
                HyperliquidOrderStatus.marginCanceled or
                HyperliquidOrderStatus.vaultWithdrawalCanceled or
                HyperliquidOrderStatus.openInterestCapCanceled or
                HyperliquidOrderStatus.selfTradeCanceled or
                HyperliquidOrderStatus.reduceOnlyCanceled or
                HyperliquidOrderStatus.siblingFilledCanceled or
                HyperliquidOrderStatus.delistedCanceled or
                HyperliquidOrderStatus.liquidatedCanceled or
                HyperliquidOrderStatus.scheduledCancel => 
                OrderStatus.Cancelled,
            HyperliquidOrderStatus.triggered =>
                OrderStatus.Filled,
            HyperliquidOrderStatus.rejected or
                HyperliquidOrderStatus.tickRejected or
                HyperliquidOrderStatus.minTradeNtlRejected or
                HyperliquidOrderStatus.perpMarginRejected or
                HyperliquidOrderStatus.reduceOnlyRejected or
                HyperliquidOrderStatus.badAloPxRejected or
                HyperliquidOrderStatus.iocCancelRejected or
                HyperliquidOrderStatus.badTriggerPxRejected or
                HyperliquidOrderStatus.marketOrderNoLiquidityRejected or
                HyperliquidOrderStatus.positionIncreaseAtOpenInterestCapRejected or
                HyperliquidOrderStatus.positionFlipAtOpenInterestCapRejected or
                HyperliquidOrderStatus.tooAggressiveAtOpenInterestCapRejected or
                HyperliquidOrderStatus.openInterestIncreaseRejected or
                HyperliquidOrderStatus.insufficientSpotBalanceRejected or
                HyperliquidOrderStatus.oracleRejected or
                HyperliquidOrderStatus.perpMaxPositionRejected =>
                OrderStatus.Rejected,
            
            _ => OrderStatus.None
        };
    }

    /// <summary>
    /// Ioc maps to IOC and Alo to GTX; Gtc and any other value become GTC.
    /// </summary>
    internal static TimeInForce ConvertTimeInForce(this HyperliquidTimeInforce exchangeTimeInForce)
    {
        return exchangeTimeInForce switch
        {
            HyperliquidTimeInforce.Ioc => TimeInForce.IOC,
            HyperliquidTimeInforce.Alo => TimeInForce.GTX,

            _ => TimeInForce.GTC
        };
    }

    /// <summary>
    /// Inverse of the method above, so IOC, GTX and GTC round-trip unchanged; any other app
    /// time-in-force value is sent to the exchange as Gtc.
    /// </summary>
    internal static HyperliquidTimeInforce ConvertTimeInForce(TimeInForce timeInForce)
    {
        return timeInForce switch
        {
            TimeInForce.IOC => HyperliquidTimeInforce.Ioc,
            TimeInForce.GTX => HyperliquidTimeInforce.Alo,

            _ => HyperliquidTimeInforce.Gtc
        };
    }
}
