/*
 * Position, trade-mode, status and tick-direction enums; only the index and trade-mode enums give
 * their members EnumMember string values.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

enum BybitPositionIdx
{
    /// <summary>
    /// Serializers that honor EnumMember write and read the string "0" here instead of the member
    /// name.
    /// </summary>
    [EnumMember(Value = "0")]
    OneWayMode,

    [EnumMember(Value = "1")]
    BuyHedgeMode,

    [EnumMember(Value = "2")]
    SellHedgeMode
}

enum BybitTradeMode
{
    [EnumMember(Value = "0")]
    CrossMargin,

    [EnumMember(Value = "1")]
    Isolated
}

enum BybitPositionMode
{
    OneWay,
    BothSideBuy, // одновременный открытый лонг и шорт по одному тикеру
    BothSideSell
}

enum BybitPositionStatus
{
    Normal,
    Liq,
    Adl
}

enum BybitTickDirection
{
    PlusTick,
    ZeroPlusTick,
    MinusTick,
    ZeroMinusTick
}
