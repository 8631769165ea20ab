/*
 * Bitget market-data entry point that registers a futures provider and a spot provider in
 * SymbolTypeDataProviders, keyed by symbol type, and then runs the base initialisation. Watchlist
 * and listing requests are not handled here, and each of those four overrides throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bitget.MarketData;

internal sealed class BitgetMarketDataProvider : BaseRootMarketDataProvider
{
    public BitgetMarketDataProvider(MarketDataProviderType type, IExchange exchange, Models.TradingSystem.ExchangeCredential? credential = null, HttpMessageHandler? handler = null) : base(type, exchange, credential, handler)
    {
    }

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
        // Both inner providers get this provider's Type, Exchange and the same handler, and the
        // two registrations are made before the base initialisation runs.
        SymbolTypeDataProviders.Add(SymbolType.Future, new BitgetFuturesMarketDataProvider(Type, Exchange, handler));
        SymbolTypeDataProviders.Add(SymbolType.Spot, new BitgetSpotMarketDataProvider(Type, Exchange, handler));
        base.InitInternalProviders(handler);
    }
}
