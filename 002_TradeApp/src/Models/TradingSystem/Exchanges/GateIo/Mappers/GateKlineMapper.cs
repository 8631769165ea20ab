/*
 * Turns Gate.io spot and futures candles from REST responses and socket messages into Kline
 * objects. Socket messages carry their interval as a string, which is parsed to a
 * GateIoKlineIntervalType through its enum-member value and then converted to KlineIntervalType.
 * REST callers pass the interval in directly. Every mapper multiplies OpenTime by 1000 before
 * storing it as StartTime, so 60 becomes 60000. Futures volumes are rescaled through the symbol or
 * its contract value, while spot volumes are copied as the base volume.
 */
using Braroro.Shared.Utils;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Mappers;

internal static class GateKlineMapper
{
    public static Kline ToKline(this GateIoSpotKlineMessage gateKline, IExchange exchange)
    {
        // The parse runs before the Kline is built, so an interval string that FromEnumMember
        // cannot match affects this call before any field is copied.
        KlineIntervalType intervalType = GateIoEnumConverters.ConvertToKlineIntervalType(gateKline.Interval.FromEnumMember<GateIoKlineIntervalType>());
        return new Kline
        {
            OpenPrice = gateKline.OpenPrice,
            ClosePrice = gateKline.ClosePrice,
            StartTime = gateKline.OpenTime * 1000,
            HighPrice = gateKline.HighPrice,
            LowPrice = gateKline.LowPrice,
            Volume = gateKline.BaseVolume,
            IsClosed = gateKline.Final,
            IntervalType = intervalType,
        };
    }

    public static Kline ToKline(this GateIoSpotKline gateKline, KlineIntervalType intervalType)
    {
        return new Kline
        {
            StartTime = gateKline.OpenTime * 1000,
            OpenPrice = gateKline.OpenPrice,
            HighPrice = gateKline.HighPrice,
            LowPrice = gateKline.LowPrice,
            ClosePrice = gateKline.ClosePrice,
            IsClosed = gateKline.Final,
            Volume = gateKline.BaseVolume,
            IntervalType = intervalType,
        };
    }

    /// <summary>
    /// The volume goes through ApplyContractValue with the contract value the caller passes, which
    /// may be null. IsClosed is not assigned here, unlike in the spot mappers.
    /// </summary>
    public static Kline ToKline(this GateIoFuturesKline gateKline, decimal? contractValue, KlineIntervalType intervalType)
    {
        return new Kline
        {
            StartTime = gateKline.OpenTime * 1000,
            OpenPrice = gateKline.OpenPrice,
            HighPrice = gateKline.HighPrice,
            LowPrice = gateKline.LowPrice,
            ClosePrice = gateKline.ClosePrice,
            Volume = gateKline.Volume.ApplyContractValue(contractValue),
            IntervalType = intervalType,
        };
    }

    /// <summary>
    /// The volume comes from QuoteVolume, passed through symbol.GetRealQuantity rather than a
    /// contract value argument. IsClosed is not assigned.
    /// </summary>
    public static Kline ToKline(this GateIoFuturesKlineMessage gateKline, Symbol symbol)
    {
        KlineIntervalType intervalType = GateIoEnumConverters.ConvertToKlineIntervalType(gateKline.Interval.FromEnumMember<GateIoKlineIntervalType>());
        return new Kline
        {
            OpenPrice = gateKline.OpenPrice,
            ClosePrice = gateKline.ClosePrice,
            StartTime = gateKline.OpenTime * 1000,
            HighPrice = gateKline.HighPrice,
            LowPrice = gateKline.LowPrice,
            Volume = symbol.GetRealQuantity(gateKline.QuoteVolume),
            IntervalType = intervalType,
        };
    }
}
