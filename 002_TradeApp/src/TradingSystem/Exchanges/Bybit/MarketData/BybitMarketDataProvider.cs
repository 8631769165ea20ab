/*
 * Acts as the root Bybit market-data provider. It registers one per-type provider for futures and
 * one for spot, and it reports combined depth support. Watchlist and listing subscriptions are
 * rejected with NotSupportedException. ResetRateLimitBanState clears its own ban flag and passes
 * the reset to every registered provider that is a BybitBaseMarketDataByTypeProvider.
 */
using static TradeApp.Core.ProgramCore;
using MessagePack;
using SpanJson;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using static TradeApp.Core.ProgramCore;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using TradeApp.TradingSystem.Trading;
using EnumsNET;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;

namespace TradeApp.TradingSystem.Exchanges.Bybit.MarketData
{
    internal sealed class BybitMarketDataProvider : BaseRootMarketDataProvider
    {
        public BybitMarketDataProvider(
            MarketDataProviderType type,
            IExchange exchange,
            ExchangeCredential? credential = null,
            HttpMessageHandler? handler = null)
            : base(type, exchange, credential, handler)
        { }

        public override bool HasCombinedDepth => true;

        public override void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
        {
            // Watchlists are not offered here, so any caller gets NotSupportedException; the three
            // methods below behave the same way.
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

        internal void ResetRateLimitBanState()
        {
            // The root flag is cleared first, then each Bybit per-type provider is reset;
            // providers of any other type are skipped.
            IsBanned = false;
            foreach (var provider in SymbolTypeDataProviders.Values)
            {
                if (provider is BybitBaseMarketDataByTypeProvider bybitProvider)
                {
                    bybitProvider.ResetRateLimitBanState();
                }
            }
        }

        protected override void InitInternalProviders(HttpMessageHandler? handler)
        {
            // Futures and spot providers are added before base.InitInternalProviders, so both
            // entries exist when the base step runs.
            SymbolTypeDataProviders.Add(SymbolType.Future, new BybitFuturesMarketDataProvider(Type, Exchange, handler));
            SymbolTypeDataProviders.Add(SymbolType.Spot, new BybitSpotMarketDataProvider(Type, Exchange, handler));
            base.InitInternalProviders(handler);
        }
    }
}
