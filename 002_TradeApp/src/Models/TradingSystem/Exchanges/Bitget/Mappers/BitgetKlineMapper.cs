/*
 * Maps Bitget spot and futures candlesticks into the shared Kline type, copying the open time, the
 * four prices and the base volume field by field. The Bitget records carry no interval, so the
 * caller supplies it and must pass the interval the candles were fetched at.
 */
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Mappers
{
    internal static class BitgetKlineMapper
    {
        public static Kline ToKline(this BitgetSpotKline bitgetKline, KlineIntervalType intervalType)
        {
            // Volume takes the base-asset volume; any other volume field on the Bitget kline is
            // dropped.
            return new Kline()
            {
                StartTime = bitgetKline.OpenTime,
                OpenPrice = bitgetKline.OpenPrice,
                HighPrice = bitgetKline.HighPrice,
                LowPrice = bitgetKline.LowPrice,
                ClosePrice = bitgetKline.ClosePrice,
                Volume = bitgetKline.BaseVolume,
                IntervalType = intervalType
            };
        }

        /// <summary>
        /// Same mapping as the spot overload; only the source type differs.
        /// </summary>
        public static Kline ToKline(this BitgetFuturesKline bitgetKline, KlineIntervalType intervalType)
        {
            return new Kline()
            {
                StartTime = bitgetKline.OpenTime,
                OpenPrice = bitgetKline.OpenPrice,
                HighPrice = bitgetKline.HighPrice,
                LowPrice = bitgetKline.LowPrice,
                ClosePrice = bitgetKline.ClosePrice,
                Volume = bitgetKline.BaseVolume,
                IntervalType = intervalType
            };
        }
    }
}
