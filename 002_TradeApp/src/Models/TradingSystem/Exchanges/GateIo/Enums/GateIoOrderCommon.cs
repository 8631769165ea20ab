namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;

/// <summary>
/// Unknown is the default value; the other members keep their name-based text form.
/// </summary>
public enum GateIoOrderUpdateEventType
{
    Unknown,
    put,
    update,
    finish
}

/// <summary>
/// Unknown is the zero value, so an unset order type never reads as limit.
/// </summary>
internal enum GateIoOrderType
{
    Unknown,
    limit,
    market,
    limit_repay,
    market_repay,
    limit_borrow,
    market_borrow,
    limit_borrow_repay
}

/// <summary>
/// Without an Unknown member the zero value is buy, so an unset side reads as buy.
/// </summary>
internal enum GateIoOrderSide
{
    buy,
    sell
}

/// <summary>
/// This set mixes live, finish and event values; open, _new and _update are not finish reasons.
/// </summary>
public enum GateIoOrderFinishType
{
    open,
    filled,
    cancelled,
    liquidate_cancelled,
    liquidated,
    small,
    depth_not_enough,
    trader_not_enough,
    auto_deleveraged,
    ioc,
    poc,
    fok,
    stp,
    reduce_only,
    position_closed,
    /// <summary>
    /// The leading underscore keeps new and update as separate member names from the event values.
    /// </summary>
    _new,
    _update,
    reduce_out,
    unknown,
    ladv_unfill,
    ladv_fill,
}

/// <summary>
/// The zero value is limit, so an unset new-order type reads as limit.
/// </summary>
internal enum GateIoNewOrderType
{
    limit,
    market,
}

/// <summary>
/// The zero value is gtc, so an unset time in force reads as gtc.
/// </summary>
internal enum GateIoTimeInForce
{
    /// <summary>
    /// GoodTillCancelled - A Good Until Cancel order will remain active in the order book until it’s filled 
    /// or you manually cancel it. This is the default.
    /// </summary>
    gtc,

    /// <summary>
    /// ImmediateOrCancel - An Immediate or Cancel order will fill any part of the order it can at the market price, 
    /// then cancel any unfilled portion.
    /// </summary>
    ioc,

    /// <summary>
    /// PendingOrCancel — A Pending or Cancel order is a post-only order that will never take liquidity. 
    /// If any part of the order is successfully matched, it will be canceled. 
    /// You will always pay the maker fee on these orders, regardless of your fee tier settings.
    /// </summary>
    poc,

    /// <summary>
    /// FillOrKill - A FoK order attempts to fill the entire amount of the order. If the full amount can’t be filled, nothing will be filled.
    /// </summary>
    fok
}

/// <summary>
/// The zero value is spot.
/// </summary>
internal enum GateIoSpotAccountType
{
    spot,
    margin,
    unified,
    cross_margin
}

/// <summary>
/// The zero value is taker.
/// </summary>
internal enum GateIoTradeRole
{
    taker,
    maker
}

/// <summary>
///  `untradable`: Not tradable (e.g. ST, under maintenance or any reason)
///  `buyable`: Can be bought
///   `sellable`: Can be sold
///  `tradable`: Can be bought or sold
/// </summary>
internal enum GateIoTradeStatusType
{
    /// <summary>
    /// Unknown is first so that untradable is never the default.
    /// </summary>
    Unknown,
    untradable,
    buyable,
    sellable,
    tradable
}
