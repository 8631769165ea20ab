/*
 * Translates Gate.io order, interval, symbol, settle-asset and time-in-force values into the app's
 * own enums, and in a few cases back again. Each mapping is a switch with a fallback for values it
 * does not list: None for statuses, OneMinute or Minute1 for intervals, spot, btc and GTC. Order
 * type is the exception: it is worked out from the order's trigger price, price and quantity, and
 * asks TradingSystem.StrategicOrderHandler whether the order id is a stop loss or take profit.
 */
using System;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo;

internal static class GateIoEnumConverters
{
    internal static OrderStatus ConvertOrderStatus(GateIoOrderStatus gateIoStatus)
    {
        return gateIoStatus switch
        {
            GateIoOrderStatus.open => OrderStatus.Open,
            GateIoOrderStatus.cancelled => OrderStatus.Cancelled,
            GateIoOrderStatus.closed or GateIoOrderStatus.finished or GateIoOrderStatus.reduce_out => OrderStatus.Filled,
            _ => OrderStatus.None
        };
    }
    
    internal static OrderStatus ConvertOrderStatus(GateIoTriggerOrderReason gateIoReason)
    {
        return gateIoReason switch
        {
            GateIoTriggerOrderReason.open => OrderStatus.Open,
            GateIoTriggerOrderReason.canceled or GateIoTriggerOrderReason.failed => OrderStatus.Cancelled,
            GateIoTriggerOrderReason.finish => OrderStatus.Filled,
            _ => OrderStatus.None
        };
    }
    
    internal static OrderStatus ConvertOrderStatus(GateIoTriggerOrderFinishType gateIoFinishType)
    {
        return gateIoFinishType switch
        {
            GateIoTriggerOrderFinishType.none => OrderStatus.Open,
            GateIoTriggerOrderFinishType.succeeded => OrderStatus.Filled,
            GateIoTriggerOrderFinishType.cancelled or GateIoTriggerOrderFinishType.failed or GateIoTriggerOrderFinishType.expired => OrderStatus.Cancelled,
            _ => OrderStatus.None
        };
    }
    
    internal static OrderStatus ConvertOrderStatus(GateIoOrderFinishType? gateIoFinishAs)
    {
        // No finish type means the order has not finished, so it is Open.
        if (!gateIoFinishAs.HasValue)
        {
            return OrderStatus.Open;
        }

        return gateIoFinishAs switch
        {
            GateIoOrderFinishType.open or GateIoOrderFinishType.ladv_unfill or GateIoOrderFinishType.ladv_fill => OrderStatus.Open,
            GateIoOrderFinishType.filled => OrderStatus.Filled,
            GateIoOrderFinishType.cancelled or GateIoOrderFinishType.liquidated or GateIoOrderFinishType.liquidate_cancelled => OrderStatus.Cancelled,
            _ => OrderStatus.None
        };
    }

    /// <summary>
    /// Any finish event counts as Filled unless its finish type is exactly cancelled. A null finish
    /// type, or liquidated, therefore gives Filled, unlike the finish-type overload above.
    /// </summary>
    internal static OrderStatus ConvertOrderUpdateEvent(
        GateIoOrderUpdateEventType gateIoStatus,
        GateIoOrderFinishType? gateIoOrderFinishType)
    {
        return gateIoStatus switch
        {
            GateIoOrderUpdateEventType.put or GateIoOrderUpdateEventType.update => OrderStatus.Open,
            GateIoOrderUpdateEventType.finish => gateIoOrderFinishType.HasValue
                                                 && gateIoOrderFinishType == GateIoOrderFinishType.cancelled
                                                     ? OrderStatus.Cancelled
                                                     : OrderStatus.Filled,
            _ => OrderStatus.None
        };
    }

    internal static OrderType ConvertOrderType(GateIoOrderType gateIoType, string orderId, decimal? triggerPrice = null)
    {
        // A positive trigger price marks a conditional order. A limit order becomes StopLimit; any
        // other type becomes StopLoss or StopMarket, depending on the handler's stop-loss check.
        if(triggerPrice.HasValue && triggerPrice > 0)
        {
            if (gateIoType == GateIoOrderType.limit)
            {
                return OrderType.StopLimit;
            }
            if (!TradeApp.TradingSystem.TradingCore.TradingSystem.StrategicOrderHandler.IsOrderStopLoss(orderId, true))
            {
                return OrderType.StopMarket;
            }
            return OrderType.StopLoss;
        }
            
        // With no positive trigger price, a limit order is reported as TakeProfit only when the
        // handler recognises its id. Otherwise it is Limit; market is Market and anything else is
        // Invalid.
        if (gateIoType == GateIoOrderType.limit)
        {
            if (!TradeApp.TradingSystem.TradingCore.TradingSystem.StrategicOrderHandler.IsOrderTakeProfit(orderId, true))
            {
                return OrderType.Limit;
            }
            return OrderType.TakeProfit;
        }

        if (gateIoType == GateIoOrderType.market)
        {
            return OrderType.Market;
        }

        return OrderType.Invalid;
    }
    
    /// <summary>
    /// Infers the type from values alone. A positive price with a positive trigger gives StopLimit;
    /// a positive price alone gives Limit or TakeProfit.
    /// </summary>
    internal static OrderType ConvertOrderType(string orderId, decimal? price, decimal? quantity, decimal? triggerPrice = null)
    {
        if(price.HasValue && price > 0)
        {
            if (triggerPrice.HasValue && triggerPrice > 0)
            {
                return OrderType.StopLimit;
            }

            if (!TradeApp.TradingSystem.TradingCore.TradingSystem.StrategicOrderHandler.IsOrderTakeProfit(orderId, true))
            {
                return OrderType.Limit;
            }
            return OrderType.TakeProfit;
        }

        // With no positive price, a null trigger means a plain Market order. A trigger of 0 does
        // not count as null and goes on to the quantity checks.
        if (!triggerPrice.HasValue)
        {
            return OrderType.Market;
        }
        
        // A quantity of exactly 0 gives StopLoss. For example price null, trigger 100 and quantity
        // 0 gives StopLoss. A null quantity does not equal 0, so it falls through to StopMarket.
        if (quantity == 0)
        {
            return OrderType.StopLoss;
        }
        
        return OrderType.StopMarket;
    }
    
    internal static KlineIntervalType ConvertToKlineIntervalType(GateIoKlineIntervalType intervalType)
    {
        return intervalType switch
        {
            GateIoKlineIntervalType.Minute1 => KlineIntervalType.OneMinute,
            GateIoKlineIntervalType.Minute5 => KlineIntervalType.FiveMinutes,
            GateIoKlineIntervalType.Minute15 => KlineIntervalType.FifteenMinutes,
            GateIoKlineIntervalType.Minute30 => KlineIntervalType.ThirtyMinutes,
            GateIoKlineIntervalType.Hour1 => KlineIntervalType.OneHour,
            GateIoKlineIntervalType.Hour4 => KlineIntervalType.FourHours,
            GateIoKlineIntervalType.Day1 => KlineIntervalType.OneDay,
            GateIoKlineIntervalType.Week1 => KlineIntervalType.OneWeek,
            _ => KlineIntervalType.OneMinute
        };
    }

    /// <summary>
    /// TwoHours maps to Hour1 and OneMonth maps to Day1, so these do not round-trip. TwoHours comes
    /// back from the other overload as OneHour.
    /// </summary>
    internal static GateIoKlineIntervalType ConvertToKlineIntervalType(KlineIntervalType intervalType)
    {
        return intervalType switch
        {
            KlineIntervalType.OneMinute => GateIoKlineIntervalType.Minute1,
            KlineIntervalType.FiveMinutes => GateIoKlineIntervalType.Minute5,
            KlineIntervalType.FifteenMinutes => GateIoKlineIntervalType.Minute15,
            KlineIntervalType.ThirtyMinutes => GateIoKlineIntervalType.Minute30,
            KlineIntervalType.OneHour => GateIoKlineIntervalType.Hour1,
            KlineIntervalType.TwoHours => GateIoKlineIntervalType.Hour1,
            KlineIntervalType.FourHours => GateIoKlineIntervalType.Hour4,
            KlineIntervalType.OneDay => GateIoKlineIntervalType.Day1,
            KlineIntervalType.OneWeek => GateIoKlineIntervalType.Week1,
            KlineIntervalType.OneMonth => GateIoKlineIntervalType.Day1,
            _ => GateIoKlineIntervalType.Minute1
        };
    }

    internal static GateIoSymbolType ConvertToSymbolType(SymbolType symbolType)
    {
        // Every value other than Future maps to spot.
        return symbolType switch
        {
            SymbolType.Spot => GateIoSymbolType.spot,
            SymbolType.Future => GateIoSymbolType.futures,
            _ => GateIoSymbolType.spot
        };
    }

    /// <summary>
    /// The match ignores case, so "BTC" and "usdt" also match. Any other asset falls back to btc.
    /// quoteAsset must not be null, because Equals is called on it.
    /// </summary>
    internal static GateIoFuturesSettleAssetType ConvertToSettleAssetType(string quoteAsset)
    {
        if (quoteAsset.Equals("btc", StringComparison.OrdinalIgnoreCase))
        {
            return GateIoFuturesSettleAssetType.btc;
        }

        if (quoteAsset.Equals("USDT", StringComparison.OrdinalIgnoreCase))
        {
            return GateIoFuturesSettleAssetType.usdt;
        }

        return GateIoFuturesSettleAssetType.btc;
    }

    internal static TimeInForce ConvertTimeInForce(GateIoTimeInForce? gateTimeInForce)
    {
        // A missing value is treated as GTC.
        if (!gateTimeInForce.HasValue)
        {
            return TimeInForce.GTC;
        }

        return gateTimeInForce switch
        {
            GateIoTimeInForce.poc => TimeInForce.GTX,
            GateIoTimeInForce.fok => TimeInForce.FOK,
            GateIoTimeInForce.ioc => TimeInForce.IOC,
            _ => TimeInForce.GTC
        };
    }

    /// <summary>
    /// Anything not listed, GTC included, maps to gtc, so GTC round-trips through both overloads.
    /// </summary>
    internal static GateIoTimeInForce ConvertTimeInForce(TimeInForce timeInForce)
    {
        return timeInForce switch
        {
            TimeInForce.GTX => GateIoTimeInForce.poc,
            TimeInForce.FOK => GateIoTimeInForce.fok,
            TimeInForce.IOC => GateIoTimeInForce.ioc,
            _ => GateIoTimeInForce.gtc
        };
    }
}
