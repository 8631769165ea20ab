/*
 * Polls per-symbol leverage from the exchange and loads open orders, futures accounts and risk
 * tiers over REST for a futures user connection. LoadLeverage runs as a loop until its token is
 * cancelled. Each pass walks a snapshot of the symbols in _leveragesUpdateTargetSymbols, fetches
 * each account through GetAccount, and pushes any changed leverage into Owner.Account and the
 * message bus. LoadOpenOrders and LoadFuturesAccounts send one request per product type (USDT and
 * USDC futures) in parallel and merge the results. The per-request helpers log or route their
 * errors and return null instead of throwing.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;
using TradeApp.Models.TradingSystem.Leverages;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;
using TradeApp.TradingSystem.Messages;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.TradingSystem.Exchanges.Bitget.Trading;

internal sealed partial class BitgetFutureUserConnection : BitgetBaseUserConnection
{
    #region RestRequests

    /// <summary>
    /// Background polling loop that keeps running until the token is cancelled. A cancellation
    /// surfacing as OperationCanceledException ends the task normally.
    /// </summary>
    private async Task LoadLeverage(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Copies the keys into a list so each pass iterates over a fixed snapshot. Symbols
                // added or removed meanwhile are picked up on the next pass.
                List<Symbol> symbols = [.. _leveragesUpdateTargetSymbols.Keys];
                if (symbols.Count > 0)
                {
                    foreach (Symbol symbol in symbols)
                    {
                        BitgetFuturesAccountBySymbol? accounts =
                            await GetAccount(symbol, token).ConfigureAwait(false);
                        if (accounts is not null)
                        {
                            // Cross margin takes the single account leverage. Otherwise the lower
                            // of the isolated long and short values is used, with a missing side
                            // counted as -1. For example, long 20 and short 10 give 10, while long
                            // 20 with no short value gives -1, which the next check skips.
                            var leverage = Owner.Settings.MarginMode switch
                            {
                                MarginMode.Cross => accounts.Leverage,
                                _ => Math.Min(accounts.IsolatedLongLeverage ?? -1,
                                    accounts.IsolatedShortLeverage ?? -1)
                            };

                            // Updates only when a real value was found and it differs from the
                            // leverage already recorded, so unchanged symbols produce no update or
                            // message.
                            if (leverage is not null
                                && leverage != -1
                                && Owner.Account.GetCurrentLeverage(symbol) != leverage)
                            {
                                LeverageBounds leverageBounds = Owner.Account.GetLeverageBounds(symbol);

                                // Clamps to the symbol's maximum bound. If the exchange reports 75
                                // and the bound is 50, then 50 is stored.
                                Owner.Account.AddOrUpdateLeverage(symbol, null, null,
                                    Math.Min(leverageBounds.MaxLeverage, leverage.Value), false,
                                    LeverageSetupType.User);

                                // Notifies the DOM view model, keyed by the symbol's hash so the
                                // message reaches the views for that symbol.
                                ProgramCore.BusService.SendMessage(this, typeof(DomViewModel),
                                    new LeverageChangedMessage(symbol, Owner, leverage.Value), symbol.GetHashCode());
                            }
                        }

                        // A random pause of 0–499 ms between symbols spaces out the per-symbol
                        // account requests.
                        await Task.Delay(Random.Shared.Next(0, 500), token).ConfigureAwait(false);
                    }
                }

                // Waits 5 seconds between passes, including passes where there were no symbols to
                // check.
                await Task.Delay(5000, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop retries after the same 5 second pause.
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLeverageException, ex);
                await Task.Delay(5000, token).ConfigureAwait(false);
            }
        }
    }

    #endregion

    #region AccountRequests

    /// <summary>
    /// Returns null if either product type fails, so callers never mistake a partial list for the
    /// full set of open orders.
    /// </summary>
    private async Task<List<BitgetFuturesOrder>?> LoadOpenOrders(CancellationTokenSource? cancellationTokenSource = null)
    {
        var futuresTasks = new List<Task<List<BitgetFuturesOrder>?>>(2)
        {
            ////USDT
            LoadOpenOrders(BitgetSymbolType.USDT_FUTURES, cancellationTokenSource),

            ////USDC
            LoadOpenOrders(BitgetSymbolType.USDC_FUTURES, cancellationTokenSource)
        };


        // Both product-type requests run concurrently, and results are read only after both
        // finish.
        List<BitgetFuturesOrder>?[] futuresResults = await Task.WhenAll(futuresTasks).ConfigureAwait(false);
        var concatenatedOrders = new List<BitgetFuturesOrder>();
        foreach (List<BitgetFuturesOrder>? futuresOrders in futuresResults)
        {
            if (futuresOrders is null)
            {
                return null;
            }

            concatenatedOrders.AddRange(futuresOrders);
        }

        return concatenatedOrders;
    }

    #endregion

    /// <summary>
    /// Same fan-out and merge as LoadOpenOrders, applied to account data. A null from either
    /// product type makes the whole result null.
    /// </summary>
    private async Task<List<BitgetFuturesAccount>?> LoadFuturesAccounts(
        CancellationTokenSource? cancellationTokenSource = null)
    {
        var futuresTasks = new List<Task<BitgetFuturesAccount[]?>>(2)
        {
            LoadFuturesAccountsByProductType(BitgetSymbolType.USDT_FUTURES, cancellationTokenSource),
            LoadFuturesAccountsByProductType(BitgetSymbolType.USDC_FUTURES, cancellationTokenSource)
        };

        BitgetFuturesAccount[]?[] futuresResults = await Task.WhenAll(futuresTasks).ConfigureAwait(false);
        var concatenatedOrders = new List<BitgetFuturesAccount>();
        foreach (BitgetFuturesAccount[]? futuresOrders in futuresResults)
        {
            if (futuresOrders is null)
            {
                return null;
            }

            concatenatedOrders.AddRange(futuresOrders);
        }

        return concatenatedOrders;
    }


    private async Task<BitgetFuturesAccount[]?> LoadFuturesAccountsByProductType(
        BitgetSymbolType productType,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        // With no REST service, or a disposed one, the problem is logged and null is returned
        // without sending a request.
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed,
                $"{nameof(Bitget)}.Futures.LoadAccount");
            return null;
        }

        try
        {
            Dictionary<string, object?> parameters = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["productType"] = productType.GetEnumMemberValue()
            };

            // Links to the caller's source when there is one, so either the caller or the 120
            // second timeout below can cancel the request. Otherwise a standalone source carries
            // only the timeout.
            var linkedCts = cancellationTokenSource is null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            try
            {
                linkedCts.CancelAfter(TimeSpan.FromSeconds(120));

                // Signed GET for the product type's account list, stamped with SyncDateTime.
                BitgetRestResponse<BitgetFuturesAccount[]> response = await
                    RestService.SendSignedAsync<BitgetRestResponse<BitgetFuturesAccount[]>>(
                        "/api/v2/mix/account/accounts",
                        HttpMethod.Get,
                        SyncDateTime,
                        45000,
                        linkedCts.Token,
                        query: parameters).ConfigureAwait(false);

                return response.Data;
            }
            finally
            {
                // Disposed in finally so the timer behind CancelAfter is released even when the
                // request throws.
                linkedCts.Dispose();
            }
        }
        catch (DefaultRestException ex)
        {
            // REST errors are handed to ProcessException with this connection. Execution then
            // falls through to return null.
            ex.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed,
                new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, ex);
        }

        return null;
    }

    /// <summary>
    /// Public, unsigned request for a symbol's position-leverage tiers.
    /// </summary>
    private async Task<BitgetFuturesRiskTier[]?> LoadRiskTiers(
        Symbol symbol,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        try
        {
            // The product type is derived from the symbol's type together with its quote asset.
            Dictionary<string, object?> parameters = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["productType"] =
                    BitgetEnumConverters.ConvertToSymbolTypeString(symbol.Type, symbol.QuoteAsset),
                ["symbol"] = symbol.Name
            };

            CancellationTokenSource timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            try
            {
                // When the caller supplies a source, its token replaces the 120 second timeout
                // token, so the timeout only applies to calls made without one.
                CancellationToken token = cancellationTokenSource?.Token ?? timeoutCts.Token;
                BitgetRestResponse<BitgetFuturesRiskTier[]> response =
                    await RestService.SendPublicAsync<BitgetRestResponse<BitgetFuturesRiskTier[]>>(
                        "/api/v2/mix/market/query-position-lever",
                        HttpMethod.Get,
                        token,
                        parameters).ConfigureAwait(false);

                return response.Data;
            }
            finally
            {
                timeoutCts.Dispose();
            }
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType.Future);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLeverageException,
                new object[] { Owner.Type, ex }, ex);
        }

        // Reached after any handled failure, so null means the tiers could not be loaded.
        return null;
    }
}
