/*
 * Provides UpBit market data by handing spot data to an UpBitSpotMarketDataProvider that is
 * registered during initialization. Watchlist and listing subscriptions throw
 * NotSupportedException. A static helper turns a subscription type and symbols into an
 * UpbitSocketRequest for the socket feed.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.UpBit.Socket;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.UpBit.MarketData
{
	/// <inheritdoc />
	internal sealed class UpBitMarketDataProvider : BaseRootMarketDataProvider
	{
		public UpBitMarketDataProvider(MarketDataProviderType type, IExchange exchange, ExchangeCredential credential = null,
			HttpMessageHandler handler = null)
			: base(type, exchange, credential, handler)
		{
		}

		/// <summary>
		/// Watchlist and listing subscriptions are not offered for this exchange, so all four
		/// overrides throw NotSupportedException whatever arguments they get.
		/// </summary>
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
			throw new NotSupportedException();
		}

		public override void UnsubscribeListing(Symbol symbols)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Spot is the only symbol type registered. It is added before the base call so that base
		/// initialization can already find it in SymbolTypeDataProviders.
		/// </summary>
		protected override void InitInternalProviders(HttpMessageHandler handler)
		{
			SymbolTypeDataProviders.Add(SymbolType.Spot,
				new UpBitSpotMarketDataProvider(Type, Exchange, handler));

			base.InitInternalProviders(handler);
		}
	}

	/// <summary>Static class for creating subscription request strings for UpBit market data</summary>
	internal static class UpBitMarketDataProviderHelper
	{
		/// <summary>
		/// Maps Tickers to "ticker", Trades to "trade" and OrderBook to "orderbook". Any other type
		/// gets an empty channel name. The final flag is false only for Tickers.
		/// </summary>
		internal static UpbitSocketRequest GetSubscriptionRequest(SubscriptionType type, IEnumerable<string> symbols)
		{
			var channel = type switch
			{
				SubscriptionType.Tickers => "ticker",
				SubscriptionType.Trades => "trade",
				SubscriptionType.OrderBook => "orderbook",
				_ => string.Empty
			};

			return new UpbitSocketRequest(channel, symbols,
				type != SubscriptionType.Tickers);
		}
	}
}
