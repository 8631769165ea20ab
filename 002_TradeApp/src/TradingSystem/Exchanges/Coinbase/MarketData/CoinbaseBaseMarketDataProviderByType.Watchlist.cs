/*
 * Socket callbacks: watchlist payloads go through the shared dispatcher without fixed targets, and
 * listing payloads go straight to the listing trade handler.
 */
using System;

namespace TradeApp.TradingSystem.Exchanges.Coinbase.MarketData;

internal partial class CoinbaseBaseMarketDataProviderByType
{
    private void OnWatchlistMessage(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
    {
        ProcessSocketMessage(socket, data, receivedAtMs);
    }

    private void OnListingMessage(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
    {
        ProcessListingTradeMessage(data, receivedAtMs);
    }
}
