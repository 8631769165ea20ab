using TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Mappers;

internal static class BybitKlineMapper
{
    /// <summary>
    /// A REST candle has no confirm flag, so it is always marked closed and takes its interval from
    /// the caller.
    /// </summary>
    public static Kline ToKline(this BybitKline bybitKline, KlineIntervalType intervalType)
    {
        return new Kline
        {
            StartTime = bybitKline.OpenTime,
            OpenPrice = bybitKline.OpenPrice,
            HighPrice = bybitKline.HighPrice,
            LowPrice = bybitKline.LowPrice,
            ClosePrice = bybitKline.ClosePrice,
            IsClosed = true,
            Volume = bybitKline.Volume,
            IntervalType = intervalType
        };
    }

    /// <summary>
    /// A socket candle carries its own interval string. It counts as closed only when Confirm is
    /// true, so an updating candle stays open until confirmed.
    /// </summary>
    public static Kline ToKline(this BybitKlineMessage bybitKline)
    {
        // Каждую секунду будет возвращаться новая свечка, и если included равен true, а confirm равен false, свеча не закрыта.
        // Рекомендуется использовать параметр included, чтобы определить, является ли текущая свеча последней из возвращенных в этом письме,
        var intervalType = BybitEnumConverters.ConvertToKlineIntervalType(bybitKline.Interval);

        var ktLineType = new Kline
        {
            OpenPrice = bybitKline.OpenPrice,
            ClosePrice = bybitKline.ClosePrice,
            StartTime = bybitKline.StartTime,
            HighPrice = bybitKline.HighPrice,
            LowPrice = bybitKline.LowPrice,
            Volume = bybitKline.Volume,
            IsClosed = bybitKline.Confirm,
            IntervalType = intervalType
        };

        return ktLineType;
    }
}
