/*
 * Translates between the Aster exchange's enums and the app's shared enums for kline intervals,
 * order status, order type, order side and time in force, in both directions where needed. Several
 * mappings are many-to-one, so a round trip can lose detail. The overloads that take a quantity or
 * an order id use that extra value to tell apart app types that share one Aster code. Values with
 * no mapping either fall to a default (GTC, Invalid) or are logged as an enum mapping exception
 * and returned as None or UNKNOWN.
 */
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster
{
    internal static class AsterEnumConverters
    {
        /// <summary>
        /// Plain numeric cast with no check, so it is correct only while both interval enums keep
        /// the same underlying value for each member; an unmatched value passes through as an
        /// undefined member instead of failing.
        /// </summary>
        internal static KlineIntervalType ConvertToKlineIntervalType(AsterKlineIntervalType intervalType)
        {
            return (KlineIntervalType)intervalType;
        }
        /// <summary>
        /// Reverse cast, which depends on the same matching underlying values.
        /// </summary>
        internal static AsterKlineIntervalType ConvertToKlineIntervalType(KlineIntervalType intervalType)
        {
            return (AsterKlineIntervalType)intervalType;
        }
        /// <summary>
        /// Collapses Aster's statuses into four app states: working and trigger-pending orders
        /// count as open, triggered ones as filled, and the ended-without-fill cases, including the
        /// insurance and ADL statuses, as cancelled.
        /// </summary>
        internal static OrderStatus ConvertOrderStatus(this AsterOrderStatus asterStatus)
        {
            switch (asterStatus)
            {
                case AsterOrderStatus.NEW:
                case AsterOrderStatus.PARTIALLY_FILLED:
                case AsterOrderStatus.TRIGGERING:
                    return OrderStatus.Open;
                case AsterOrderStatus.FILLED:
                case AsterOrderStatus.TRIGGERED:
                    return OrderStatus.Filled;
                case AsterOrderStatus.CANCELED:
                case AsterOrderStatus.PENDING_CANCEL:
                case AsterOrderStatus.EXPIRED:
                case AsterOrderStatus.NEW_INSURANCE:
                case AsterOrderStatus.NEW_ADL:
                    return OrderStatus.Cancelled;
                case AsterOrderStatus.REJECTED:
                    return OrderStatus.Rejected;
                default:
                    // Unknown statuses are logged with the enum name and value, and None is
                    // returned instead of throwing, so callers have to handle None.
                    ProgramCore.LogManager.Logging(AppNotification.EnumMappingException, new object[] { "AsterOrderStatus", asterStatus }, null);
                    return OrderStatus.None;
            }
        }

        /// <summary>
        /// Liquidation orders are reported as plain market orders, and TAKE_PROFIT gets no app
        /// counterpart, giving Invalid like any unlisted value; in this overload STOP_MARKET maps
        /// to StopLoss.
        /// </summary>
        internal static Braroro.Enums.OrderType ConvertOrderType(AsterFuturesOrderType asterType)
        {
            return asterType switch
            {
                AsterFuturesOrderType.LIMIT => Braroro.Enums.OrderType.Limit,
                AsterFuturesOrderType.MARKET => Braroro.Enums.OrderType.Market,
                AsterFuturesOrderType.LIQUIDATION => Braroro.Enums.OrderType.Market,
                AsterFuturesOrderType.STOP_MARKET => Braroro.Enums.OrderType.StopLoss,
                AsterFuturesOrderType.TAKE_PROFIT_MARKET => Braroro.Enums.OrderType.TakeProfit,
                AsterFuturesOrderType.TRAILING_STOP_MARKET => Braroro.Enums.OrderType.StopMarket,
                AsterFuturesOrderType.STOP => Braroro.Enums.OrderType.StopLimit,
                AsterFuturesOrderType.TAKE_PROFIT => Braroro.Enums.OrderType.Invalid,
                _ => Braroro.Enums.OrderType.Invalid,
            };
        }

        /// <summary>
        /// StopMarket and StopLoss are both sent to futures as STOP_MARKET, so the quantity
        /// separates them on the way back: 0 or less gives StopLoss and anything above gives
        /// StopMarket, e.g. 0 → StopLoss, 0.5 → StopMarket. Every other type uses the plain
        /// mapping.
        /// </summary>
        internal static Braroro.Enums.OrderType ConvertOrderType(
            this AsterFuturesOrderType asterType,
            decimal orderQuantity)
        {
            if (asterType == AsterFuturesOrderType.STOP_MARKET)
            {
                return orderQuantity <= 0
                    ? Braroro.Enums.OrderType.StopLoss
                    : Braroro.Enums.OrderType.StopMarket;
            }

            return ConvertOrderType(asterType);
        }

        /// <summary>
        /// Spot differs from futures here: TAKE_PROFIT becomes TakeProfit, while TAKE_PROFIT_MARKET
        /// becomes Invalid.
        /// </summary>
        internal static Braroro.Enums.OrderType ConvertOrderType(AsterSpotOrderType asterType)
        {
            return asterType switch
            {
                AsterSpotOrderType.MARKET => Braroro.Enums.OrderType.Market,
                AsterSpotOrderType.LIMIT => Braroro.Enums.OrderType.Limit,
                AsterSpotOrderType.STOP_MARKET => Braroro.Enums.OrderType.StopLoss,
                AsterSpotOrderType.TAKE_PROFIT_MARKET => Braroro.Enums.OrderType.Invalid,
                AsterSpotOrderType.STOP => Braroro.Enums.OrderType.StopLimit,
                AsterSpotOrderType.TAKE_PROFIT => Braroro.Enums.OrderType.TakeProfit,
                _ => Braroro.Enums.OrderType.Invalid,
            };
        }

        /// <summary>
        /// StopLimit and StopLoss are both sent to spot as STOP, so the strategic-order handler
        /// decides the type on the way back: an order id it reports as strategic gives StopLoss,
        /// and any other id gives StopLimit.
        /// </summary>
        internal static Braroro.Enums.OrderType ConvertOrderType(this AsterSpotOrderType asterType, string orderId)
        {
            if (asterType == AsterSpotOrderType.STOP)
            {
                return TradeApp.TradingSystem.TradingCore.TradingSystem.StrategicOrderHandler.IsStrategicOrder(orderId, true) is false
                    ? Braroro.Enums.OrderType.StopLimit
                    : Braroro.Enums.OrderType.StopLoss;
            }

            return ConvertOrderType(asterType);
        }

        /// <summary>
        /// Any side other than Buy becomes SELL.
        /// </summary>
        internal static AsterOrderSide ConvertOrderSide(Braroro.Enums.OrderSide side)
        {
            return side == Braroro.Enums.OrderSide.Buy ? AsterOrderSide.BUY : AsterOrderSide.SELL;
        }

        internal static Braroro.Enums.OrderSide ConvertOrderSide(this AsterOrderSide side)
        {
            return side == AsterOrderSide.BUY ? Braroro.Enums.OrderSide.Buy : Braroro.Enums.OrderSide.Sell;
        }

        /// <summary>
        /// StopMarket and StopLoss share STOP_MARKET, while Invalid, AppStopLoss, AppTakeProfit and
        /// unlisted values break out of the switch into the logged UNKNOWN path below.
        /// </summary>
        internal static AsterFuturesOrderType ConvertOrderTypeToFutures(Braroro.Enums.OrderType orderType)
        {
            switch (orderType)
            {
                case Braroro.Enums.OrderType.Invalid:
                    break;
                case Braroro.Enums.OrderType.Market:
                    return AsterFuturesOrderType.MARKET;
                case Braroro.Enums.OrderType.Limit:
                    return AsterFuturesOrderType.LIMIT;
                case Braroro.Enums.OrderType.StopLimit:
                    return AsterFuturesOrderType.STOP;
                case Braroro.Enums.OrderType.StopMarket:
                case Braroro.Enums.OrderType.StopLoss:
                    return AsterFuturesOrderType.STOP_MARKET;
                case Braroro.Enums.OrderType.TakeProfit:
                    return AsterFuturesOrderType.TAKE_PROFIT_MARKET;
                case Braroro.Enums.OrderType.AppStopLoss:
                    break;
                case Braroro.Enums.OrderType.AppTakeProfit:
                    break;
                default:
                    break;
            }

            ProgramCore.LogManager.Logging(AppNotification.EnumMappingException, new object[] { "OrderType", orderType }, null);
            return AsterFuturesOrderType.UNKNOWN;
        }

        /// <summary>
        /// Spot has no mapping for StopMarket here, so it joins Invalid and the app-side stop and
        /// take-profit types in the logged UNKNOWN path; StopLimit and StopLoss share STOP.
        /// </summary>
        internal static AsterSpotOrderType ConvertOrderTypeToSpot(Braroro.Enums.OrderType orderType)
        {
            switch (orderType)
            {
                case Braroro.Enums.OrderType.Invalid:
                    break;
                case Braroro.Enums.OrderType.Market:
                    return AsterSpotOrderType.MARKET;
                case Braroro.Enums.OrderType.Limit:
                    return AsterSpotOrderType.LIMIT;
                case Braroro.Enums.OrderType.StopLimit:
                case Braroro.Enums.OrderType.StopLoss:
                    return AsterSpotOrderType.STOP;
                case Braroro.Enums.OrderType.StopMarket:
                    break;
                case Braroro.Enums.OrderType.TakeProfit:
                    return AsterSpotOrderType.TAKE_PROFIT;
                case Braroro.Enums.OrderType.AppStopLoss:
                    break;
                case Braroro.Enums.OrderType.AppTakeProfit:
                    break;
                default:
                    break;
            }

            ProgramCore.LogManager.Logging(AppNotification.EnumMappingException, new object[] { "OrderType", orderType }, null);
            return AsterSpotOrderType.UNKNOWN;
        }

        /// <summary>
        /// Any value other than FOK, GTX or IOC, GTC included, becomes GTC, and nothing is logged.
        /// </summary>
        internal static TradingSystem.Enums.TimeInForce ConvertTimeInForce(this AsterTimeInForce exchangeTimeInForce)
        {
            return exchangeTimeInForce switch
            {
                AsterTimeInForce.FOK => TradingSystem.Enums.TimeInForce.FOK,
                AsterTimeInForce.GTX => TradingSystem.Enums.TimeInForce.GTX,
                AsterTimeInForce.IOC => TradingSystem.Enums.TimeInForce.IOC,
                _ => TradingSystem.Enums.TimeInForce.GTC
            };
        }

        /// <summary>
        /// Unmatched values are sent as GTC, the same default as the other direction.
        /// </summary>
        internal static AsterTimeInForce ConvertTimeInForce(TradingSystem.Enums.TimeInForce timeInForce)
        {
            return timeInForce switch
            {
                TradingSystem.Enums.TimeInForce.GTX => AsterTimeInForce.GTX,
                TradingSystem.Enums.TimeInForce.FOK => AsterTimeInForce.FOK,
                TradingSystem.Enums.TimeInForce.IOC => AsterTimeInForce.IOC,
                _ => AsterTimeInForce.GTC,
            };
        }
    }
}
