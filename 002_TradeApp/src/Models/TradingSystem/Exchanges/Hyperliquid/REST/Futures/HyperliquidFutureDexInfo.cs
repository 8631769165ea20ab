/*
 * A list of futures symbol sets, one HyperliquidFuturesSymbolsInfo per element, adding no members.
 */
using System.Collections.Generic;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST.Futures;

internal sealed class HyperliquidFutureDexInfo: List<HyperliquidFuturesSymbolsInfo>
{
    public HyperliquidFutureDexInfo()
    {
    }
}
