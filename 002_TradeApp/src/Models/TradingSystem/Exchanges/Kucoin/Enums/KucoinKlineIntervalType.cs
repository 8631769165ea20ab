namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;

/// <summary>
/// Underlying values are minutes; OneMonth is counted as 28 days, 40320 minutes.
/// </summary>
internal enum KucoinKlineIntervalType
{
    OneMinute = 1,         // 1 minute
    FiveMinutes = 5,       // 5 minutes
    FifteenMinutes = 15,   // 15 minutes
    ThirtyMinutes = 30,    // 30 minutes
    OneHour = 60,          // 1 hour (60 minutes)
    TwoHours = 2 * 60,     // 2 hours (120 minutes)
    FourHours = 4 * 60,    // 4 hours (240 minutes)
    TwelveHours = 12 * 60, // 12 hours (720 minutes)
    OneDay = 24 * 60,     // 1 day (1440 minutes)
    OneWeek = 7 * 24 * 60, // 1 week (10080 minutes)
    OneMonth = 28 * 24 * 60
}
