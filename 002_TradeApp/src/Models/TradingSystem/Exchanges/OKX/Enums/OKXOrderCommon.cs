/*
 * OKX order enums covering state, type, trigger price source, position side, side, quantity unit,
 * margin mode, order source, trade mode, quick-margin type and self-trade prevention; only
 * OKXOrderState, OKXOrderType and OKXOrderSource have Unknown at zero.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;

public enum OKXOrderState
{
    Unknown,
    live,
    canceled,
    partially_filled,
    filled,
    effective
}

public enum OKXOrderType
{
    Unknown,
    market,
    limit,
    post_only,
    fok,
    ioc,
    optimal_limit_ioc,
    mmp,
    mmp_and_post_only,
    op_fok,

    /// <summary>
    /// For algos only
    /// </summary>
    trigger,
    /// <summary>
    /// For algos only
    /// </summary>
    conditional
}

public enum OXKTriggerPriceType
{
    last,
    index,
    mark
}

internal enum OKXPositionSide
{
    /// <summary>
    /// The @ prefix lets the keywords long and short be used as member names.
    /// </summary>
    @long, @short, net
}

public enum OKXOrderSide
{
    buy, sell
}

public enum OKXQuantityAsset
{
    base_ccy, quote_ccy
}

public enum OKXMarginMode
{
    isolated, cross
}

public enum OKXOrderSource
{
    Unknown,
    TriggerOrder,
    SLTPOrder,
    AlgoOrder,
    TrailingStopOrder
}

internal enum OKXTradeMode
{
    cash, cross, isolated
}

internal enum OKXTradeSide
{
    buy, sell
}

public enum OKXQuickMarginType
{
    manual, auto_borrow, auto_repay
}

/// <summary>
/// 自成交保护模式 Self Trade Prevention Mode
/// </summary>
public enum OKXSelfTradePreventionMode
{
    cancel_maker,
    cancel_taker,
    cancel_both
}
