/*
 * Translates between the app's trading enums and Kucoin's enums in both directions, and also
 * covers order status, order type, time in force, kline intervals and reject-reason text. Each
 * method is a stateless switch with a catch-all default arm, so an unlisted or undefined value
 * falls to a fixed result instead of throwing. ConvertOrderType is the only method that looks
 * beyond its arguments: it asks the strategic order handler about the order's client ID before it
 * reads the Kucoin type. Overloads come in pairs, either for the two directions of a conversion or
 * for status sources that carry different detail.
 */
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin;

internal static class KucoinEnumConverters
{
    /// <summary>
    /// Only buy maps to Buy; every other value, including an undefined cast, becomes Sell.
    /// </summary>
    internal static OrderSide ConvertOrderSide(this KucoinOrderSide side)
    {
        return side switch
        {
            KucoinOrderSide.buy => OrderSide.Buy,
            _ => OrderSide.Sell
        };
    }
    
    /// <summary>
    /// Reverse direction: any side that is not Buy maps to sell.
    /// </summary>
    internal static KucoinOrderSide ConvertOrderSide(OrderSide side)
    {
        return side switch
        {
            OrderSide.Buy => KucoinOrderSide.buy,
            _ => KucoinOrderSide.sell
        };
    }
    
    /// <summary>
    /// Chooses the price direction that triggers a futures stop order. For a stop-loss, a buy
    /// triggers up and a sell triggers down. For a take-profit this is reversed, so TakeProfit with
    /// Sell gives up. Any other order type falls back to the stop-loss mapping.
    /// </summary>
    internal static KucoinFuturesStopOrderSide ConvertStopOrderSide(OrderSide side, OrderType orderType)
    {
        return orderType switch
        {
            OrderType.StopLoss => side switch
            {
                OrderSide.Buy => KucoinFuturesStopOrderSide.up,
                _ => KucoinFuturesStopOrderSide.down
            },
            OrderType.TakeProfit => side switch
            {
                OrderSide.Buy => KucoinFuturesStopOrderSide.down,
                _ => KucoinFuturesStopOrderSide.up
            },
            _ => side switch
            {
                OrderSide.Buy => KucoinFuturesStopOrderSide.up,
                _ => KucoinFuturesStopOrderSide.down
            }
        };
    }

    /// <summary>
    /// Only Isolated maps to ISOLATED; every other mode, including unlisted ones, falls to CROSS.
    /// </summary>
    internal static KucoinMarginMode ConvertMarginMode(MarginMode marginMode)
    {
        return marginMode switch
        {
            MarginMode.Isolated => KucoinMarginMode.ISOLATED,
            _ => KucoinMarginMode.CROSS
        };
    }
    
    /// <summary>
    /// The execution type takes precedence over the status. For example, status done with execution
    /// type canceled yields Cancelled rather than Filled. Only unlisted execution types fall
    /// through to the status-only overload.
    /// </summary>
    internal static OrderStatus ConvertOrderStatus(KucoinOrderStatus status, KucoinExecutionType executionType)
    {
        return executionType switch
        {
            KucoinExecutionType.canceled => OrderStatus.Cancelled,
            KucoinExecutionType.filled => OrderStatus.Filled,
            KucoinExecutionType.match => OrderStatus.Open,
            _ => ConvertOrderStatus(status)
        };
    }
    
    /// <summary>
    /// done always maps to Filled, whatever caused the order to finish; unlisted statuses give
    /// None.
    /// </summary>
    internal static OrderStatus ConvertOrderStatus(KucoinOrderStatus status)
    {
        return status switch
        {
            KucoinOrderStatus.@new or KucoinOrderStatus.open or KucoinOrderStatus.match => OrderStatus.Open,
            KucoinOrderStatus.done => OrderStatus.Filled,
            _ => OrderStatus.None
        };
    }

    /// <summary>
    /// A non-blank error overrides the status, so an open stop order with an error text is reported
    /// as Rejected. Both spellings of triggered count as Filled.
    /// </summary>
    internal static OrderStatus ConvertStopOrderStatus(KucoinStopExecutionType status, string? error = null)
    {
        if (!string.IsNullOrWhiteSpace(error))
            return OrderStatus.Rejected;
        
        return status switch
        {
            KucoinStopExecutionType.open => OrderStatus.Open,
            KucoinStopExecutionType.triggered or KucoinStopExecutionType.TRIGGERED => OrderStatus.Filled,
            KucoinStopExecutionType.cancel => OrderStatus.Cancelled,
            _ => OrderStatus.None
        };
    }
    
    /// <summary>
    /// Only NEW and TRIGGERED are recognised; every other status yields None.
    /// </summary>
    internal static OrderStatus ConvertStopOrderStatus(KucoinStopOrderStatus status)
    {
        return status switch
        {
            KucoinStopOrderStatus.NEW => OrderStatus.Open,
            KucoinStopOrderStatus.TRIGGERED => OrderStatus.Filled,
            _ => OrderStatus.None
        };
    }
    
    /// <summary>
    /// The strategic handler's client-ID checks run first, so an order registered there as
    /// stop-loss or take-profit keeps that type whatever Kucoin reports. Otherwise, for limit and
    /// market a StopPrice turns the result into the stop variant, and for stop the presence of
    /// Price picks StopLimit over StopMarket. For example, stop with Price 100 gives StopLimit.
    /// Unlisted types give Invalid.
    /// </summary>
    internal static OrderType ConvertOrderType(KucoinOrderType orderType, Order order)
    {
        if (TradingCore.TradingSystem.StrategicOrderHandler.IsOrderStopLoss(order.ClientID, true))
            return OrderType.StopLoss;
        if (TradingCore.TradingSystem.StrategicOrderHandler.IsOrderTakeProfit(order.ClientID, true))
            return OrderType.TakeProfit;
        
        return orderType switch
        {
            KucoinOrderType.limit when !order.StopPrice.HasValue => OrderType.Limit,
            KucoinOrderType.limit => OrderType.StopLimit,
            KucoinOrderType.market when !order.StopPrice.HasValue => OrderType.Market,
            KucoinOrderType.market => OrderType.StopMarket,
            KucoinOrderType.stop when !order.Price.HasValue => OrderType.StopMarket,
            KucoinOrderType.stop => OrderType.StopLimit,
            _ => OrderType.Invalid
        };
    }

    /// <summary>
    /// OneMonth has no arm here, so it and any other unlisted interval map to OneMinute.
    /// </summary>
    internal static KucoinKlineIntervalType ConvertToKlineIntervalType(KlineIntervalType intervalType)
    {
        return intervalType switch
        {
            KlineIntervalType.OneMinute => KucoinKlineIntervalType.OneMinute,
            KlineIntervalType.FiveMinutes => KucoinKlineIntervalType.FiveMinutes,
            KlineIntervalType.FifteenMinutes => KucoinKlineIntervalType.FifteenMinutes,
            KlineIntervalType.ThirtyMinutes => KucoinKlineIntervalType.ThirtyMinutes,
            KlineIntervalType.OneHour => KucoinKlineIntervalType.OneHour,
            KlineIntervalType.TwoHours => KucoinKlineIntervalType.TwoHours,
            KlineIntervalType.FourHours => KucoinKlineIntervalType.FourHours,
            KlineIntervalType.OneDay => KucoinKlineIntervalType.OneDay,
            KlineIntervalType.OneWeek => KucoinKlineIntervalType.OneWeek,
            _ => KucoinKlineIntervalType.OneMinute
        };
    }
        
    /// <summary>
    /// Builds the spot interval text code. Unlisted intervals default to "1min".
    /// </summary>
    internal static string GetSpotKlineDescription(KlineIntervalType intervalType)
    {
        return intervalType switch
        {
            KlineIntervalType.OneMinute => "1min",
            KlineIntervalType.FiveMinutes => "5min",
            KlineIntervalType.FifteenMinutes => "15min",
            KlineIntervalType.ThirtyMinutes => "30min",
            KlineIntervalType.OneHour => "1hour",
            KlineIntervalType.TwoHours => "2hour",
            KlineIntervalType.FourHours => "4hour",
            KlineIntervalType.OneDay => "1day",
            KlineIntervalType.OneWeek => "1week",
            KlineIntervalType.OneMonth => "1month",
            _ => "1min"
        };
    }
    
    /// <summary>
    /// Only an exact, case-insensitive match of the whole message gives InsufficientBalance. Null
    /// or blank input and any other text, including the same words with extra spaces around them,
    /// give Unknown.
    /// </summary>
    internal static OrderRejectReason ConvertToRejectReason(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
            return OrderRejectReason.Unknown;
        
        if (error.Equals("Insufficient balance.", StringComparison.OrdinalIgnoreCase))
            return OrderRejectReason.InsufficientBalance;

        return OrderRejectReason.Unknown;
    }
    
    /// <summary>
    /// Post-only is expressed only as GTX, and only when paired with GTC. A post-only order with
    /// IOC or FOK keeps IOC or FOK.
    /// </summary>
    internal static TimeInForce ConvertTimeInForce(KucoinTimeInForce exchangeTimeInForce, bool isPostOnly)
    {
        if (isPostOnly && exchangeTimeInForce == KucoinTimeInForce.GTC)
            return TimeInForce.GTX;
        
        return exchangeTimeInForce switch
        {
            KucoinTimeInForce.IOC => TimeInForce.IOC,
            KucoinTimeInForce.FOK => TimeInForce.FOK,
            _ => TimeInForce.GTC
        };
    }
    
    /// <summary>
    /// GTX maps back to GTC, so the returned value does not carry post-only. A round trip depends
    /// on the separate flag that the other overload takes.
    /// </summary>
    internal static KucoinTimeInForce ConvertTimeInForce(TimeInForce timeInForce)
    {
        return timeInForce switch
        {
            TimeInForce.GTX => KucoinTimeInForce.GTC,
            TimeInForce.FOK => KucoinTimeInForce.FOK,
            TimeInForce.IOC => KucoinTimeInForce.IOC,
            _ => KucoinTimeInForce.GTC
        };
    }
}
