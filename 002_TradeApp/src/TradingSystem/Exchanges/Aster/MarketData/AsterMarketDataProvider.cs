/*
 * An Aster market data provider that routes work by symbol type to separate futures and spot
 * providers and does not support watchlist or listing subscriptions. Each of those four overrides
 * throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using EnumsNET;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.TradingSystem.Exchanges.Aster.MarketData;

internal sealed class AsterMarketDataProvider : BaseRootMarketDataProvider
{

	public AsterMarketDataProvider(MarketDataProviderType type, IExchange exchange, ExchangeCredential credential, HttpMessageHandler? handler = null) : base(type, exchange, credential, handler)
	{
	}

	/// <inheritdoc />
	public override void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false) => throw new NotSupportedException();

	/// <inheritdoc />
	public override void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false) => throw new NotSupportedException();

	/// <inheritdoc />
	public override void SubscribeListing(List<Symbol> symbols) => throw new NotSupportedException();

	/// <inheritdoc />
	public override void UnsubscribeListing(Symbol symbols) => throw new NotSupportedException();

	/// <summary>
	/// Registers one futures and one spot provider under their SymbolType keys, both built from
	/// this provider's Type, Exchange and the same optional handler, then calls the base
	/// implementation.
	/// </summary>
	protected override void InitInternalProviders(HttpMessageHandler? handler)
	{
		SymbolTypeDataProviders.Add(SymbolType.Future, new AsterFuturesMarketDataProvider(Type, Exchange, handler));
		SymbolTypeDataProviders.Add(SymbolType.Spot, new AsterSpotMarketDataProvider(Type, Exchange, handler));

		base.InitInternalProviders(handler);
	}
}
