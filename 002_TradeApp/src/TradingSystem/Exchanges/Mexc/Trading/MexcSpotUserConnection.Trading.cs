/*
 * Loads the user's open orders and recent trades for a symbol through signed REST calls, and
 * cancels and re-places edited orders in batches. LoadOpenOrders and LoadOrderTrades return null
 * when the REST service is null or disposed, or when a call throws. They pass a RestException to
 * its own handler and log any other exception. GetSymbolTradesAsync maps the loaded trades and
 * hands them to the owner's account. The update methods pair modified and original orders by
 * index, skip stop orders, cancel originals in groups of at most 20 and start placing replacements
 * without awaiting them.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;
using TradeApp.TradingSystem.Interfaces;
using RestException = TradeApp.Models.TradingSystem.DefaultRestException;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Mexc.Trading;

internal sealed partial class MexcSpotUserConnection
{
    public async Task<MexcSpotOrder[]?> LoadOpenOrders(CancellationTokenSource? cancellationTokenSource = default)
    {
        // The null-conditional comparison is true both when _restService is null and when it
        // reports disposed, so neither case reaches the request.
        if (_restService?.IsDisposed != false)
        {
            return default;
        }

        try
        {
            // With a caller source the linked token cancels when either the caller cancels or the
            // 120-second limit below fires; without one only the limit applies. The using disposes
            // the source once the awaited call ends.
            using var linkedTokenSource = cancellationTokenSource is null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            linkedTokenSource.CancelAfter(TimeSpan.FromSeconds(120));

            return await _restService.SendSignedAsync<MexcSpotOrder[]>(
                    "/api/v3/openOrders",
                    HttpMethod.Get,
                    SyncDateTime,
                    45_000,
                    linkedTokenSource.Token)
                .ConfigureAwait(false);
        }
        catch (RestException restException)
        {
            restException.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception exception)
        {
            LogManager.Logging(
                AppNotification.ExchangeLoadOpenOrdersFailed,
                new object[] { _owner.Type, SymbolType, _owner.Settings.Title },
                exception);
        }

        // Reached only after an exception was handled, so null means the orders could not be
        // loaded, not that none are open.
        return default;
    }

    private async Task<T?> LoadEntities<T>(Func<CancellationTokenSource, Task<T?>> loadFunc, CancellationTokenSource? cancellationTokenSource = default)
    {
        var entities = await loadFunc(cancellationTokenSource!).ConfigureAwait(false);

        // A null result is thrown as an initialization failure, so the user stream below is
        // connected only after entities have loaded.
        if (entities is null)
        {
            throw new InitializeException();
        }

        // When no source was supplied, a fresh one is created for the stream connection.
        await ConnectUserStreamAsync(cancellationTokenSource ?? new CancellationTokenSource()).ConfigureAwait(false);
        return entities;
    }

    public async Task<MexcSpotUserTrade[]?> LoadOrderTrades(Symbol symbol)
    {
        if (_restService?.IsDisposed != false)
        {
            return default;
        }

        var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["symbol"] = symbol.Name,
            ["limit"] = 100
        };

        try
        {
            // This call takes no caller token, so only the 120-second limit can cancel it.
            using var linkedTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(120));

            return await _restService.SendSignedAsync<MexcSpotUserTrade[]>(
                    "/api/v3/myTrades",
                    HttpMethod.Get,
                    SyncDateTime,
                    45_000,
                    linkedTokenSource.Token,
                    query: parameters)
                .ConfigureAwait(false);
        }
        catch (RestException restException)
        {
            restException.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception exception)
        {
            LogManager.Logging(
                AppNotification.ExchangeLoadTradesFailed,
                new object[] { symbol.Name, _owner.Type, SymbolType, _owner.Settings.Title },
                exception);
        }

        return default;
    }

    public async Task GetSymbolTradesAsync(Symbol symbol)
    {
        var trades = await LoadOrderTrades(symbol).ConfigureAwait(false);

        if (trades is null)
        {
            // A failed or skipped load leaves the account's daily trades untouched.
            return;
        }

        var symbolTrades = new List<Trade>(trades.Length);

        foreach (var trade in trades)
        {
            // Trades the mapper turns into null are dropped, so the list given to
            // UpdateDailyTrades can be shorter than the response, or empty.
            var symbolTrade = MexcTradeMapper.ToTrade(trade, Exchange, symbol.Type);
            if (symbolTrade is not null)
            {
                symbolTrades.Add(symbolTrade);
            }
        }

        _owner.Account.UpdateDailyTrades(symbol, symbolTrades);
    }

    public async Task ExecuteUpdateOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string senderID)
    {
        const int batchSize = 20;
        var cancelOrders = new List<Order>(batchSize);
        var batchCount = 0;

        for (var index = 0; index < modifiedOrders.Count; index++)
        {
            // Skipping a stop order still advances index, keeping originalOrders[index] paired
            // with modifiedOrders[index]; originalOrders needs at least as many items as
            // modifiedOrders.
            if (modifiedOrders[index].Type is OrderType.StopLimit or OrderType.StopMarket)
            {
                continue;
            }

            // With 45 eligible orders, the 21st and 41st each flush a full batch of 20 and wait
            // 100 ms first. The remaining 5 are cancelled after the loop, giving three cancel
            // calls.
            if (batchCount == batchSize)
            {
                await CancelOrdersAsync(cancelOrders, senderID).ConfigureAwait(false);

                batchCount = 0;
                cancelOrders = new List<Order>(batchSize);
                await Task.Delay(100).ConfigureAwait(false);
            }

            cancelOrders.Add(originalOrders[index]);
            ++batchCount;
        }

        if (cancelOrders.Count > 0)
        {
            await CancelOrdersAsync(cancelOrders, senderID).ConfigureAwait(false);
        }

        // Placement starts only after every cancel batch has been awaited. The returned tasks are
        // discarded, so their completion and exceptions are not observed here.
        foreach (var order in modifiedOrders)
        {
            _ = PlaceNewOrder(order, senderID);
        }
    }

    /// <summary>
    /// Unlike the three-argument overload, each batch's replacements start right after that batch's
    /// originals are cancelled, before the next batch is collected.
    /// </summary>
    private async Task CancelReplaceOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string senderID, Guid chainID)
    {
        const int batchSize = 20;
        var cancelReplaceOrders = new List<Order>(batchSize);
        var cancelOrders = new List<Order>(batchSize);
        var batchCount = 0;

        for (var index = 0; index < modifiedOrders.Count; index++)
        {
            if (modifiedOrders[index].Type is OrderType.StopLimit or OrderType.StopMarket)
            {
                continue;
            }

            if (batchCount == batchSize)
            {
                await CancelOrdersAsync(cancelOrders, senderID).ConfigureAwait(false);
                // Placement of the batch is fire-and-forget; the 100 ms delay then paces the next
                // cancel request.
                _ = PlaceOrdersAsync(cancelReplaceOrders, senderID);

                batchCount = 0;
                cancelReplaceOrders = new List<Order>(batchSize);
                cancelOrders = new List<Order>(batchSize);
                await Task.Delay(100).ConfigureAwait(false);
            }

            cancelReplaceOrders.Add(modifiedOrders[index]);
            cancelOrders.Add(originalOrders[index]);
            ++batchCount;
        }

        // Flushes the last partial batch; with no eligible orders, neither call is made.
        if (cancelReplaceOrders.Count > 0)
        {
            await CancelOrdersAsync(cancelOrders, senderID).ConfigureAwait(false);
            _ = PlaceOrdersAsync(cancelReplaceOrders, senderID);
        }
    }

    public async Task ExecuteUpdateOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string senderID, Guid chainID)
    {
        // The first modified order's symbol stands for the whole list; an empty list returns
        // without doing anything.
        var symbol = modifiedOrders.Count == 0 ? null : modifiedOrders[0].Symbol;

        if (symbol is null)
        {
            return;
        }

        if (symbol.IsBrowserOnly && !string.IsNullOrWhiteSpace(_owner.Settings.Credential.BrowserUserToken))
        {
            await CancelReplaceOrdersAsync(modifiedOrders, originalOrders, senderID, chainID).ConfigureAwait(false);
        }
        else
        {
            await CancelReplaceOrdersAsync(modifiedOrders, originalOrders, senderID, chainID).ConfigureAwait(false);
        }
    }
}
