namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;

/// <summary>
/// Values run from 0 to 22, mostly in long/short or buy/sell pairs with the lower number first.
/// </summary>
enum BitgetTradeType
{
    Unknown=0,
    /*Base Close & Open*/
    close = 1,
    open = 2,

    /*Close the short position cancellation scenario*/
    reduce_close_long = 3,
    reduce_close_short = 4,

    /*Close the spot long position cancellation scenario*/
    burst_close_long = 5,
    burst_close_short = 6,

    /*All positions out of scenario*/
    offset_close_long = 7,
    offset_close_short = 8,

    /*交割单全平 Single full flat*/
    delivery_close_long = 9,
    delivery_close_short = 10,

    /* Reverse opening scenario*/
    dte_sys_adl_close_long = 11,
    dte_sys_adl_close_short = 12,

    /* -Buy In Single Side Mode position*/
    buy_single = 13,
    /* Sell in single-sided position*/
    sell_single = 14,

    /* 单向下的减仓买入 Position reduction in one direction*/
    reduce_buy_single = 15,
    reduce_sell_single = 16,

    /*Purchase in full for unanimous Position burst*/
    burst_buy_single = 17,
    /*Full liquidity Single Sell*/
    burst_sell_single = 18,

    /// <summary>
    /// Here the order flips: delivery_sell_single is 19 and delivery_buy_single is 20.
    /// </summary>
    delivery_sell_single = 19,
    delivery_buy_single = 20,

    /* Purchase in full for unanimous Position-Alized cancellationorder*/
    dte_sys_adl_buy_in_single_side_mode = 21,
    /* sell in single-sided position-Alized cancellationorder*/
    dte_sys_adl_sell_in_single_side_mode = 22
}
