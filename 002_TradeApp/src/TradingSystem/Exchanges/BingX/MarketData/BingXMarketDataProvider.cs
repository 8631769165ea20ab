/*
 * Serves BingX market data by delegating to one provider per symbol type. InitInternalProviders
 * registers a spot provider and a futures provider under their SymbolType keys, then runs the base
 * initialization. Watchlist and listing subscriptions are not offered here: all four of those
 * overrides throw NotSupportedException, so callers must not route those requests to this class.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Core;

namespace TradeApp.TradingSystem.Exchanges.BingX.MarketData;

internal sealed class BingXMarketDataProvider : BaseRootMarketDataProvider
{
    public BingXMarketDataProvider(MarketDataProviderType type, IExchange exchange, ExchangeCredential credential, HttpMessageHandler? handler = null) : base(type, exchange, credential, handler)
    {
        ArgumentNullException.ThrowIfNull(exchange);
    }

    public override void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        throw new NotSupportedException();
    }

    public override void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        throw new NotSupportedException();
    }

    public override void SubscribeListing(List<Symbol> symbols)
    {
        throw new NotSupportedException();
    }

    public override void UnsubscribeListing(Symbol symbols)
    {
        throw new NotSupportedException();
    }

    protected override void InitInternalProviders(HttpMessageHandler? handler)
    {
        // Both providers get the same handler, so a test handler passed to the constructor reaches
        // spot and futures alike.
        SymbolTypeDataProviders.Add(SymbolType.Spot, new BingXSpotMarketDataProvider(Type, Exchange, handler));
        SymbolTypeDataProviders.Add(SymbolType.Future, new BingXFuturesMarketDataProvider(Type, Exchange, handler));

        // The base initialization runs only after both BingX providers have been added.
        base.InitInternalProviders(handler);
    }
}
