namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;

/// <summary>
/// cancelled (4) and canceled (5) are separate members, one for each spelling.
/// </summary>
enum BitgetOrderStatus
{
    Unknown = 0,

    /*Normal Order Status*/
    live = 1,
    partially_filled = 2,
    filled = 3,
    cancelled = 4,
    canceled = 5,

    /*Spot trigger Status*/
    executed = 6,

    /*Futures plan order Status*/
    executing = 7,
    fail_execute = 8,
}
