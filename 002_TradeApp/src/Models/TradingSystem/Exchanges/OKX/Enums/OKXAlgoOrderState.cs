/*
 * OKX algo order states, with Unknown as the default zero value.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;

public enum OKXAlgoOrderState
{
    Unknown,
    live,
    pause,
    effective,
    partially_effective,
    canceled,
    order_failed
}
