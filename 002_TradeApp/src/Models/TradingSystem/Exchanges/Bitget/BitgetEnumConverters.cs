/*
 * Translates between the app's own symbol, interval, order, status, trade and time-in-force enums
 * and Bitget's enums and request strings. Symbol type conversion feeds both the type-string and
 * margin-coin helpers, so any future not quoted in USDT is treated as a USDC future. Kline
 * intervals are first mapped to the Bitget enum, then rendered as either spot or contract strings.
 * When converting an order type from Bitget, the strategic order handler is consulted before the
 * stop price, so stop-loss and take-profit tags take priority over the raw order type.
 */
using System;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget
{
    internal static class BitgetEnumConverters
    {
        /// <summary>
        /// Spot and any unlisted symbol type map to SPOT. For futures the quote asset is compared
        /// case-insensitively: "usdt" gives USDT_FUTURES, while "USDC" or "BTC" gives USDC_FUTURES.
        /// quoteAsset must be non-null for futures because Equals is called on it.
        /// </summary>
        internal static Enums.BitgetSymbolType ConvertToSymbolType(this SymbolType symbolType, string quoteAsset)
        {
            return symbolType switch
            {
                SymbolType.Spot => Enums.BitgetSymbolType.SPOT,
                SymbolType.Future => quoteAsset.Equals("USDT", StringComparison.OrdinalIgnoreCase)
                    ? Enums.BitgetSymbolType.USDT_FUTURES
                    : Enums.BitgetSymbolType.USDC_FUTURES,
                _ => Enums.BitgetSymbolType.SPOT
            };
        }

        internal static string ConvertToSymbolTypeString(SymbolType symbolType, string quoteAsset)
        {
            // Uses the serialized value from GetEnumMemberValue and falls back to an empty string,
            // never null, when that returns null.
            return ConvertToSymbolType(symbolType, quoteAsset).GetEnumMemberValue() ?? string.Empty;
        }

        internal static string ConvertToMarginCoin(SymbolType symbolType, string quoteAsset)
        {
            // Derived from the symbol type rather than read from quoteAsset directly. Spot symbols
            // also get "USDT", and only a future whose quote asset is not USDT yields "USDC".
            return ConvertToSymbolType(symbolType, quoteAsset) == Enums.BitgetSymbolType.USDC_FUTURES ? "USDC" : "USDT";
        }

        internal static Enums.BitgetKlineIntervalType ConvertToKlineIntervalType(this KlineIntervalType intervalType)
        {
            // Unlisted interval values fall back to OneMinute.
            return intervalType switch
            {
                KlineIntervalType.OneMinute => Enums.BitgetKlineIntervalType.OneMinute,
                KlineIntervalType.FiveMinutes => Enums.BitgetKlineIntervalType.FiveMinutes,
                KlineIntervalType.FifteenMinutes => Enums.BitgetKlineIntervalType.FifteenMinutes,
                KlineIntervalType.ThirtyMinutes => Enums.BitgetKlineIntervalType.ThirtyMinutes,
                KlineIntervalType.OneHour => Enums.BitgetKlineIntervalType.OneHour,
                KlineIntervalType.TwoHours => Enums.BitgetKlineIntervalType.OneHour,
                KlineIntervalType.FourHours => Enums.BitgetKlineIntervalType.FourHours,
                KlineIntervalType.OneDay => Enums.BitgetKlineIntervalType.OneDay,
                KlineIntervalType.OneWeek => Enums.BitgetKlineIntervalType.OneWeek,
                KlineIntervalType.OneMonth => Enums.BitgetKlineIntervalType.OneMonth,
                _ => Enums.BitgetKlineIntervalType.OneMinute
            };
        }

        /// <summary>
        /// isReality only changes the daily and weekly strings: true gives "1day" or "1week", false
        /// gives "1Dutc" or "1Wutc". Unknown values return "1min".
        /// </summary>
        internal static string GetSpotKlineDescription(bool isReality, Enums.BitgetKlineIntervalType intervalType)
        {
            return intervalType switch
            {
                Enums.BitgetKlineIntervalType.OneMinute => "1min",
                Enums.BitgetKlineIntervalType.FiveMinutes => "5min",
                Enums.BitgetKlineIntervalType.FifteenMinutes => "15min",
                Enums.BitgetKlineIntervalType.ThirtyMinutes => "30min",
                Enums.BitgetKlineIntervalType.OneHour => "1h",
                Enums.BitgetKlineIntervalType.FourHours => "4h",
                Enums.BitgetKlineIntervalType.OneDay => isReality ? "1day" : "1Dutc",
                Enums.BitgetKlineIntervalType.OneWeek => isReality ? "1week" : "1Wutc",
                Enums.BitgetKlineIntervalType.OneMonth => "1M",
                _ => "1min"
            };
        }

        /// <summary>
        /// Contract strings differ from the spot ones in suffix and casing. For example, OneMinute
        /// is "1m" here but "1min" for spot, and hours are "1H" and "4H". The fallback here returns
        /// "1min".
        /// </summary>
        internal static string GetContractKlineDescription(this Enums.BitgetKlineIntervalType intervalType)
        {
            return intervalType switch
            {
                Enums.BitgetKlineIntervalType.OneMinute => "1m",
                Enums.BitgetKlineIntervalType.FiveMinutes => "5m",
                Enums.BitgetKlineIntervalType.FifteenMinutes => "15m",
                Enums.BitgetKlineIntervalType.ThirtyMinutes => "30m",
                Enums.BitgetKlineIntervalType.OneHour => "1H",
                Enums.BitgetKlineIntervalType.FourHours => "4H",
                Enums.BitgetKlineIntervalType.OneDay => "1Dutc",
                Enums.BitgetKlineIntervalType.OneWeek => "1Wutc",
                Enums.BitgetKlineIntervalType.OneMonth => "1M",
                _ => "1min"
            };
        }

        /// <summary>
        /// Checks run in priority order. The client ID is tested as a stop-loss, then as a
        /// take-profit, and only after that does a non-zero stop price select StopLimit or
        /// StopMarket. For example, a limit order with a null or zero StopPrice becomes Limit,
        /// while one with StopPrice 25000 becomes StopLimit. Bitget types other than limit and
        /// market give Invalid.
        /// </summary>
        internal static OrderType ConvertOrderType(Enums.BitgetOrderType orderType, Order order)
        {
            if (TradeApp.TradingSystem.TradingCore.TradingSystem.StrategicOrderHandler.IsOrderStopLoss(order.ClientID, true))
                return OrderType.StopLoss;

            if (TradeApp.TradingSystem.TradingCore.TradingSystem.StrategicOrderHandler.IsOrderTakeProfit(order.ClientID, true))
                return OrderType.TakeProfit;

            if (order.StopPrice.HasValue && order.StopPrice != 0)
            {
                return orderType switch
                {
                    Enums.BitgetOrderType.limit => OrderType.StopLimit,
                    Enums.BitgetOrderType.market => OrderType.StopMarket,
                    _ => OrderType.Invalid
                };
            }

            return orderType switch
            {
                Enums.BitgetOrderType.limit => OrderType.Limit,
                Enums.BitgetOrderType.market => OrderType.Market,
                _ => OrderType.Invalid
            };
        }

        /// <summary>
        /// Only Market and Limit have a Bitget equivalent; every other type maps to UNKNOWN.
        /// </summary>
        internal static Enums.BitgetOrderType ConvertOrderType(OrderType orderType)
        {
            return orderType switch
            {
                OrderType.Market => Enums.BitgetOrderType.market,
                OrderType.Limit => Enums.BitgetOrderType.limit,
                _ => Enums.BitgetOrderType.UNKNOWN
            };
        }

        internal static Enums.BitgetOrderSide ConvertOrderSide(OrderSide side)
        {
            // Any side other than Buy is sent as sell.
            return side == OrderSide.Buy ? Enums.BitgetOrderSide.buy : Enums.BitgetOrderSide.sell;
        }

        internal static OrderSide ConvertOrderSide(Enums.BitgetOrderSide side)
        {
            // Any Bitget side other than buy becomes Sell.
            return side == Enums.BitgetOrderSide.buy ? OrderSide.Buy : OrderSide.Sell;
        }

        internal static OrderStatus ConvertOrderStatus(Enums.BitgetOrderStatus bitgetStatus)
        {
            // Both spellings, cancelled and canceled, map to Cancelled, and partially filled
            // orders still count as Open. Statuses not listed here yield None.
            return bitgetStatus switch
            {
                Enums.BitgetOrderStatus.live or 
                    Enums.BitgetOrderStatus.partially_filled or 
                    Enums.BitgetOrderStatus.executing => OrderStatus.Open,
                Enums.BitgetOrderStatus.filled or 
                    Enums.BitgetOrderStatus.executed => OrderStatus.Filled,
                Enums.BitgetOrderStatus.cancelled or 
                    Enums.BitgetOrderStatus.canceled => OrderStatus.Cancelled,
                Enums.BitgetOrderStatus.fail_execute => OrderStatus.Rejected,
                _ => OrderStatus.None
            };
        }

        /// <summary>
        /// A null trade type and any type not listed below both count as Normal. Burst and reduce
        /// types are treated as liquidations, and the two system ADL types as ADL.
        /// </summary>
        internal static TradeStateEnum ConvertToTradeState(Enums.BitgetTradeType? tradeType)
        {
            if (tradeType == null)
                return TradeStateEnum.Normal;

            return tradeType switch
            {
                Enums.BitgetTradeType.burst_sell_single or 
                    Enums.BitgetTradeType.burst_buy_single or 
                    Enums.BitgetTradeType.reduce_sell_single or 
                    Enums.BitgetTradeType.reduce_buy_single => TradeStateEnum.Liquidation,

                Enums.BitgetTradeType.dte_sys_adl_buy_in_single_side_mode or
                    Enums.BitgetTradeType.dte_sys_adl_sell_in_single_side_mode => TradeStateEnum.ADL,
                _ => TradeStateEnum.Normal
            };
        }

        internal static TradeApp.Models.TradingSystem.Enums.TimeInForce ConvertTimeInForce(Enums.BitgetTimeInForce bybitTimeInForce)
        {
            // post_only corresponds to GTX, and everything else, including gtc, becomes GTC. The
            // overload below applies the same pairs in reverse.
            return bybitTimeInForce switch
            {
                Enums.BitgetTimeInForce.post_only => TradeApp.Models.TradingSystem.Enums.TimeInForce.GTX,
                Enums.BitgetTimeInForce.fok => TradeApp.Models.TradingSystem.Enums.TimeInForce.FOK,
                Enums.BitgetTimeInForce.ioc => TradeApp.Models.TradingSystem.Enums.TimeInForce.IOC,
                _ => TradeApp.Models.TradingSystem.Enums.TimeInForce.GTC
            };
        }

        internal static Enums.BitgetTimeInForce ConvertTimeInForce(TradeApp.Models.TradingSystem.Enums.TimeInForce timeInForce)
        {
            return timeInForce switch
            {
                TradeApp.Models.TradingSystem.Enums.TimeInForce.GTX => Enums.BitgetTimeInForce.post_only,
                TradeApp.Models.TradingSystem.Enums.TimeInForce.FOK => Enums.BitgetTimeInForce.fok,
                TradeApp.Models.TradingSystem.Enums.TimeInForce.IOC => Enums.BitgetTimeInForce.ioc,
                _ => Enums.BitgetTimeInForce.gtc
            };
        }
    }
}
