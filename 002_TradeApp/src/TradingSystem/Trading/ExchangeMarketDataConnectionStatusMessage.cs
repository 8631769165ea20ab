/*
 * Pairs a market data provider with a connection status, so receivers of this message can tell
 * which provider the status belongs to.
 */
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Trading;

internal sealed record ExchangeMarketDataConnectionStatusMessage
{
    public ExchangeMarketDataConnectionStatusMessage(
        IMarketDataProvider provider,
        ConnectionStatus connectionStatus)
    {
        Provider = provider;
        ConnectionStatus = connectionStatus;
    }

    public IMarketDataProvider Provider { get; init; }

    public ConnectionStatus ConnectionStatus { get; init; }
}
