namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;

/// <summary>
/// The zero value is ISOLATED.
/// </summary>
internal enum KucoinMarginMode
{
    ISOLATED,
    CROSS
}

/// <summary>
/// Unknown is the zero value; the @ prefix lets the member be named new.
/// </summary>
internal enum KucoinOrderStatus
{
    Unknown,
    // `new`: The order is live
    @new,
    // `open`: The order is in the order book
    open,
    // `done`: The order is no longer in the order book. This doesn't tell clearly whether it's done due to filled or cancelled
    done,

    // `match`: The order is executed
    match
}

/// <summary>
/// The zero value is limit.
/// </summary>
internal enum KucoinOrderType
{
    limit, market,
    /// <summary>
    /// stop orders is valid only in spot trade
    /// </summary>
    stop
}

/// <summary>
/// The zero value is buy.
/// </summary>
internal enum KucoinOrderSide
{
    buy,
    sell
}

/// <summary>
/// Order beving settled, filled, or canceled(either by the user or by the system)
/// </summary>
internal enum KucoinExecutionType
{
    /// <summary>
    /// Unknown is the zero value; open and received are separate members.
    /// </summary>
    Unknown,

    /// <summary>
    /// order has been accepted by trading engine , even not enter the order book, it will have a update`type`:`open` in websocket push message
    /// </summary>
    open,
    /// <summary>
    /// take maker orders in the order book , "update `type`:`match`" in websocket push message
    /// </summary>
    match,

    /// <summary>
    /// the order has updated,"update `type`:`update`" in websocket push message(IOC order would not entry the orderbook , but would generate order change messages)
    /// </summary>
    update,

    /// <summary>
    /// the order has completed filling,"update `type`:`filled`" in websocket push message
    /// </summary>
    filled,

    /// <summary>
    /// the order has been canceled,"update `type`:`canceled`" in websocket push message
    /// </summary>
    canceled,

    /// <summary>
    /// order has been accepted by trading engine , even not enter the order book, it will have a update`type`:`received` in websocket push message
    /// </summary>
    received
}
