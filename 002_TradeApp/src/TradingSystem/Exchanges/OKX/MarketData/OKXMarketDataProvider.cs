/*
 * Builds the OKX root market data provider, which splits work by symbol type. On initialization it
 * registers one by-type provider for futures and one for spot, each given the same provider type,
 * exchange and HTTP handler, and then lets the base class finish. Watchlist and listing calls are
 * not offered here and throw.
 */
using System.Net.Http;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.OKX.MarketData;

/// <summary>
/// Маркет дата провайдер OKX.
/// </summary>
internal sealed class OKXMarketDataProvider : BaseRootMarketDataProvider
{
    /// <summary>
    /// Конструктор класса.
    /// </summary>
    /// <param name="type">Тип синглтона.</param>
    /// <param name="exchange">Биржа.</param>
    /// <param name="credential">Учётные данные биржи.</param>
    public OKXMarketDataProvider(MarketDataProviderType type, IExchange exchange, ExchangeCredential? credential = null,
        HttpMessageHandler? handler = null) : base(type, exchange, credential, handler)
    {
    }

    /// <inheritdoc />
    public override void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        // Throws whatever the symbols or flags are.
        throw new NotSupportedException();
    }

    /// <inheritdoc />
    public override void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        throw new NotSupportedException();
    }

    /// <inheritdoc />
    public override void SubscribeListing(List<Symbol> symbols)
    {
        // Throws for any list, including an empty one.
        throw new NotSupportedException();
    }

    /// <inheritdoc />
    public override void UnsubscribeListing(Symbol symbols)
    {
        throw new NotSupportedException();
    }

    /// <inheritdoc />
    protected override void InitInternalProviders(HttpMessageHandler? handler)
    {
        // The by-type providers receive no credential; only the base constructor gets it.
        SymbolTypeDataProviders.Add(SymbolType.Future, new OKXMarketDataByTypeProvider(Type, SymbolType.Future,
            Exchange, handler));

        SymbolTypeDataProviders.Add(SymbolType.Spot, new OKXMarketDataByTypeProvider(Type, SymbolType.Spot,
            Exchange, handler));
        
        // Runs after both entries are added, so the base step sees the Future and Spot providers.
        base.InitInternalProviders(handler);
    }
}
