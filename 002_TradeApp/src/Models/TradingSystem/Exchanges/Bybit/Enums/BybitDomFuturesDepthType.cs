/*
 * Bybit futures depth choice: Combined (0), Thousand, TwoHandred or Fifty. Each member has its own
 * Description string.
 */
using System.ComponentModel;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

enum BybitDomFuturesDepthType
{
    [Description("BybitFuturesDepthCombined")]Combined = 0,
    [Description("BybitFuturesDepthThousand")] Thousand = 1,
    [Description("BybitFuturesDepthTwoHandred")] TwoHandred = 2,
    [Description("BybitFuturesDepthFifty")] Fifty = 3
}
