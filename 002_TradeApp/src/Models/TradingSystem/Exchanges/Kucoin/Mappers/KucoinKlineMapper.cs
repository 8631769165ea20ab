/*
 * Turns KuCoin spot and futures candle data into Kline objects, copying prices field by field and
 * marking every result as closed.
 */
using System.Runtime.CompilerServices;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;
using Braroro.Enums;
using Braroro.Shared.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Mappers;

internal static class KucoinKlineMapper
{
    public static Kline ToKline(this KucoinFuturesKlineData kucoinKline, decimal? contractValue,
        KlineIntervalType klineIntervalType)
    {
        // The futures volume is not copied directly. It goes through
        // SymbolUtility.ApplyContractValue together with the contract value, which may be null.
        return new Kline
        {
            StartTime = kucoinKline.Time,
            OpenPrice = kucoinKline.OpenPrice,
            HighPrice = kucoinKline.HighPrice,
            LowPrice = kucoinKline.LowPrice,
            IsClosed = true,
            Volume = SymbolUtility.ApplyContractValue(kucoinKline.Volume, contractValue),
            ClosePrice = kucoinKline.ClosePrice,
            IntervalType = klineIntervalType
        };
    }

    public static Kline ToKline(this KucoinSpotKlineData kucoinKline, KlineIntervalType intervalType)
    {
        // Spot time is multiplied by 1000, so a Time of 60 becomes a StartTime of 60000, while
        // futures time is stored unchanged. Spot volume is copied as is.
        return new Kline
        {
            StartTime = kucoinKline.Time * 1_000L,
            OpenPrice = kucoinKline.OpenPrice,
            HighPrice = kucoinKline.HighPrice,
            LowPrice = kucoinKline.LowPrice,
            ClosePrice = kucoinKline.ClosePrice,
            Volume = kucoinKline.Volume,
            IsClosed = true,
            IntervalType = intervalType
        };
    }
}
