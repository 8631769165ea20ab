/*
 * Aster candle intervals. Each member's number is the interval length in seconds, for example
 * Hour4 = 4*60*60 = 14400. EnumMember holds the short text form, such as "4h", for serializers
 * that read EnumMember.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;

public enum AsterKlineIntervalType
{
    [EnumMember(Value = "1m")] Minute1 = 1 * 60,
    [EnumMember(Value = "3m")] Minute3 = 3 * 60,
    [EnumMember(Value = "5m")] Minute5 = 5 * 60,
    [EnumMember(Value = "15m")] Minute15 = 15 * 60,
    [EnumMember(Value = "30m")] Minute30 = 30 * 60,
    [EnumMember(Value = "1h")] Hour1 = 1 * 60 * 60,
    [EnumMember(Value = "2h")] Hour2 = 2 * 60 * 60,
    [EnumMember(Value = "4h")] Hour4 = 4 * 60 * 60,
    [EnumMember(Value = "6h")] Hour6 = 6 * 60 * 60,
    [EnumMember(Value = "8h")] Hour8 = 8 * 60 * 60,
    [EnumMember(Value = "12h")] Hour12 = 12 * 60 * 60,
    [EnumMember(Value = "1d")] Day1 = 1 * 60 * 60 * 24,
    [EnumMember(Value = "3d")] Day3 = 3 * 60 * 60 * 24,
    [EnumMember(Value = "1w")] Week1 = 7 * 60 * 60 * 24,
    /// <summary>
    /// Fixed at 28 days, 28*60*60*24 = 2419200 seconds, not a calendar month.
    /// </summary>
    [EnumMember(Value = "1M")] Month1 = 28 * 60 * 60 * 24,
}
