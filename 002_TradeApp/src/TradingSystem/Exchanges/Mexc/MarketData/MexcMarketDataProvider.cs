/*
 * Provides MEXC market data through a root provider that registers separate spot and futures inner
 * providers, keyed by SymbolType, in InitInternalProviders and then runs the base initialisation.
 * Watchlist and listing subscribe and unsubscribe calls are unsupported and throw
 * NotSupportedException.
 */
using System.Net.Http;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Mexc.MarketData;

internal sealed class MexcMarketDataProvider : BaseRootMarketDataProvider
{
	public MexcMarketDataProvider(
		MarketDataProviderType type,
		IExchange exchange,
		ExchangeCredential credential,
		HttpMessageHandler? handler = default)
		: base(type, exchange, credential, handler)
	{
		// Runs after base(...) has already received the exchange, so a null exchange reaches the
		// base constructor before this throws.
		ArgumentNullException.ThrowIfNull(exchange);
	}

	public override void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true,
		bool includeMarkPrice = false)
	{
		throw new NotSupportedException();
	}

	public override void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true,
		bool includeMarkPrice = false)
	{
		throw new NotSupportedException();
	}

	public override void SubscribeListing(List<Symbol> symbols)
	{
		// MEXC не поддерживает листинг
		throw new NotSupportedException();
	}

	public override void UnsubscribeListing(Symbol symbols)
	{
		// MEXC не поддерживает листинг
		throw new NotSupportedException();
	}

	protected override void InitInternalProviders(HttpMessageHandler? handler)
	{
		SymbolTypeDataProviders.Add(SymbolType.Spot, new MexcSpotMarketDataProvider(Type, Exchange, handler));
		SymbolTypeDataProviders.Add(SymbolType.Future, new MexcFuturesMarketDataProvider(Type, Exchange, handler));

		// Called after both registrations so the base step sees the spot and futures entries.
		base.InitInternalProviders(handler);
	}
}
