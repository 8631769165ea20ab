namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;

/// <summary>
/// The numbers match BinanceOrderStatus through EXPIRED (7). With no EXPIRED_IN_MATCH here,
/// NEW_INSURANCE is 8 here but 9 there.
/// </summary>
enum AsterOrderStatus
{
    Unknown = 0,
    NEW = 1,
    PARTIALLY_FILLED = 2,
    FILLED = 3,
    CANCELED = 4,
    PENDING_CANCEL = 5,
    REJECTED = 6,
    EXPIRED = 7,
    NEW_INSURANCE = 8,
    NEW_ADL = 9,
    /// <summary>
    /// TRIGGERING and TRIGGERED apply to algo orders.
    /// </summary>
    TRIGGERING = 10,
    TRIGGERED = 11,
    FINISHED = 12
}
/*
		Type	Note
NEW	Normal new order and algo new order	
PARTIALLY_FILLED	Partial fill	
FILLED	Complete fill	
CANCELED	User canceled	
EXPIRED	Liquidation with Cancel or Counterparty order with self trade prevention expire taker or Exchange canceled due to certain scenarios e.g. Reduceonly orders get canceled due to sufficient close orders posted, Trading session ends (IOC order expire, GTC order expire at session close, etc.)	
NEW_INSURANCE	Liquidation with Insurance Fund	
NEW_ADL	Counterparty Liquidation which takes Binance off the book	
TRIGGERING/TRIGGERED	Triggering/triggered of active algo order	
FINISHED	Final status of algo order, only used for WebSocket algo update	
*/
