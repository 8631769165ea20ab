/*
 * Bybit execution kinds numbered 0 to 8, from plain Trade through the split events.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

enum BybitTradeType
{
    Trade=0,
    AdlTrade=1,
    Funding=2,
    BustTrade = 3,
    Settle=4,
    Delivery=5,
    CorporateAction=6,
    ForwardSplitOpen = 7,
    ReverseSplitOpen = 8,
}
