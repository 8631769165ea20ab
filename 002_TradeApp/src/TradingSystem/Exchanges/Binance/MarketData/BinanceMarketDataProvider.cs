/*
 * Root Binance market data provider that hands work to one provider per symbol type: futures and
 * spot, both registered when internal providers are initialized. Watchlist and listing
 * subscriptions are not handled at this level.
 */
using System;
using System.Collections.Generic;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Core.Enums;
using System.Net.Http;

namespace TradeApp.TradingSystem.Exchanges.Binance.MarketData;

internal sealed class BinanceMarketDataProvider(
    MarketDataProviderType type,
    IExchange exchange,
    ExchangeCredential? credential = null,
    HttpMessageHandler? handler = null)
    : BaseRootMarketDataProvider(type, exchange, credential, handler)
{
    /// <summary>
    /// All four watchlist and listing members throw NotSupportedException unconditionally, whatever
    /// symbols or flags are passed.
    /// </summary>
    public override void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
        => throw new NotSupportedException();

    public override void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
        => throw new NotSupportedException();

    public override void SubscribeListing(List<Symbol> symbols)
        => throw new NotSupportedException();

    public override void UnsubscribeListing(Symbol symbols)
        => throw new NotSupportedException();

    protected override void InitInternalProviders(HttpMessageHandler? handler)
    {
        // Only the futures provider is given the credential; the spot provider gets type, exchange
        // and handler alone.
        SymbolTypeDataProviders.Add(SymbolType.Future, new BinanceFutureMarketDataProvider(Type, Exchange, Credential, handler));
        SymbolTypeDataProviders.Add(SymbolType.Spot, new BinanceSpotMarketDataProvider(Type, Exchange, handler));
        // The base initialization runs only after both Future and Spot entries have been added.
        base.InitInternalProviders(handler);
    }
}
