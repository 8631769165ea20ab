/*
 * Translates between the app's enums and Coinbase-specific enums. Trade sides come in from
 * Coinbase, and candle intervals go out to it.
 */
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.Enums;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase;

internal static class CoinbaseEnumConverters
{
    /// <summary>
    /// Only BUY yields Buy; every other Coinbase side value becomes Sell.
    /// </summary>
    public static OrderSide ToOrderSide(CoinbaseOrderSide side) => side == CoinbaseOrderSide.BUY ? OrderSide.Buy : OrderSide.Sell;

    internal static CoinbaseKlineIntervalType ConvertToKlineIntervalType(KlineIntervalType intervalType)
    {
        // Only five intervals have a Coinbase counterpart, and any other interval throws
        // NotSupportedException instead of being mapped to a nearby one.
        return intervalType switch
        {
            KlineIntervalType.OneMinute => CoinbaseKlineIntervalType.ONE_MINUTE,
            KlineIntervalType.FiveMinutes => CoinbaseKlineIntervalType.FIVE_MINUTE,
            KlineIntervalType.FifteenMinutes => CoinbaseKlineIntervalType.FIFTEEN_MINUTE,
            KlineIntervalType.OneHour => CoinbaseKlineIntervalType.ONE_HOUR,
            KlineIntervalType.OneDay => CoinbaseKlineIntervalType.ONE_DAY,
            _ => throw new System.NotSupportedException()
        };
    }
}
