/*
 * Translates BinanceAlpha-specific kline interval and order side enums to and from the shared
 * Braroro enums.
 */
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Enums;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha
{
    internal static class BinanceAlphaEnumConverters
    {
        #region KlineIntervalType

        /// <summary>
        /// This is a plain numeric cast in both directions, so it relies on the two interval enums
        /// sharing the same underlying values. An unmatched value passes through unchecked rather
        /// than being rejected.
        /// </summary>
        internal static KlineIntervalType ConvertToKlineIntervalType(BinanceAlphaKlineIntervalType intervalType)
        {
            return (KlineIntervalType)intervalType;
        }

        internal static BinanceAlphaKlineIntervalType ConvertToKlineIntervalType(KlineIntervalType intervalType)
        {
            return (BinanceAlphaKlineIntervalType)intervalType;
        }

        #endregion KlineIntervalType

        #region OrderSide

        internal static BinanceAlphaOrderSide ConvertOrderSide(OrderSide side)
        {
            // Only Buy maps to BUY; every other OrderSide value, including undefined ones, becomes
            // SELL. The reverse method below mirrors this.
            return side switch
            {
                OrderSide.Buy => BinanceAlphaOrderSide.BUY,
                _ => BinanceAlphaOrderSide.SELL
            };
        }

        internal static OrderSide ConvertOrderSide(BinanceAlphaOrderSide side)
        {
            return side switch
            {
                BinanceAlphaOrderSide.BUY => OrderSide.Buy,
                _ => OrderSide.Sell
            };
        }

        #endregion OrderSide
    }
}
