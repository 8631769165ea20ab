/*
 * BingX candle intervals with values in seconds. Here the text form such as "1h" sits in a
 * Description attribute rather than an EnumMember attribute.
 */
using System.ComponentModel;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.Enums;

enum BingXKlineIntervalType
{
    [Description("1m")]OneMinute = 1*60,
    [Description("3m")]ThreeMinutes = 3*60,
    [Description("5m")]FiveMinutes = 5*60,
    [Description("15m")]FifteenMinutes = 15*60,
    [Description("30m")]ThirtyMinutes = 30*60,
    [Description("1h")]OneHour = 1 * 3600,
    [Description("2h")]TwoHours = 2 * 3600,
    [Description("4h")]FourHours = 4 * 3600,
    [Description("6h")]SixHours = 6 * 3600,
    [Description("8h")]EightHours = 8 * 3600,
    [Description("12h")]TwelveHours = 12 * 3600,
    [Description("1d")]OneDay = 1 * 3600 * 24,
    [Description("3d")]ThreeDay = 3 * 3600 * 24,
    [Description("1w")] OneWeek = 7 * 3600 * 24,
    /// <summary>
    /// 30 days, 30*3600*24 = 2592000 seconds, unlike the 28-day Month1 of the Aster, Binance and
    /// Bybit interval enums.
    /// </summary>
    [Description("1M")]OneMonth = 30 * 3600 * 24,
}
