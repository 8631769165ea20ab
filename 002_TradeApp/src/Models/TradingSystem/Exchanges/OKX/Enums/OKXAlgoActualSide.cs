/*
 * Two lowercase members, sl and tp, valued 0 and 1 by default.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;

enum OKXAlgoActualSide
{
    sl,
    tp
}
