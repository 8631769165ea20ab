/*
 * Bybit order types. UNKNOWN is 0, followed by Limit, Market and LimitMaker.
 */
using System.Runtime.CompilerServices;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

enum BybitOrderType
{
    UNKNOWN = 0,
    Limit = 1,
    Market = 2,
    LimitMaker = 3
}
