using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Mappers;

/// <summary>
/// Provides methods for mapping Binance Kline models to application models.
/// </summary>
internal static class BinanceKlineMapper
{
    /// <summary>
    /// Converts Binance spot kline data to application kline data.
    /// </summary>
    /// <param name="binanceKlines">The Binance kline data to convert.</param>
    /// <returns>Application kline data.</returns>
    public static KlineData ToKlines(this BinanceKlineData binanceKlines)
    {
        var klines = new List<Kline>(binanceKlines.KlineData.Count);

        // The clock is read once before the loop, so every candle in the batch is judged against
        // the same instant.
        var currentTimeStamp = DateTimeUtility.ConvertToMilliseconds(DateTime.UtcNow);
        foreach (var item in binanceKlines.KlineData)
        {
            // A candle counts as closed only when its close time, in milliseconds, is strictly
            // earlier than now. A close time of 1000 against a current time of 1500 is closed, but
            // a close time equal to now is still open. This REST mapping sets no interval type.
            var kline = new Kline
            {
                StartTime = item.OpenTime,
                OpenPrice = item.Open,
                HighPrice = item.High,
                LowPrice = item.Low,
                ClosePrice = item.Close,
                IsClosed = item.CloseTime < currentTimeStamp,
                Volume = item.Volume
            };
            klines.Add(kline);
        }

        return new KlineData
        {
            Klines = klines
        };
    }

    /// <summary>
    /// Converts a Binance kline message to an application kline model.
    /// </summary>
    /// <param name="binanceKline">The Binance kline message to convert.</param>
    /// <returns>An application kline model.</returns>
    public static Kline ToKline(this BinanceKlineInfoMessage binanceKline)
    {
        // Stream candles carry their own interval code, which is converted to the application's
        // interval type. The closed flag comes straight from the message instead of the clock.
        var intervalType = BinanceEnumConverters.ConvertToKlineIntervalType(binanceKline.Kline.IntervalType);

        var kline = new Kline
        {
            OpenPrice = binanceKline.Kline.OpenPrice,
            ClosePrice = binanceKline.Kline.ClosePrice,
            StartTime = binanceKline.Kline.StartTime,
            HighPrice = binanceKline.Kline.HighPrice,
            LowPrice = binanceKline.Kline.LowPrice,
            Volume = binanceKline.Kline.BaseAssetVolume,
            IsClosed = binanceKline.Kline.IsClosed,
            IntervalType = intervalType
        };

        return kline;
    }
}
