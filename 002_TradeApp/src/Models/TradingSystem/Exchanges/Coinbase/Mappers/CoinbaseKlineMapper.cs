/*
 * Maps a REST candle to a Kline for an interval the caller supplies. OpenTime is multiplied by
 * 1000, so 1700 becomes a StartTime of 1700000, and prices and volume copy across unchanged.
 */
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.REST;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.Mappers;

internal static class CoinbaseKlineMapper
{
    public static Kline ToKline(this CoinbaseKline coinbaseKline, KlineIntervalType intervalType)
        => new()
        {
           StartTime = coinbaseKline.OpenTime * 1000,
           OpenPrice = coinbaseKline.Open,
           HighPrice = coinbaseKline.High,
           LowPrice = coinbaseKline.Low,
           ClosePrice = coinbaseKline.Close,
           Volume = coinbaseKline.Volume,
           IntervalType = intervalType
        };
}
