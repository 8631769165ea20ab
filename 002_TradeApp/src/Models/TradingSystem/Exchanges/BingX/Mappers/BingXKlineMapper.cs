/*
 * Converts the exchange's spot and futures candle records into the shared Kline model through two
 * extension overloads, and stamps each with the interval type the caller passes in. Open time and
 * prices are copied unchanged. Only the futures path adjusts volume by contract value and marks
 * the candle closed.
 */
using Braroro.Enums;
using TradeApp.Models.TradingSystem.Exchanges.BingX.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.BingX.REST.Spot;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.Mappers;

internal static class BingXKlineMapper
{
    /// <summary>
    /// Leaves IsClosed unset, unlike the futures overload, and copies Volume as reported.
    /// </summary>
    public static Kline ToKline(this BingXSpotKline bingKline, KlineIntervalType intervalType)
    {
        return new Kline
        {
            StartTime = bingKline.OpenTime,
            OpenPrice = bingKline.OpenPrice,
            HighPrice = bingKline.HighPrice,
            LowPrice = bingKline.LowPrice,
            ClosePrice = bingKline.ClosePrice,
            Volume = bingKline.Volume,
            IntervalType = intervalType
        };
    }
    
    /// <summary>
    /// contractValue may be null; it is handed with the raw volume to ApplyContractValue, whose
    /// result becomes Kline.Volume.
    /// </summary>
    public static Kline ToKline(this BingXFuturesKline bingKline, decimal? contractValue, KlineIntervalType intervalType)
    {
        return new Kline
            {
                StartTime = bingKline.Timestamp,
                OpenPrice = bingKline.OpenPrice,
                HighPrice = bingKline.HighPrice,
                LowPrice = bingKline.LowPrice,
                IsClosed = true,
                Volume = Braroro.Shared.Utils.SymbolUtility.ApplyContractValue(bingKline.Volume, contractValue),
                ClosePrice = bingKline.ClosePrice,
                IntervalType = intervalType
            };
    }
}
