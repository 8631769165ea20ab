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
using static TradeApp.Core.ProgramCore.CoreApplication;
using static TradeApp.Core.ProgramCore.DatabaseManager;
using static TradeApp.Core.ProgramCore.WebManager;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.Trading
{
    internal sealed partial class KucoinFuturesUserConnection : KucoinBaseUserConnection
    {
        /// <summary>
        /// Retrieves the account information asynchronously.
        /// </summary>
        /// <param name="cancellationTokenSource">The cancellation token source used to cancel the operation.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains a list of KucoinFuturesAccount objects, or null if any of the accounts fail to load.</returns>
        public sealed override async Task<List<KucoinFuturesAccount>> GetAccountAsync(CancellationTokenSource cancellationTokenSource = null)
        {
            var tasks = new List<Task<KucoinFuturesAccount>>(2)
            {
                LoadAccount("USDT", cancellationTokenSource),
                LoadAccount("USDC", cancellationTokenSource)
            };

            // Both currencies are requested concurrently; each LoadAccount catches its own
            // exceptions and returns null, so WhenAll itself does not throw for request failures.
            var result = await Task.WhenAll(tasks).ConfigureAwait(false);

            var accounts = new List<KucoinFuturesAccount>();

            foreach (var kucoinAccount in result)
            {
                // All-or-nothing: if either currency fails, the caller gets null rather than a
                // partial list.
                if (kucoinAccount == null)
                    return null;

                accounts.Add(kucoinAccount);
            }

            return accounts;
        }

        /// <summary>
        /// Loads the account information for the specified Kucoin currency.
        /// </summary>
        /// <param name="kucoinCurrency">The Kucoin currency for which to load the account information.</param>
        /// <param name="cancellationTokenSource">The cancellation token source used to cancel the operation.</param>
        /// <returns>A <see cref="KucoinFuturesAccount"/> object representing the loaded account information, or null if the REST service is unavailable or an exception occurs.</returns>
        private async Task<KucoinFuturesAccount> LoadAccount(string kucoinCurrency, CancellationTokenSource cancellationTokenSource)
        {
            // A null or disposed RestService is treated the same way, logged and reported as a
            // failed load without sending anything.
            if (RestService?.IsDisposed ?? true)
            {
                LogManager.Logging(AppNotification.RestServiceDisposed, $"Kucoin.Futures.LoadAccount.{kucoinCurrency}");

                return null;
            }

            try
            {
                var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    {
                        "currency", kucoinCurrency
                    }
                };

                // With no caller source a fresh one is created so the 120-second cap below still
                // applies; the linked source is disposed when the method returns.
                using var linkedCts = cancellationTokenSource == null
                   ? new CancellationTokenSource()
                   : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

                // Overall cap of 120 seconds on top of the 45000 passed to the request; whichever
                // fires first cancels the call.
                linkedCts.CancelAfter(TimeSpan.FromSeconds(120));

                var kucoinResult = await RestService.SendSignedAsync<KucoinRestResponse<KucoinFuturesAccount>>(
                    "/api/v1/account-overview", HttpMethod.Get, SyncDateTime, 45000, linkedCts.Token, parameters).ConfigureAwait(false);

                return kucoinResult.Data;
            }
            catch (DefaultRestException exception)
            {
                exception.ProcessException(ExchangeType, SymbolType, this);
            }
            catch (Exception exception)
            {
                LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, exception);
            }

            return null;
        }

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
                // Outside cross margin no request is made and the method returns null.
                if (Owner.Settings.MarginMode == MarginMode.CrossMargin)
                {
                    var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        {
                            "symbol", symbol.Name
                        }
                    };

                    var kucoinResult = await RestService.SendSignedAsync<KucoinRestResponse<KucoinFuturesCrossLeverageResponse>>(
                       "/api/v2/getCrossUserLeverage", HttpMethod.Get, SyncDateTime, 45000, cancellationToken, parameters).ConfigureAwait(false);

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
                using var apiTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(120));

                // A caller-supplied source replaces the 120-second timeout entirely rather than
                // being combined with it; the timeout applies only when none is given.
                var cancellationToken = cancellationTokenSource?.Token ?? apiTimeout.Token;

                if (Owner.Settings.MarginMode == MarginMode.CrossMargin)
                {
                    var parameters = new Dictionary<string, object>(1, StringComparer.OrdinalIgnoreCase)
                    {
                        {
                            "symbol", symbol.Name
                        }
                    };

                    var kucoinResult = await RestService.SendSignedAsync<KucoinRestResponse<KucoinFuturesCrossRiskTier[]>>(
                        "/api/v2/batchGetCrossOrderLimit", HttpMethod.Get, SyncDateTime, 45000, cancellationToken, parameters).ConfigureAwait(false);

                    // Cross and isolated modes return different tier types, both exposed through
                    // IKucoinFuturesRiskTier; a missing response yields null.
                    return kucoinResult?.Data;
                }
                else
                {
                    // In isolated mode the symbol is part of the path instead of a query
                    // parameter.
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

            return null;
        }

        #region KucoinOrder

        /// <summary>
        /// Retrieves the active orders asynchronously.
        /// </summary>
        /// <param name="cancellationTokenSource">The cancellation token source used to cancel the operation.</param>
        /// <returns>A list of active Kucoin futures orders, or null if the request fails.</returns>
        public async Task<List<KucoinFuturesOrder>> GetActiveOrdersAsync(CancellationTokenSource cancellationTokenSource)
        {
            // Page size; a page holding exactly this many items is taken to mean more pages may
            // follow.
            int count = 500;

            var kucoinOrders = new List<KucoinFuturesOrder>();

            var parameters = new Dictionary<string, object>(2, StringComparer.OrdinalIgnoreCase)
            {
                {
                    "pageSize", count
                },
                {
                    "currentPage", 1
                }
            };

            // In cross margin only trigger orders are requested.
            if (Owner.Settings.MarginMode == MarginMode.CrossMargin)
                parameters.Add("type", "TRIGGER");

            try
            {
                KucoinRestResponse<KucoinRestDataList<KucoinFuturesOrder>> kucoinResult;

                do
                {
                    kucoinResult = await RestService.SendSignedAsync<KucoinRestResponse<KucoinRestDataList<KucoinFuturesOrder>>>(
                        "/api/v1/orders", HttpMethod.Get, SyncDateTime, 45000, cancellationTokenSource.Token, parameters)
                       .ConfigureAwait(false);

                    // A response without data ends paging; orders already collected are still
                    // returned.
                    if (kucoinResult.Data == null)
                        break;

                    // Only orders with status "active" are kept, but the paging test below counts
                    // the unfiltered items.
                    kucoinOrders.AddRange(kucoinResult.Data.Items.Where(x => x.Status is "active"));

                    // The next page is derived from the page the server reports, for example 1
                    // becomes 2, rather than from a local counter.
                    parameters["currentPage"] = kucoinResult.Data.CurrentPage + 1;
                } while (kucoinResult.Data.Items.Count == count);

                // Any failure during paging discards the pages already fetched and the method
                // returns null.
                return kucoinOrders;
            }
            catch (DefaultRestException exception)
            {
                exception.ProcessException(ExchangeType, SymbolType, this);
            }
            catch (Exception exception)
            {
                LogManager.Logging(AppNotification.KucoinGetActiveOrdersException, $"Kucoin.GetActiveOrders.{Owner.SymbolType}", exception);
            }

            return null;
        }

        #endregion
    }
}
