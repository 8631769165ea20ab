/*
 * Spot sub-connection of the Braroro-linked Binance connection; it only passes the owner and
 * handler to the Binance spot base.
 */
using System.Net.Http;
using TradeApp.TradingSystem.Exchanges.Binance.Trading;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Binance.BraroroLink;

internal sealed class BinanceBraroroSpotUserConnection : BinanceSpotUserConnection
{
    public BinanceBraroroSpotUserConnection(IExchangeUserConnection owner, System.Net.Http.HttpMessageHandler? handler = null) : base(owner, handler)
    {
    }
}
