/*
 * Spot-market connection type for the Braroro-linked Bybit user connection; it only forwards its
 * owner and optional HTTP handler to the base spot connection.
 */
using System.Net.Http;
using TradeApp.TradingSystem.Exchanges.Bybit.Trading;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Bybit.BraroroLink;

internal sealed class BybitBraroroSpotUserConnection : BybitSpotUserConnection
{
    public BybitBraroroSpotUserConnection(IExchangeUserConnection owner, HttpMessageHandler? handler = null)
        : base(owner, handler)
    {
    }
}
