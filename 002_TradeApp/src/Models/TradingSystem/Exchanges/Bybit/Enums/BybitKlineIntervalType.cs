/*
 * Bybit intervals. Values are seconds, while EnumMember holds the wire form: minutes as plain
 * numbers, and D, W and M for longer spans. For example, Hour4 is 14400 seconds but serializes as
 * "240". There is no 8h member here.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

enum BybitKlineIntervalType
{
    [EnumMember(Value = "1")] Minute1 = 1 * 60,
    [EnumMember(Value = "3")] Minute3 = 3 * 60,
    [EnumMember(Value = "5")] Minute5 = 5 * 60,
    [EnumMember(Value = "15")] Minute15 = 15 * 60,
    [EnumMember(Value = "30")] Minute30 = 30 * 60,
    [EnumMember(Value = "60")] Hour1 = 1 * 60 * 60,
    [EnumMember(Value = "120")] Hour2 = 2 * 60 * 60,
    [EnumMember(Value = "240")] Hour4 = 4 * 60 * 60,
    [EnumMember(Value = "360")] Hour6 = 6 * 60 * 60,
    [EnumMember(Value = "720")] Hour12 = 12 * 60 * 60,
    [EnumMember(Value = "D")] Day1 = 1 * 60 * 60 * 24,
    [EnumMember(Value = "W")] Week1 = 7 * 60 * 60 * 24,
    /// <summary>
    /// Serializes as "M" but counts only 28 days, 2419200 seconds.
    /// </summary>
    [EnumMember(Value = "M")] Month1 = 28 * 60 * 60 * 24,
}
