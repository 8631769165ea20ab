/*
 * Prop order status, type and side enums with a byte underlying type, where None, Unknown and Buy
 * each take the value zero.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Enums;

public enum PropBraroroOrderStatus : byte
{
    None,
    Wait,
    Active,
    Canceled,
    Completed,
    Reject
}

public enum PropBraroroOrderType : byte
{
    Unknown,
    Market,
    Limit,
    Stop,
    StopLimit,
    TakeProfit,
    StopLoss
}

public enum PropBraroroOrderSide : byte
{
    Buy,
    Sell
}
