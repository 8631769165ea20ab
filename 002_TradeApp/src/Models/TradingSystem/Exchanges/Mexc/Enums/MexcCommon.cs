namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.Enums;

/// <summary>
/// Underlying values are seconds; OneMonth is counted as 30 days, 2592000.
/// </summary>
internal enum MexcKlineIntervalType
{
    // 1m,5m,15m,30m,60m,4h,8h,1d,1W,1M
    OneMinute = 1 * 60,
    FiveMinutes = 5 * 60,
    FifteenMinutes = 15 * 60,
    ThirtyMinutes = 30 * 60,
    OneHour = 1 * 60 * 60,
    FourHours = 4 * 60 * 60,
    EightHours = 8 * 60 * 60,
    OneDay = 24 * 60 * 60,
    OneWeek = 7 * 24 * 60 * 60,
    OneMonth = 30 * 24 * 60 * 60,
}

/// <summary>
/// Unknown is the zero value; partial states are separate members.
/// </summary>
internal enum MexcOrderStatus
{
    Unknown,
    NEW,
    FILLED,
    PARTIALLY_FILLED,
    CANCELED,
    PARTIALLY_CANCELED,
}

/// <summary>
/// Implicit values match the numbers in each summary: LIMIT = 1 through STOP_MARKET_ORDER = 6, so
/// inserting a member shifts them.
/// </summary>
public enum MexcOrderType
{
    /// <summary>
    /// Unknown
    /// </summary>
    Unknown,
    /// <summary>
    /// Limit order = 1
    /// </summary>
    LIMIT, 
    /// <summary>
    /// Market order = 2
    /// </summary>
    MARKET,
    /// <summary>
    /// Post The limit order of Maker mode = 3
    /// </summary>
    LIMIT_MAKER,
    /// <summary>
    /// IOC Immediate or cancel = 4
    /// </summary>
    IMMEDIATE_OR_CANCEL,
    /// <summary>
    /// FOK All or nothing = 5
    /// </summary>
    FILL_OR_KILL,
    /// <summary>
    /// StopMarket order = 6
    /// </summary>
    STOP_MARKET_ORDER
}

/// <summary>
/// The zero value is BUY.
/// </summary>
internal enum MexcOrderSide
{
    /// <summary>
    /// Long
    /// </summary>
    BUY,
    /// <summary>
    /// Short order
    /// </summary>
    SELL
}

/// <summary>
/// Explicit values start at 1, so 0 is not a named status.
/// </summary>
internal enum MexcSymbolStatus
{
    Enabled = 1,
    Paused = 2,
    Offline = 3,
}
