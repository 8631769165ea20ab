/*
 * OKX candle intervals whose numeric values are lengths in seconds, with each Description holding
 * the interval text; the 6H and 12H bars, and the daily and longer ones, carry a utc suffix.
 */
using System.ComponentModel;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;

public enum OKXKlineIntervalType
{
    [Description("1m")]
    Minute1 = 1 * 60,
    [Description("3m")]
    Minute3 = 3 * 60,
    [Description("5m")]
    Minute5 = 5 * 60,
    [Description("15m")]
    Minute15 = 15 * 60,
    [Description("30m")]
    Minute30 = 30 * 60,
    [Description("1H")]
    Hour1 = 1 * 3600,
    [Description("2H")]
    Hour2 = 2 * 3600,
    [Description("4H")]
    Hour4 = 4 * 3600,
    [Description("6Hutc")]
    Hour6 = 6 * 3600,
    [Description("12Hutc")]
    Hour12 = 12 * 3600,
    [Description("1Dutc")]
    Day1 = 1 * 86400,
    [Description("1Wutc")]
    Week1 = 1 * 604800,
    /// <summary>
    /// Month1 is 2419200 seconds, which is 28 days.
    /// </summary>
    [Description("1Mutc")]
    Month1 = 1 * 2419200,
}
