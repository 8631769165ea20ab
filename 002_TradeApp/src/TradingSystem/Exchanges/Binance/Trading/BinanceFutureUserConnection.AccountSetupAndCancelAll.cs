/*
 * Prepares the Binance futures user connection's account and cancels its orders in bulk.
 * Authorization asks the exchange authorizer for a listen key, releasing any previous one first,
 * and subscribes to its expiry. Initialization takes already fetched account data, regular open
 * orders and algo open orders and loads positions, leverage, ADL risk levels, assets and orders
 * into Owner.Account. Cancellation sends signed DELETE requests to the regular and algo
 * bulk-cancel endpoints at the same time and combines their results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using CommunityToolkit.HighPerformance.Buffers;
using MessagePack;
using Braroro.Enums;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading;

internal partial class BinanceFutureUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IAuthorizable, IBusSender
{
    /// <summary>
    /// Cancellation is checked only once, before authorization starts; the token is not passed to
    /// InitializeAccountAsync, so cancelling later does not interrupt it.
    /// </summary>
    private Func<CancellationToken, ValueTask<bool>> CreateAccountInitializer(string senderId)
    {
        return async cancellationToken =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!await InitializeAccountAsync(senderId).ConfigureAwait(false))
                return false;

            return true;
        };
    }

    /// <summary>
    /// Nothing is appended to the account until the position loop ends, so an InitializeException
    /// from a failed TrackPosition leaves the account without any of this data.
    /// </summary>
    private async Task InitializeFuturesInternal(BinanceFuturesAccount account, CancellationTokenSource cancellationTokenSource,
                                                 BinanceFuturesOrder[] openOrders, BinanceFuturesAlgoOrder[] openAlgoOrders)
    {
        var futurePositionSymbols = new List<Models.TradingSystem.Position>();
        var accountPositions = account.Positions;
        for (var i = 0; i < accountPositions.Length; i++)
        {
            var position = accountPositions[i];
            // Positions whose symbol is not known as a Future are skipped entirely, leverage
            // included.
            var symbol = Exchange.SymbolStorage[position.Symbol, SymbolType.Future];
            if (symbol == null)
                continue;
            // Leverage is recorded before ToPosition, so it is kept even when the position maps to
            // null and is not tracked.
            if (position.Leverage != null)
                Owner.Account.AddOrUpdateLeverage(symbol, null, null, position.Leverage.Value, false, Models.TradingSystem.Enums.LeverageSetupType.User);
            
            var trackPosition = position.ToPosition(Exchange);
            if (trackPosition == null)
                continue;
            if (await TrackPosition(trackPosition, cancellationTokenSource).ConfigureAwait(false) == false)
                throw new InitializeException();
            ScheduleAssetsRefresh();
            futurePositionSymbols.Add(trackPosition);
        }

        // ADL quantiles are requested only when at least one position was tracked; a null result
        // leaves every AdlRiskLevel unset.
        var currentAdlRank = futurePositionSymbols.Count == 0
            ? null
            : await LoadAdlQuantiles(cancellationTokenSource).ConfigureAwait(false);
        if (currentAdlRank != null)
        {
            // The lock covers both the cache swap and the reads from _adlRanks, so levels are
            // taken from one consistent snapshot.
            using var adlLockScope = _adlRankLock.EnterScope();
            ReplaceAdlCaches(currentAdlRank);
            foreach (var trackPosition in futurePositionSymbols)
            {
                if (trackPosition == null)
                    continue;
                trackPosition.AdlRiskLevel = GetAdlRiskLevel(_adlRanks, trackPosition);
            }
        }
        
        // Positions are appended only after their ADL levels are set, so they never appear in the
        // account without them.
        Owner.Account.Append(futurePositionSymbols);

        Owner.Account.Append(account.Assets.Select(x => x.ToAsset()));
        
        foreach (var binanceFuturesOrder in openOrders)
        {
            var order = binanceFuturesOrder.ToOrder(Exchange);
            if (order == null)
                continue;
            Owner.Account.Append(order);
        }
        
        foreach (var openAlgoOrder in openAlgoOrders)
        {
            var order = openAlgoOrder.ToOrder(Exchange);
            if (order == null)
                continue;
            // Only algo stop-limit and take-profit orders are marked Loading; other algo orders
            // are appended unchanged.
            if (order.Type == OrderType.StopLimit || order.Type == OrderType.TakeProfit)
                order.ModifyingStatus = OrderModifyingStatus.Loading;
            Owner.Account.Append(order);
        }

        // This runs even with no positions, so at least one asset refresh is always scheduled.
        ScheduleAssetsRefresh();
    }
    
    private async Task<bool> InitializeAccountAsync(string senderId)
    {
        LogManager.Logging(AppNotification.ListenKeyAuthorizationStarted, new object[] { Exchange.Type, SymbolType }, null);

        // On re-initialization the old key is detached from the authorizer before a new one is
        // requested.
        if (_listenKey != null)
            Exchange.Authorizer.RemoveListenKey(this);
        
        _listenKey = await Exchange.Authorizer.AuthorizeAsync(this).ConfigureAwait(false);

        // The old key has already been removed at this point, so a failed request leaves the
        // connection with no key at all.
        if (_listenKey == null)
        {
            LogManager.Logging(AppNotification.ListenKeyAuthorizationFailed, new object[] { Exchange.Type, SymbolType }, null);
            return false;
        }
        
        // The expiry handler is attached only to a key that was actually obtained.
        _listenKey.OnExpired += ListenKey_OnExpired;
        LogManager.Logging(AppNotification.ListenKeyAuthorizationAuthorized, new object[] { Exchange.Type, SymbolType }, null);
        return true;
    }
    
    /// <summary>
    /// Clears pending orders on a symbol.
    /// </summary>
    public async Task<bool> CancelAllOrders(Symbol symbol, string senderID)
    {
        var tasks = new List<Task<bool>>(2);
        var orders = Owner.Account.GetOrders();
        // Any regular order in the local book, in any status, triggers the regular cancel request,
        // but only algo orders still open trigger the algo request. Both checks look at
        // the whole account, not just this symbol.
        var hasRegular = orders.Exists(static x => x.Type is OrderType.Limit or OrderType.Market or OrderType.LimitGTD);
        var hasAlgo = orders.Exists(static x => x.Status == OrderStatus.Open && x.Type is not (OrderType.Limit or OrderType.Market or OrderType.LimitGTD));
        
        if (hasRegular) tasks.Add(CancelOpenOrders(symbol, "/fapi/v1/allOpenOrders", senderID));
        if (hasAlgo) tasks.Add(CancelOpenOrders(symbol, "/fapi/v1/algoOpenOrders", senderID));
        
        // With no matching orders the list is empty, and All over an empty array gives true, so no
        // request is sent. When both requests run, the result is true only if both succeed.
        return (await Task.WhenAll(tasks).ConfigureAwait(false)).All(static x => x);
    }
    
    /// <summary>
    /// General method for canceling orders.
    /// </summary>
    private async Task<bool> CancelOpenOrders(Symbol symbol, string url, string senderID)
    {
        var hasChanges = false;
        // The pattern fails both when _restService is null and when it is disposed.
        if (_restService is not { IsDisposed: false })
        {
            LogManager.Logging(AppNotification.RestServiceDisposed, "Binance.Futures.CancelAllOrders", null);
            return false;
        }

        var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "symbol", symbol.Name }
        };

        try
        {
            using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var response = await _restService.SendSignedAsync<BinanceAPIException>(
                                             url, HttpMethod.Delete, SyncDateTime,
                                             45000,
                                             cancellationTokenSource.Token, parameters, null)
                                            .ConfigureAwait(false);
            // The event carries only the symbol with an empty list, and the asset update is
            // started without being awaited.
            if (response.Code == 200)
            {
                OnOrdersCancelled?.Invoke(this, new OrdersCancelledEventArgs(symbol, new List<OrderCancelledEventArgs>()));
                UpdateAssetsAsync();
            }
            else throw new DefaultRestException(response.Message) { ApiException = response };
            // Reached only when nothing was thrown, so any failure returns false.
            hasChanges = true;
        }
        catch (DefaultRestException ex)
        {
            // API errors go to ProcessException together with the request parameters.
            ex.ProcessException(ExchangeType, SymbolType.Future, this, senderID, symbol, null, parameters);
        }
        catch (Exception ex)
        {
            // Every other exception is logged here, including cancellation by the 15-second token.
            LogManager.Logging(AppNotification.ExchangeCancelAllOrdersFailed, new object[] { Owner.Type, Owner.Settings.Title, symbol.Title }, ex);
        }

        return hasChanges;
    }
}
