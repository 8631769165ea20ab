/*
 * Serves market data for this exchange through sub-providers keyed by symbol type, not through
 * subscriptions of its own. InitInternalProviders registers a spot and a futures sub-provider and
 * then runs the base initialization, while the watchlist and listing subscribe and unsubscribe
 * calls throw NotSupportedException.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net.Http;
using TradeApp.Core.Extensions;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;
using TradeApp.TradingSystem.Exchanges.Kucoin;
using System.Threading.Tasks.Sources;
using TradeApp.Models;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.MarketData;

internal sealed class KucoinMarketDataProvider : BaseRootMarketDataProvider
{
    public KucoinMarketDataProvider(MarketDataProviderType type, IExchange exchange, Models.TradingSystem.ExchangeCredential credential, HttpMessageHandler? handler = null) :
        base(type, exchange, credential, handler)
    {
    }

    /// <summary>
    /// All four watchlist and listing overrides throw NotSupportedException whatever the arguments,
    /// so none of them reaches the sub-providers.
    /// </summary>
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
        // Both entries are added before the base call, so the base initialization runs with the
        // spot and futures providers already registered.
        SymbolTypeDataProviders.Add(SymbolType.Spot, new KucoinSpotMarketDataProvider(Type, Exchange, handler));
        SymbolTypeDataProviders.Add(SymbolType.Future, new KucoinFuturesMarketDataProvider(Type, Exchange, handler));
        base.InitInternalProviders(handler);
    }
}
