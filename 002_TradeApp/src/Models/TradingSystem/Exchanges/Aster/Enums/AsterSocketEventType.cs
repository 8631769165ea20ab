using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;

enum AsterSocketEventType
{
    Unknown = 0,
    /// <summary>
    /// LISTENKEYEXPIRED (1) and listenKeyExpired (2) are separate members, one for each spelling of
    /// the same event.
    /// </summary>
    LISTENKEYEXPIRED = 1,
    listenKeyExpired = 2,
    ORDER_TRADE_UPDATE = 3,
    TRADE_LITE = 4,
    ACCOUNT_UPDATE = 5,
    ACCOUNT_CONFIG_UPDATE = 6,
    MARGIN_CALL = 7,
    STRATEGY_UPDATE = 8,
    GRID_UPDATE = 9,
    CONDITIONAL_ORDER_TRIGGER_REJECT = 10,

    /// <summary>
    /// Values 11 to 13 are the spot user data events.
    /// </summary>
    executionReport = 11,
    outboundAccountPosition = 12,
    balanceUpdate = 13,
    /// <summary>
    /// C# names cannot start with a digit, so EnumMember supplies the 24hrTicker text for
    /// TickerUpdate.
    /// </summary>
    [EnumMember(Value = "24hrTicker")] TickerUpdate = 14,
    kline = 15,
    aggTrade = 16,
    bookTicker = 17,
    depthUpdate = 18,

    /// <summary>
    /// Values 19 to 21 come after the market data events; costBasisUpdate is the last at 21.
    /// </summary>
    ALGO_UPDATE = 19,
    markPriceUpdate = 20,
    costBasisUpdate = 21,
}
/*
The event's types of futures user data stream are:

EventType	Description	Push Rule
LISTENKEYEXPIRED	Event Of ListenKey Expired	When the listenKey is expired, this event will be pushed. This event is a replica of the listenKeyExpired event in spot's user data stream.
MARGINCALL	Event Of Margin Call	When the user's position risk ratio is too high, this event will be pushed.
ORDERTRADEUPDATE	Event Of Order Update	When a new order is created, an order status changes and a new trade occurs, it will be pushed.
ACCOUNTUPDATE	Event Of Balance Or Position Update	When balance or position changes, it will be pushed.
ACCOUNTCONFIGUPDATE	Event Of Account Configuration Update	When account configuration changes, it will be pushed.
STRATEGYUPDATE	Event Of Strategy Update	
GRIDUPDATE	Event Of Grid Update	
CONDITIONALORDERTRIGGERREJECT	Event Of Conditional Order Trigger Reject	When a conditional order is triggered by the trigger order, but the order place of conditional order fails, this event will be pushed.
*/

/*

EventType	Description	Push Rule
outboundAccountPosition	Account Update	Whenever the account balance or position changes
balanceUpdate	Balance Update	Whenever the account balance changes
executionReport	Order Update	Whenever a new order is added, an order status changes and a new trade occurs
*/
