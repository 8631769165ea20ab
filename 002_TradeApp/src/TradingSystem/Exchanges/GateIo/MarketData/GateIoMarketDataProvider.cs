/*
 * Gate.io market data provider that splits work by symbol type. During internal setup it registers
 * a futures provider and a spot provider, then hands off to the base initialization. It reports
 * that server types apply. Watchlist and listing subscriptions are not offered here.
 */
using Braroro.Enums;
using System.Net.Http;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.TradingSystem.Exchanges.GateIo.MarketData;

sealed class GateIoMarketDataProvider(MarketDataProviderType type, IExchange exchange,
    ExchangeCredential credential, HttpMessageHandler? handler = null)
    : BaseRootMarketDataProvider(type, exchange, credential, handler)
{
    public override bool HasServerTypes => true;

    public override void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true,
        bool includeMarkPrice = false)
    {
        // Watchlist subscription is not available for this exchange, so any caller gets
        // NotSupportedException regardless of the flags passed.
        throw new NotSupportedException();
    }

    public override void UnsubscribeWatchlist(Symbol[] symbols,
        bool includeFundingRate = true, bool includeMarkPrice = false)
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
        // Both entries are added before the base InitInternalProviders runs, so the base step runs
        // with futures and spot already registered, each built from the same Type, Exchange and
        // handler.
        SymbolTypeDataProviders.Add(SymbolType.Future,
            new GateIoFuturesMarketDataProvider(Type, Exchange, handler));
        SymbolTypeDataProviders.Add(SymbolType.Spot,
            new GateIoSpotMarketDataProvider(Type, Exchange, handler));
        
        base.InitInternalProviders(handler);
    }
}
