/*
 * Translates between Binance's exchange-specific enums and the app's own order status, order type,
 * kline interval, side, reject reason and time-in-force enums. Most conversions are switch
 * mappings that fall back to a default value instead of throwing; ConvertOrderStatus is the only
 * one that logs an unmapped value. When sending, several app types collapse onto one Binance type:
 * StopLoss and StopMarket both become STOP_MARKET on futures, and StopLoss and StopLimit both
 * become STOP_LOSS_LIMIT on spot. The reverse overloads therefore take an extra quantity,
 * good-till time or order id to recover the app type.
 */
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance;

internal static class BinanceEnumConverters
{

    #region Order Status

    /// <summary>
    /// Groups Binance's many states into four app states: working orders, including TRIGGERING, are
    /// Open; completed ones are Filled; every cancel, expire, insurance and ADL state is Cancelled;
    /// and REJECTED is Rejected.
    /// </summary>
    internal static OrderStatus ConvertOrderStatus(BinanceOrderStatus binanceStatus)
    {
        switch (binanceStatus)
        {
            case BinanceOrderStatus.NEW:
            case BinanceOrderStatus.PARTIALLY_FILLED:
            case BinanceOrderStatus.TRIGGERING:
                return OrderStatus.Open;
            case BinanceOrderStatus.FILLED:
            case BinanceOrderStatus.TRIGGERED:
            case BinanceOrderStatus.FINISHED:
                return OrderStatus.Filled;
            case BinanceOrderStatus.CANCELED:
            case BinanceOrderStatus.PENDING_CANCEL:
            case BinanceOrderStatus.EXPIRED:
            case BinanceOrderStatus.EXPIRED_IN_MATCH:
            case BinanceOrderStatus.NEW_INSURANCE:
            case BinanceOrderStatus.NEW_ADL:
                return OrderStatus.Cancelled;
            case BinanceOrderStatus.REJECTED:
                return OrderStatus.Rejected;
            // An unlisted value is logged with the enum name and raw value, then reported as None
            // rather than thrown, so callers must be ready for None.
            default:
                LogManager.Logging(AppNotification.EnumMappingException, new object[] { nameof(BinanceOrderStatus), binanceStatus }, null);
                return OrderStatus.None;
        }
    }

    #endregion


    #region Order Type

    /// <summary>
    /// Plain futures mapping without extra context: LIQUIDATION counts as a market order, and
    /// TAKE_PROFIT or any unknown value yields Invalid.
    /// </summary>
    internal static OrderType ConvertOrderType(BinanceFuturesOrderType binanceType)
    {
        return binanceType switch
        {
            BinanceFuturesOrderType.LIMIT => OrderType.Limit,
            BinanceFuturesOrderType.MARKET or
                BinanceFuturesOrderType.LIQUIDATION => OrderType.Market,
            BinanceFuturesOrderType.STOP_MARKET           => OrderType.StopLoss,
            BinanceFuturesOrderType.TAKE_PROFIT_MARKET    => OrderType.TakeProfit,
            BinanceFuturesOrderType.TRAILING_STOP_MARKET => OrderType.StopMarket,
            BinanceFuturesOrderType.STOP => OrderType.StopLimit,
            BinanceFuturesOrderType.TAKE_PROFIT => OrderType.Invalid,
            _ => OrderType.Invalid
        };
    }

    /// <summary>
    /// STOP_MARKET is ambiguous because ConvertOrderTypeToFutures sends both StopMarket and
    /// StopLoss as STOP_MARKET, so the quantity decides: quantity 0.5 gives StopMarket, while
    /// quantity 0 gives StopLoss.
    /// </summary>
    internal static OrderType ConvertOrderType(BinanceFuturesOrderType binanceType, decimal quantity, DateTime? goodTillTime)
    {
        if (binanceType == BinanceFuturesOrderType.STOP_MARKET)
        {
            return quantity > 0 ? OrderType.StopMarket : OrderType.StopLoss;
        }
        else
        {
            // Any other type that carries a good-till time is reported as LimitGTD, which mirrors
            // LimitGTD being sent as LIMIT; without a time, the plain mapping applies.
            return goodTillTime is not null ? OrderType.LimitGTD : ConvertOrderType(binanceType);
        }
    }


    /// <summary>
    /// <para>
    /// Converts Binance Spot Order Type to <see cref="OrderType"/>.
    /// </para>
    /// </summary>
    internal static OrderType ConvertOrderType(BinanceSpotOrderType binanceType)
    {
        return binanceType switch
        {
            BinanceSpotOrderType.LIMIT => OrderType.Limit,
            BinanceSpotOrderType.LIMIT_MAKER => OrderType.Limit,
            BinanceSpotOrderType.MARKET => OrderType.Market,
            BinanceSpotOrderType.STOP_LOSS => OrderType.StopLoss,
            BinanceSpotOrderType.STOP_LOSS_LIMIT => OrderType.StopLimit,
            BinanceSpotOrderType.TAKE_PROFIT_LIMIT => OrderType.TakeProfit,
            BinanceSpotOrderType.TAKE_PROFIT => OrderType.Invalid,
            _ => OrderType.Invalid
        };
    }

    /// <summary>
    /// STOP_LOSS_LIMIT is shared by StopLoss and StopLimit on the way out, so the order id is used
    /// to tell them apart.
    /// </summary>
    internal static OrderType ConvertOrderType(BinanceSpotOrderType binanceType, string orderId)
    {
        if (binanceType == BinanceSpotOrderType.STOP_LOSS_LIMIT)
        {
            // Ids the strategic order handler recognizes come back as StopLoss; every other
            // STOP_LOSS_LIMIT order is StopLimit.
            if (TradeApp.TradingSystem.TradingCore.TradingSystem.StrategicOrderHandler.IsStrategicOrder(orderId, true))
                return OrderType.StopLoss;
            else
                return OrderType.StopLimit;
        }
        else
            return ConvertOrderType(binanceType);
    }

    /// <summary>
    /// <para>
    /// Converts <see cref="OrderType"/> to Binance Futures order type.
    /// </para>
    /// </summary>
    internal static BinanceFuturesOrderType ConvertOrderTypeToFutures(OrderType orderType)
    {
        // LimitGTD goes out as a plain LIMIT, so its expiry has to travel separately; Invalid and
        // other unlisted types become UNKNOWN.
        return orderType switch
        {
            OrderType.Market => BinanceFuturesOrderType.MARKET,
            OrderType.Limit or
            OrderType.LimitGTD => BinanceFuturesOrderType.LIMIT,
            OrderType.StopLimit => BinanceFuturesOrderType.STOP,
            OrderType.StopMarket or 
            OrderType.StopLoss => BinanceFuturesOrderType.STOP_MARKET,
            OrderType.TakeProfit => BinanceFuturesOrderType.TAKE_PROFIT_MARKET,
            _ => BinanceFuturesOrderType.UNKNOWN
        };
    }


    /// <summary>
    /// StopLoss and StopLimit both become STOP_LOSS_LIMIT; StopMarket is not listed, so it falls to
    /// UNKNOWN like any other unmapped value.
    /// </summary>
    internal static BinanceSpotOrderType ConvertOrderTypeToSpot(OrderType orderType)
    {
        return orderType switch
        {
            OrderType.Market => BinanceSpotOrderType.MARKET,
            OrderType.Limit or
            OrderType.LimitGTD => BinanceSpotOrderType.LIMIT,
            OrderType.StopLimit or
            OrderType.StopLoss => BinanceSpotOrderType.STOP_LOSS_LIMIT,
            OrderType.TakeProfit => BinanceSpotOrderType.TAKE_PROFIT_LIMIT,
            _ => BinanceSpotOrderType.UNKNOWN
        };
    }

    #endregion


    #region Kline Interval

    /// <summary>
    /// Both kline conversions cast by underlying numeric value, so the two enums must keep the same
    /// number for each interval; a value with no counterpart passes through unchecked.
    /// </summary>
    internal static KlineIntervalType ConvertToKlineIntervalType(BinanceKlineIntervalType intervalType)
    {
        return (KlineIntervalType)intervalType;
    }

    internal static BinanceKlineIntervalType ConvertToKlineIntervalType(KlineIntervalType intervalType)
    {
        return (BinanceKlineIntervalType)intervalType;
    }
 
    #endregion


    #region Order Side
    /// <summary>
    /// Only Buy maps to BUY; Sell and any other value, even an undefined one, become SELL, and the
    /// reverse method below applies the same rule.
    /// </summary>
    internal static BinanceOrderSide ConvertOrderSide(OrderSide side)
    {
        switch (side)
        {
            case OrderSide.Buy:
                return BinanceOrderSide.BUY;
            default:
                return BinanceOrderSide.SELL;
        }
    }

    internal static OrderSide ConvertOrderSide(BinanceOrderSide side)
    {
        switch (side)
        {
            case BinanceOrderSide.BUY:
                return OrderSide.Buy;
            default:
                return OrderSide.Sell;
        }
    }
    #endregion


    #region Order Reject Reason

    /// <summary>
    /// Only INSUFFICIENT_BALANCE is recognized; a null reason or any other value is reported as
    /// Unknown.
    /// </summary>
    internal static OrderRejectReason ConvertToRejectReason(BinanceSpotOrderRejectReason? cancelType)
    {
        if (cancelType is null) return OrderRejectReason.Unknown;

        return cancelType switch
        {
            BinanceSpotOrderRejectReason.INSUFFICIENT_BALANCE => OrderRejectReason.InsufficientBalance,
            _ => OrderRejectReason.Unknown
        };
    }

    /// <summary>
    /// Futures reject reasons arrive as text and are matched exactly and case-sensitively, so only
    /// that literal message becomes InsufficientBalance.
    /// </summary>
    internal static OrderRejectReason ConvertToRejectReason(string? cancelType)
    {
        if (cancelType is null) return OrderRejectReason.Unknown;

        return cancelType switch
        {
            "margin not enough" => OrderRejectReason.InsufficientBalance,
            _ => OrderRejectReason.Unknown
        };
    }

    #endregion


    #region Time In Force

    /// <summary>
    /// FOK, GTX and IOC map one to one; GTC and any other value default to GTC, and
    /// ConvertTimeInForce applies the same fallback in the other direction.
    /// </summary>
    internal static TradeApp.Models.TradingSystem.Enums.TimeInForce ConvertToTimeInForce(BinanceTimeInForce exchangeTimeInForce)
    {
        return exchangeTimeInForce switch
        {
            BinanceTimeInForce.FOK => TradeApp.Models.TradingSystem.Enums.TimeInForce.FOK,
            BinanceTimeInForce.GTX => TradeApp.Models.TradingSystem.Enums.TimeInForce.GTX,
            BinanceTimeInForce.IOC => TradeApp.Models.TradingSystem.Enums.TimeInForce.IOC,
            _ => TradeApp.Models.TradingSystem.Enums.TimeInForce.GTC
        };
    }

    internal static BinanceTimeInForce ConvertTimeInForce(TradeApp.Models.TradingSystem.Enums.TimeInForce timeInForce)
    {
        return timeInForce switch
        {
            TradeApp.Models.TradingSystem.Enums.TimeInForce.GTX => BinanceTimeInForce.GTX,
            TradeApp.Models.TradingSystem.Enums.TimeInForce.FOK => BinanceTimeInForce.FOK,
            TradeApp.Models.TradingSystem.Enums.TimeInForce.IOC => BinanceTimeInForce.IOC,
            _ => BinanceTimeInForce.GTC
        };
    }
    #endregion

}
