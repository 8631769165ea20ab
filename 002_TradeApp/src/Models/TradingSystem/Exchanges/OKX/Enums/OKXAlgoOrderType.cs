/*
 * OKX algo order kinds, with Unknown as the default zero value.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;

public enum OKXAlgoOrderType
{
    Unknown,
    conditional,
    oco,
    trigger,
    move_order_stop,
    iceberg,
    twap
}
