/*
 * Gate.io candle intervals whose numeric values are lengths in seconds, while each EnumMember
 * attribute gives the interval's wire text.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;

public enum GateIoKlineIntervalType
{
    [EnumMember(Value = "1m")]
    Minute1 = 1 * 60,
    [EnumMember(Value = "5m")]
    Minute5 = 5 * 60,
    [EnumMember(Value = "15m")]
    Minute15 = 15 * 60,
    [EnumMember(Value = "30m")]
    Minute30 = 30 * 60,
    [EnumMember(Value = "1h")]
    Hour1 = 1 * 3600,
    [EnumMember(Value = "4h")]
    Hour4 = 4 * 3600,
    [EnumMember(Value = "1d")]
    Day1 = 1 * 86400,
    /// <summary>
    /// Week1 is 7 × 86400 = 604800 seconds and is serialized as "7d".
    /// </summary>
    [EnumMember(Value = "7d")]
    Week1 = 7 * 86400,
}
