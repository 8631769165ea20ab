/*
 * Bybit order states with implicit values. Unknown is 0 and Created is 1, running up to Active at
 * 11, with the stop and tp/sl states placed last.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;



enum BybitOrderStatus
{
    Unknown,

    Created,
    New,
    Rejected,
    PartiallyFilled,
    PartiallyFilledCanceled,
    Filled,
    Cancelled,
    Untriggered,

    /*Stop order status*/
    Triggered,
    Deactivated,

    /*tp/sl order status*/
    Active,
}
