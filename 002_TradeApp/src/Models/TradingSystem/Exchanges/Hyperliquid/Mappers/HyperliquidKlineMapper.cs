/*
 * Converts a REST candle into the app's Kline by copying its time and price/volume fields one to
 * one, translating only the interval code through the exchange enum converter.
 */
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Mappers;

internal static class HyperliquidKlineMapper
{
    /// <summary>
    /// Kline prices stay as unscaled decimals, so, unlike the other mappers, no symbol or tick-size
    /// lookup is needed.
    /// </summary>
    public static Kline ToKline(this HyperliquidKline hyperliquidKilne)
    {
        return new Kline
        {
            StartTime = hyperliquidKilne.OpenTime,
            OpenPrice = hyperliquidKilne.OpenPrice,
            HighPrice = hyperliquidKilne.HighPrice,
            LowPrice = hyperliquidKilne.LowPrice,
            ClosePrice = hyperliquidKilne.ClosePrice,
            Volume = hyperliquidKilne.Volume,
            IntervalType = HyperliquidEnumConverter.ConvertToKlineIntervalType(hyperliquidKilne.Interval)
        };
    }
}
