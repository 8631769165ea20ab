/*
 * Builds the app's Kline from an OKX candlestick. The caller supplies the contract value and the
 * interval, because the candlestick does not carry them.
 */
#region Using Directives

using Braroro.Enums;

using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using Braroro.Shared.Utils;

#endregion

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Mappers;

internal static class OKXKlineMapper
{
    public static Kline ToKline(this OKXCandlestick okxKline, decimal? contractValue, KlineIntervalType intervalType)
    {
        return new Kline
        {
            StartTime = okxKline.Time,
            OpenPrice = okxKline.OpenPrice,
            HighPrice = okxKline.HighPrice,
            LowPrice = okxKline.LowPrice,
            ClosePrice = okxKline.ClosePrice,
            IsClosed = okxKline.Confirm,
            Volume = SymbolUtility.ApplyContractValue(okxKline.Volume, contractValue),
            IntervalType = intervalType
        };
    }
}
