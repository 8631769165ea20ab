/*
 * Defines two Coinbase providers. The futures provider only fixes USDC as its default asset and
 * Future as its symbol type. The root provider throws NotSupportedException for watchlist and
 * listing subscriptions. It registers a spot provider in InitInternalProviders before calling the
 * base method.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Coinbase.MarketData
{
    /// <summary>
    /// Coinbase futures market data provider.
    /// </summary>
    internal sealed class CoinbaseFuturesMarketDataProvider : CoinbaseBaseMarketDataProviderByType
    {
        public CoinbaseFuturesMarketDataProvider(MarketDataProviderType type, IExchange exchange, HttpMessageHandler handler = null) : base(type, exchange, handler)
        {
        }

        /// <summary>
        /// The futures provider reports USDC, whereas the spot provider reports USD.
        /// </summary>
        public override string DefaultAsset => "USDC";

        protected override SymbolType SymbolType => SymbolType.Future;
    }

    /// <summary>
    /// Coinbase Advanced Trade market data provider.
    /// </summary>
    internal sealed class CoinbaseMarketDataProvider : BaseRootMarketDataProvider
    {
        public CoinbaseMarketDataProvider(MarketDataProviderType type, IExchange exchange, ExchangeCredential credential = null, HttpMessageHandler handler = null) : base(type, exchange, credential, handler)
        {
        }

        /// <summary>
        /// All four subscription overrides throw, so callers must avoid watchlist and listing calls
        /// for this exchange.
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

        protected override void InitInternalProviders(HttpMessageHandler handler)
        {
            // Only the spot provider is registered here, before delegating to the base method.
            SymbolTypeDataProviders.Add(SymbolType.Spot, new CoinbaseSpotMarketDataProvider(Type, Exchange, handler));

            base.InitInternalProviders(handler);
        }
    }
}
