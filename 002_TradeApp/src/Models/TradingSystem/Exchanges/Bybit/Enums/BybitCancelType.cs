namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

/// <summary>
/// Why an order was cancelled ("cancelType"); the reply's "UNKNOWN" reads as Unknown.
/// </summary>
enum BybitCancelType
{
    Unknown,
    CancelByUser,
    CancelByReduceOnly,
    CancelByPrepareLiq,
    CancelAllBeforeLiq,
    CancelByPrepareAdl,
    CancelAllBeforeAdl,
    CancelByAdmin,
    CancelBySettle,
    CancelByTpSlTsClear,
    CancelBySmp,
    CancelByDCP,
    CancelByRebalance,
    CancelByCannotAffordOrderCost,
}
