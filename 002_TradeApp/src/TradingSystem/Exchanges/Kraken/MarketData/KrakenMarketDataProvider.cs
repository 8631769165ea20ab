/*
 * Root Kraken market data provider that routes work to one internal provider per symbol type, spot
 * and futures, held in a map inherited from the base class. Watchlist and listing subscriptions
 * are not offered here, and every call to them throws NotSupportedException.
 */
using System.Net.Http;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Kraken.MarketData;

internal sealed class KrakenMarketDataProvider(
    MarketDataProviderType type,
    IExchange exchange,
    ExchangeCredential credential = null,
    HttpMessageHandler? handler = null) : BaseRootMarketDataProvider(type, exchange, credential, handler)
{
    public override void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
        => throw new NotSupportedException();

    public override void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
        => throw new NotSupportedException();

    public override void SubscribeListing(List<Symbol> symbols)
        => throw new NotSupportedException();

    public override void UnsubscribeListing(Symbol symbols)
        => throw new NotSupportedException();

    /// <summary>
    /// Registers the spot and futures providers with this provider's type, exchange and handler,
    /// then hands off to the base initialisation.
    /// </summary>
    protected override void InitInternalProviders(HttpMessageHandler? handler)
    {
        SymbolTypeDataProviders.Add(SymbolType.Spot, new KrakenSpotMarketDataProvider(Type, Exchange, handler));
        SymbolTypeDataProviders.Add(SymbolType.Future, new KrakenFuturesMarketDataProvider(Type, Exchange, handler));

        base.InitInternalProviders(handler);
    }
}
