/*
 * Runs the lifecycle and account-level work of a per-user Bitget futures connection. It tears down
 * subscriptions and background loops, sets leverage through a signed REST call, refreshes
 * auto-deleveraging ranks for open positions and loads futures account balances at start. The
 * socket task and the polling task are stopped the same way: under a lock the token source and
 * task are copied out and the fields set to null, then outside the lock the token is cancelled,
 * the task is awaited with cancellation swallowed, and the source is disposed. Leverage is written
 * back to the owner's account only when the exchange confirms success and returns a value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using JetBrains.Annotations;
using Newtonsoft.Json;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bitget.Trading;

/// <summary>
/// Класс подключения к Bitget Futures для конкретного пользователя
/// </summary>
/// <seealso cref="BitgetBaseUserConnection" />
internal sealed partial class BitgetFutureUserConnection : BitgetBaseUserConnection
{
    /// <inheritdoc />
    protected override async Task UnSubscribe()
    {
        // Handlers are detached before the base teardown so that delisting and ADL ranking
        // callbacks are no longer wired to this connection while it shuts down.
        TradingCore.SymbolsManager.OnDelisting -= OnDelisting;
        UnSubscribeFromPositionADLRankingEvent();

        await base.UnSubscribe()
                  .ConfigureAwait(false);

        CancellationTokenSource? token;
        Task? wsTask;

        // The fields are copied and cleared inside the lock so that a concurrent or repeated call
        // finds null and skips the cancel, and the token source is disposed once. The waiting
        // happens after the lock because C# does not allow await inside a lock statement.
        lock (connectionLock)
        {
            token = connectionCts;
            wsTask = connectionTask;
            connectionCts = null;
            connectionTask = null;
        }

        if (token is not null)
        {
            await token.CancelAsync()
                       .ConfigureAwait(false);

            try
            {
                try
                {
                    // Awaiting the task makes teardown finish only after the socket loop has
                    // exited. Cancellation is the expected outcome and is ignored, while any other
                    // exception propagates after the finally block disposes the token.
                    if (wsTask is not null) await wsTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // ignored
                }
            }
            finally
            {
                token.Dispose();
            }
        }
    }

    /// <summary>
    /// Останавливает фоновую задачу опроса
    /// </summary>
    private async Task StopPollingAsync()
    {
        CancellationTokenSource? token;
        Task? task;

        // This uses the same swap-then-cancel pattern as UnSubscribe, applied to the polling loop
        // and guarded by its own lock.
        lock (pollingLock)
        {
            token = pollingCts;
            task = pollingTask;
            pollingCts = null;
            pollingTask = null;
        }

        if (token is not null)
        {
            await token.CancelAsync()
                       .ConfigureAwait(false);

            try
            {
                try
                {
                    if (task is not null) await task.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // ignored
                }
            }
            finally
            {
                token.Dispose();
            }
        }
    }

    /// <inheritdoc />
    protected override async Task<bool> InternalSetLeverage(Symbol symbol, decimal leverage, CancellationTokenSource? cancellationTokenSource = null)
    {
        try
        {
            #region Генерация body ордера

            // The margin coin and the product type are both derived from the symbol type together
            // with its quote asset.
            var marginCoin = symbol.Type.ConvertToMarginCoin(symbol.QuoteAsset);

            var bodyDict = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["symbol"] = symbol.Name,
                ["marginCoin"] = marginCoin,
                ["productType"] = symbol.Type.ConvertToSymbolTypeString(symbol.QuoteAsset)
            };

            // The "F0" format drops all decimals, so a leverage of 12.6 becomes "13". The
            // invariant culture keeps the text free of locale separators.
            var levStr = leverage.ToString("F0", CultureInfo.InvariantCulture);

            // Cross margin sends one "leverage" value. Every other mode sends the same value as
            // both "longLeverage" and "shortLeverage".
            if (Owner.Settings.MarginMode == MarginMode.CrossMarginMode)
            {
                bodyDict.Add("leverage", levStr);
            }
            else
            {
                bodyDict.Add("longLeverage", levStr);
                bodyDict.Add("shortLeverage", levStr);
            }

            #endregion

            var body = JsonConvert.SerializeObject(bodyDict);
            // The 15-second local timeout is created every time but is used only when the caller
            // passes no token source. The finally block disposes it in both cases.
            CancellationTokenSource? localCts = new(TimeSpan.FromSeconds(15));
            try
            {
                var token = cancellationTokenSource?.Token ?? localCts!.Token;

                var response = await RestService.SendSignedAsync<BitgetRestResponse<BitgetFuturesSetLeverageResponse>>("/api/v2/mix/account/set-leverage",
                                                                                                                        HttpMethod.Post,
                                                                                                                        SyncDateTime,
                                                                                                                        45000,
                                                                                                                        token,
                                                                                                                        null,
                                                                                                                        body)
                                                .ConfigureAwait(false);

                // The call succeeds only when the response code is 0 and Data carries a leverage
                // value. Any other reply falls through to return false without touching the
                // account. The stored leverage is the one the exchange returns, not the requested
                // one.
                if (response?.Code == 0)
                {
                    if (response.Data?.Leverage is not null)
                    {
                        Owner.Account.AddOrUpdateLeverage(symbol,
                                                          null,
                                                          null,
                                                          (decimal)response.Data.Leverage.Value,
                                                          useNotification: true,
                                                          LeverageSetupType.User);

                        return true;
                    }
                }
            }
            finally
            {
                if (localCts is not null) localCts.Dispose();
            }
        }
        catch (DefaultRestException exception)
        {
            // REST-specific errors go through their own processing, and all other exceptions are
            // logged with the owner type. Both paths return false instead of rethrowing.
            exception.ProcessException(Exchange.Type, SymbolType.Future);
            return false;
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLeverageException,
                                           new object[] { Owner.Type, exception },
                                           exception);

            return false;
        }

        return false;
    }

    /// <inheritdoc />
    protected override async Task<bool> ActualizeAccountInner(CancellationToken token = default)
    {
        // Ranks are only requested while the connection is Connected; otherwise the refresh
        // reports failure.
        if (Status != ConnectionStatus.Connected)
        {
            return false;
        }

        var positions = GetPositions();

        // With no open positions there is nothing to rank, so this counts as success without a
        // request.
        if (positions.Count == 0)
        {
            return true;
        }

        // The linked source passes the caller's cancellation through to the rank request, and the
        // using declaration disposes it when the method returns.
        using var localCTS = CancellationTokenSource.CreateLinkedTokenSource(token);

        var adls = await GetPositionAdlRanks(localCTS)
                       .ConfigureAwait(false);

        // A null rank result counts as failure. Otherwise the result of applying the ranks to the
        // positions is returned.
        return adls is not null && UpdateAdlRanks(adls, positions);
    }

    /// <inheritdoc />
    public override async Task Init()
    {
        var list = await GetFuturesAccounts(marginCoin: null)
                         .ConfigureAwait(false);

        // When the account request returns null, nothing is appended and no message is published.
        if (list is not null)
        {
            // Each account entry is converted to an asset and appended. The whole account object
            // is then sent to the trading system under a newly generated identifier.
            Owner.Account.Append(list.Select(x => x.ToAsset()));

            ProgramCore.BusService.SendMessage(this,
                                               TradingCore.TradingSystem,
                                               Owner.Account,
                                               GuidUtility.GenerateNotCryptoQualityGuid());
        }
    }
}
