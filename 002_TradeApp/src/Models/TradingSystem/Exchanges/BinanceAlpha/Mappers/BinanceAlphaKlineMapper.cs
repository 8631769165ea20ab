/*
 * Converts a Binance Alpha REST kline response into the app's KlineData. Each item's prices and
 * volume are copied as-is, and each candle is flagged closed or open against the current UTC time.
 */
using System.Collections.Generic;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST;
using Braroro.Utils;

using BinanceAlphaKlineData = TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST.BinanceAlphaKlineData;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Mappers;

internal static class BinanceAlphaKlineMapper
{
    public static KlineData ToKlines(this BinanceAlphaKlineData binanceKlines)
    {
        List<Kline> klines = new(binanceKlines.KlineData.Count);
        // This timestamp is read once before the loop, so every candle is compared against the
        // same instant. A candle is closed only when its CloseTime is strictly earlier: CloseTime
        // 999 against now 1000 is closed, while 1000 against 1000 stays open.
        var currentTimeStamp = DateTimeUtility.ConvertToMilliseconds(System.DateTime.UtcNow);

        foreach (BinanceAlphaKlineItem item in binanceKlines.KlineData)
        {
            klines.Add(new()
            {
                StartTime = item.OpenTime,
                OpenPrice = item.Open,
                HighPrice = item.High,
                LowPrice = item.Low,
                ClosePrice = item.Close,
                IsClosed = item.CloseTime < currentTimeStamp,
                Volume = item.Volume
            });
        }

        return new KlineData { Klines = klines };
    }
}
