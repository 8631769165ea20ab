/*
 * Fetches per-symbol leverage and risk-limit data for the Kucoin futures user connection through
 * signed REST GET requests, and picks the endpoint by the owner's margin mode. Both methods send
 * REST errors to ProcessException, log any other failure, and return null instead of throwing, so
 * callers must handle a null result.
 */
using Newtonsoft.Json.Linq;
using SpanJson.Internal;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;
using Braroro.Enums;
using static TradeApp.Core.ProgramCore;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.Trading
{
    internal sealed partial class KucoinFuturesUserConnection : KucoinBaseUserConnection
    {
        /// <summary>
        /// Loads the cross leverage asynchronously for the specified symbol.
        /// </summary>
        /// <param name="symbol">The symbol for which to load the cross leverage.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the operation.</param>
        /// <returns>The cross leverage response from the Kucoin exchange.</returns>
        public async Task<KucoinFuturesCrossLeverageResponse> LoadCrossLeverageAsync(Symbol symbol, CancellationToken cancellationToken)
        {
            try
            {
                // In any mode other than cross, no request is sent and the method falls through to
                // return null.
                if (Owner.Settings.MarginMode == MarginMode.Cross)
                {
                    var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        {
                            "symbol", symbol.Name
                        }
                    };

                    var kucoinResult = await RestService.SendSignedAsync<KucoinRestResponse<KucoinFuturesCrossLeverageResponse>>(
                       "/api/v2/getCrossUserLeverage", HttpMethod.Get, SyncDateTime, 45000, cancellationToken, parameters).ConfigureAwait(false);

                    // Data is read without a null check, so a null response raises an exception
                    // that the general catch logs, and null is returned.
                    return kucoinResult.Data;
                }
            }
            catch (DefaultRestException exception)
            {
                exception.ProcessException(Exchange.Type, SymbolType.Future);
            }
            catch (Exception exception)
            {
                LogManager.Logging(AppNotification.ExchangeLeverageException, new object[] { Owner.Type, exception }, exception);
            }

            // Reached for non-cross margin modes or after either catch block has handled a
            // failure.
            return null;
        }

        /// <summary>
        /// Loads the risk tier for the specified symbol.
        /// </summary>
        /// <param name="symbol">The symbol for which to load the risk tier.</param>
        /// <param name="cancellationTokenSource">The cancellation token source.</param>
        /// <returns>An array of KucoinFuturesRiskTier objects representing the risk tiers.</returns>
        public async Task<IKucoinFuturesRiskTier[]> LoadRiskTierAsync(Symbol symbol, CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                // This 120-second source is disposed when the method exits, and it only limits the
                // request when the caller passes no source.
                using var apiTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(120));

                // A caller-supplied source takes precedence, so in that case the 120-second limit
                // does not apply.
                var cancellationToken = cancellationTokenSource?.Token ?? apiTimeout.Token;

                if (Owner.Settings.MarginMode == MarginMode.Cross)
                {
                    var parameters = new Dictionary<string, object>(1, StringComparer.OrdinalIgnoreCase)
                    {
                        {
                            "symbol", symbol.Name
                        }
                    };

                    // The cross endpoint takes the symbol as a query parameter and returns
                    // cross-specific tier objects.
                    var kucoinResult = await RestService.SendSignedAsync<KucoinRestResponse<KucoinFuturesCrossRiskTier[]>>(
                        "/api/v2/batchGetCrossOrderLimit", HttpMethod.Get, SyncDateTime, 45000, cancellationToken, parameters).ConfigureAwait(false);

                    // A null response yields null here rather than an exception.
                    return kucoinResult?.Data;
                }
                else
                {
                    // In isolated mode the symbol name is appended to the path instead of being
                    // sent as a parameter. The isolated tier array is returned through the shared
                    // IKucoinFuturesRiskTier[] type.
                    var kucoinResult = await RestService.SendSignedAsync<KucoinRestResponse<KucoinFuturesIsolatedRiskTier[]>>(
                        "/api/v1/contracts/risk-limit/" + symbol.Name, HttpMethod.Get, SyncDateTime, 45000, cancellationToken).ConfigureAwait(false);

                    return kucoinResult?.Data;
                }
            }
            catch (DefaultRestException exception)
            {
                exception.ProcessException(Exchange.Type, SymbolType.Future);
            }
            catch (Exception exception)
            {
                LogManager.Logging(AppNotification.ExchangeLeverageException, new object[] { Owner.Type, exception }, exception);
            }

            // Only reached after an exception has been processed or logged.
            return null;
        }

    }
}
