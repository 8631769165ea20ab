namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;

/// <summary>
/// Candle intervals Bitget serves; BitgetEnumConverters gives each its spot and contract text.
/// </summary>
public enum BitgetKlineIntervalType
{
    OneMinute,
    FiveMinutes,
    FifteenMinutes,
    ThirtyMinutes,
    OneHour,
    FourHours,
    OneDay,
    OneWeek,
    OneMonth,
}
