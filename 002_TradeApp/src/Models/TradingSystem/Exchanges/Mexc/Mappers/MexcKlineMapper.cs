/*
 * Turns MEXC kline payloads into the app's Kline model. Futures data arrives as parallel column
 * arrays and becomes an array of candles, while a spot candle maps one to one. Futures start times
 * are scaled from seconds to milliseconds and futures volume passes through the contract value.
 * Spot fields are copied unchanged.
 */
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;
using Braroro.Enums;
using Braroro.Shared.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.Mappers;

internal static class MexcKlineMapper
{
    public static Kline[] ToKlines(this MexcFuturesKlineData mexcKlines, decimal? contractValue, KlineIntervalType intervalType)
    {
        // If any single column is absent, the whole result is empty rather than partially filled.
        if (mexcKlines.Time == null || mexcKlines.OpenPrice == null || mexcKlines.HighPrice == null || mexcKlines.LowPrice == null || mexcKlines.ClosePrice == null || mexcKlines.Volume == null)
            return Array.Empty<Kline>();

        // The time column sets the candle count, and every other column is read at the same index,
        // so each must be at least as long as Time.
        var klines = new Kline[mexcKlines.Time.Length];
        for (var i = 0; i < mexcKlines.Time.Length; ++i)
        {
            // Time holds seconds, so multiplying by 1000 gives milliseconds, e.g. 1700000000
            // becomes 1700000000000.
            var kline = new Kline()
            {
                StartTime = mexcKlines.Time[i] * 1000,
                OpenPrice = mexcKlines.OpenPrice[i],
                HighPrice = mexcKlines.HighPrice[i],
                LowPrice = mexcKlines.LowPrice[i],
                ClosePrice = mexcKlines.ClosePrice[i],
                Volume = SymbolUtility.ApplyContractValue(mexcKlines.Volume[i], contractValue),
                IntervalType = intervalType
            };

            klines[i] = kline;
        }

        return klines;
    }

    /// <summary>
    /// Unlike the futures path, OpenTime is used as is, with no seconds-to-milliseconds scaling.
    /// </summary>
    public static Kline ToKline(this MexcSpotKline mexcKline, KlineIntervalType intervalType)
    {
        return new Kline()
        {
            StartTime = mexcKline.OpenTime,
            OpenPrice = mexcKline.OpenPrice,
            HighPrice = mexcKline.HighPrice,
            LowPrice = mexcKline.LowPrice,
            ClosePrice = mexcKline.ClosePrice,
            Volume = mexcKline.Volume,
            IntervalType = intervalType
        };
    }
}
