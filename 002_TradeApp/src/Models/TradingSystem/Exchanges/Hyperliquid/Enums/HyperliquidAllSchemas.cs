using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Enums;

/// <summary>
/// Underlying values are seconds; Week1 is 604800 = 7 * 86400.
/// </summary>
internal enum HyperliquidKlineIntervalType
{
    [EnumMember(Value = "1m")]
    Minute1 = 1 * 60,
    [EnumMember(Value = "3m")]
    Minute3 = 3 * 60,
    [EnumMember(Value = "5m")]
    Minute5 = 5 * 60,
    [EnumMember(Value = "15m")]
    Minute15 = 15 * 60,
    [EnumMember(Value = "30m")]
    Minute30 = 30 * 60,
    [EnumMember(Value = "1h")]
    Hour1 = 1 * 3600,
    [EnumMember(Value = "2h")]
    Hour2 = 2 * 3600,
    [EnumMember(Value = "4h")]
    Hour4 = 4 * 3600,
    [EnumMember(Value = "8h")]
    Hour8 = 8 * 3600,
    [EnumMember(Value = "12h")]
    Hour12 = 12 * 3600,
    [EnumMember(Value = "1d")]
    Day1 = 1 * 86400,
    [EnumMember(Value = "3d")]
    Day3 = 3 * 86400,
    [EnumMember(Value = "1w")]
    Week1 = 1 * 604800,
    /// <summary>
    /// The month bucket is counted as 28 days: 2419200 = 28 * 86400.
    /// </summary>
    [EnumMember(Value = "1M")]
    Month1 = 1 * 2419200,
}

/// <summary>
/// The zero value is B.
/// </summary>
internal enum HyperliquidOrderSide
{
    B,
    A
    // B està per a (Buy, compra), and A està per a (Ask o venda)
}

/// <summary>
/// Unknown is the zero value; the stop types carry a text form with a space in it.
/// </summary>
internal enum HyperliquidOrderType
{
    Unknown,
    Limit,
    Market,

    [EnumMember(Value = "Stop Limit")]
    StopLimit,

    [EnumMember(Value = "Stop Market")]
    StopMarket,
}

/// <summary>
/// Unknown is the zero value, so an unset value is none of Ioc, Gtc or Alo.
/// </summary>
internal enum HyperliquidTimeInforce
{
    Unknown,

    /// <summary>
    /// Immediate or Cancel. Order will be canceled if any remaining balance after the block fills.
    /// </summary>
    Ioc,

    /// <summary>
    /// Good Till Cancel. Order will be filled by an incoming order until the canceled by trader.
    /// </summary>
    Gtc,

    /// <summary>
    /// Add Liquidity Only. Order can only provide liquidity, it will be canceled if it would take liquidity.
    /// </summary>
    Alo,
}

/// <summary>
/// Unknown is the zero value; both cancelled and canceled are members, so checks for a cancelled
/// order must cover both.
/// </summary>
internal enum HyperliquidOrderStatus
{
    Unknown,
    open,
    filled,
    cancelled,
    /// <summary>
    /// This is a separate member from cancelled above, not an alias of it.
    /// </summary>
    canceled,
    triggered,
    rejected,
    marginCanceled,
    vaultWithdrawalCanceled,
    openInterestCapCanceled,
    selfTradeCanceled,
    reduceOnlyCanceled,
    siblingFilledCanceled,
    delistedCanceled,
    liquidatedCanceled,
    /// <summary>
    /// Rejection and cancel reasons are separate members; grouping them needs an explicit list.
    /// </summary>
    scheduledCancel,
    tickRejected,
    minTradeNtlRejected,
    perpMarginRejected,
    reduceOnlyRejected,
    badAloPxRejected,
    iocCancelRejected,
    badTriggerPxRejected,
    marketOrderNoLiquidityRejected,
    positionIncreaseAtOpenInterestCapRejected,
    positionFlipAtOpenInterestCapRejected,
    tooAggressiveAtOpenInterestCapRejected,
    openInterestIncreaseRejected,
    insufficientSpotBalanceRejected,
    oracleRejected,
    perpMaxPositionRejected
}
