/*
 * Fetches the futures symbol list with a public POST to the info endpoint, maps the response into
 * Symbol objects and initializes each one against this provider. Requests for other symbol types
 * go through the exchange-level provider. A missing or disposed REST service, or any exception,
 * yields an empty list, and exceptions are logged.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Models.Configuration;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST.Futures;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid.MarketData;

    internal sealed class HyperliquidFutureMarketDataProvider : HyperliquidBaseMarketDataByTypeProvider
    {
        public HyperliquidFutureMarketDataProvider(MarketDataProviderType type, IExchange exchange, HttpMessageHandler handler = null)
            : base(type, exchange, handler)
        {
            // Fixes this provider to futures; the same value is also written into the failure log
            // entries below.
            SymbolType = SymbolType.Future;
        }

        /// <summary>
        /// The indexer does not resolve types itself; it hands every lookup to the exchange's root
        /// market data provider.
        /// </summary>
        public override IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

        public override async Task<List<Symbol>> GetSymbolsInfoAsync(CancellationTokenSource cancellationTokenSource = null)
        {
            var restService = RestService;
            // A null or disposed REST service skips the request entirely and returns an empty
            // list.
            if (restService?.IsDisposed ?? true)
                return [];

            try
            {
                // When the caller passes a source, the linked source lets either the caller or the
                // 120-second timeout cancel the request, and the using statement disposes only
                // this local source, never the caller's.
                using var tokenSource = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                tokenSource.CancelAfter(TimeSpan.FromSeconds(120));
                var res = await restService.SendPublicAsync<HyperliquidFutureDexInfo>(
                    "/info",
                    System.Net.Http.HttpMethod.Post,
                    tokenSource.Token,
                    null,
                    HyperliquidConsts.GetFuturesSymbolsQuery).ConfigureAwait(false);
                // If the response cannot be cast to the futures symbol list, the exception lands
                // in the general catch and an empty list is returned.
                var symbols = HyperliquidSymbolMapper.ToSymbols((List<HyperliquidFuturesSymbolsInfo>)res, Exchange);
                symbols.ForEach(a => a.Initialize(this));
                return symbols;
            }
            catch(DefaultRestException e) {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType, "MarketData"], e);
            }
            catch (Exception e)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType, "MarketData"], e);
            }

            return [];
        }
    }
