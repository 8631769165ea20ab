namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;

/// <summary>
/// EXPIRED_IN_MATCH at 8 pushes NEW_INSURANCE through FINISHED one higher than in AsterOrderStatus,
/// so the two enums' numbers diverge after EXPIRED.
/// </summary>
enum BinanceOrderStatus
{
    Unknown = 0,
    NEW = 1,
    PARTIALLY_FILLED = 2,
    FILLED = 3,
    CANCELED = 4,
    PENDING_CANCEL = 5,
    REJECTED = 6,
    EXPIRED = 7,
    EXPIRED_IN_MATCH = 8,
    NEW_INSURANCE = 9,
    NEW_ADL = 10,
    TRIGGERING = 11,
    TRIGGERED = 12,
    /// <summary>
    /// Per the table below, FINISHED appears only in websocket algo updates.
    /// </summary>
    FINISHED = 13,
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
