/*
 * Bybit stop order kinds. Unknown is 0 and UNKNOWN is 10; they are distinct members that differ
 * only in case.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

enum BybitStopOrderType
{
    Unknown,
    TakeProfit,
    StopLoss,
    TrailingStop,
    Stop,
    PartialStopLoss,
    PartialTakeProfit,
    TrailingProfit,
    tpslOrder,    
    /*Bidirectional tp/sl order*/
    BidirectionalTpslOrder,
    UNKNOWN
}
