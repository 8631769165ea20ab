/*
 * Cancels futures orders with signed REST DELETE requests: every open order for a symbol, one
 * order by client ID, or a batch of client IDs sent in groups of at most ten. Each method first
 * logs and returns when the REST service is missing or disposed, and limits each request with a
 * 15-second token. Results reach callers through the order-cancelled and cancelling-error events
 * instead of exceptions. Exchange errors go through ProcessException and other exceptions are
 * logged. The single and batch cancels record the round-trip time in each order's Ping, and a
 * helper lets only one listen-key verification run at a time.
 */
#nullable enable
using System.Globalization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Aster.Trading;

internal partial class AsterFuturesUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable,
    IAuthorizable, IBusSender
{
    public async Task<bool> CancelAllOrdersAsync(Symbol? symbol, string? senderID)
    {
        // The `?? true` makes a missing service count as disposed, so both cases log and return
        // false without sending anything.
        if (baseService?.IsDisposed ?? true)
        {
            LogManager.Logging(AppNotification.RestServiceDisposed, "Aster.Futures.CancelAllOrders", null);
            return false;
        }

        // The symbol is read with the null-forgiving operator, so callers must pass a non-null
        // symbol.
        Dictionary<string, object> payload = new(StringComparer.Ordinal) { { "symbol", symbol!.Name } };

        bool result = false;

        try
        {
            using CancellationTokenSource cancellationTokenSource = new(TimeSpan.FromSeconds(15));

            AsterAPIException response = await baseService
                .SendSignedAsync<AsterAPIException>("/fapi/v3/allOpenOrders", HttpMethod.Delete, SyncDateTime,
                AsterBaseRestService.DefaultRecvWindow, cancellationTokenSource.Token, payload)
                .ConfigureAwait(false)!;

            // Only a Code of 200 in the reply body counts as success. Any other code is thrown as
            // a DefaultRestException carrying the reply, so the first catch handles it.
            if (response.Code == 200)
            {
                // The event carries an empty list, so listeners learn the symbol but no individual
                // order IDs.
                __OrdersCancelled?.Invoke(this, new OrdersCancelledEventArgs(symbol, []));
                // The asset refresh is started without being awaited, so this method can return
                // true before balances change.
                _ = UpdateAssetsAsync();
            }
            else throw new DefaultRestException(response.Message) { ApiException = response };

            // This line runs only when nothing was thrown, so result stays false on every failure
            // path.
            result = true;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(ExchangeType, SymbolType.Future, this, senderID, symbol, query: payload);
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.ExchangeCancelAllOrdersFailed,
                [Owner.Type, Owner.Settings.Title, symbol.Title], ex);
        }

        return result;
    }

    public async Task CancelOrderAsync(Order order, string senderID)
    {
        if (baseService?.IsDisposed ?? true)
        {
            LogManager.Logging(AppNotification.RestServiceDisposed, "Aster.Futures.CancelOrder", null);
            return;
        }

        Dictionary<string, object> payload = new(StringComparer.Ordinal)
        {
            { "symbol", order.Symbol.Name },
            { "origClientOrderId", order.ClientID }
        };

        System.Diagnostics.Stopwatch swatch = System.Diagnostics.Stopwatch.StartNew();
        // Ping is cleared first, so it stays null until one of the paths below records a time.
        order.Ping = null;

        try
        {
            using CancellationTokenSource cancellationTokenSource = new(TimeSpan.FromSeconds(15));

            AsterOrder response = await baseService
                .SendSignedAsync<AsterOrder>("/fapi/v3/order", HttpMethod.Delete, SyncDateTime,
                AsterBaseRestService.DefaultRecvWindow, cancellationTokenSource.Token, payload).ConfigureAwait(false);

            swatch.Stop();
            // Ping holds the call's elapsed whole milliseconds; for example, 0.183 s is stored as
            // 183.
            order.Ping = (uint)swatch.ElapsedMilliseconds;

            // The IDs in this event come from the exchange reply, not from the local order.
            __OrderCancelled?.Invoke(this, new OrderCancelledEventArgs(response.OrderID.ToString(CultureInfo.InvariantCulture), response.ClientOrderID));
            // Here the asset refresh is awaited before the method returns.
            await UpdateAssetsAsync().ConfigureAwait(false);
        }
        catch (DefaultRestException ex)
        {
            swatch.Stop();
            order.Ping = (uint)swatch.ElapsedMilliseconds;

            // An "Unknown order" reply means the exchange no longer has the order. It is then
            // marked Cancelled locally and reported as cancelled with OrderNotExist set, rather
            // than as an error.
            if (ex.ApiException?.Message?.Contains("Unknown order", StringComparison.Ordinal) == true)
            {
                order.Status = OrderStatus.Cancelled;
                __OrderCancelled?.Invoke(this, new OrderCancelledEventArgs(order.ExchangeOrderID, order.ClientID)
                { OrderNotExist = true });
            }
            else __OrderCancellingError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));

            // This runs after either event above, so every exchange error is also passed to
            // ProcessException.
            ex.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, payload,
                out DateTime? timeToRepeatUtc);
        }
        catch (Exception ex)
        {
            swatch.Stop();
            order.Ping = (uint)swatch.ElapsedMilliseconds;
            LogManager.Logging(AppNotification.ExchangeCancelOrderFailed,
                [order, Exchange.Type, SymbolType, Owner.Settings.Title], ex);
            __OrderCancellingError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
        }
        finally
        {
            // The catch blocks already stop the watch, so this only records Ping if an exit path
            // left it running.
            if (swatch.IsRunning)
            {
                swatch.Stop();
                order.Ping = (uint)swatch.ElapsedMilliseconds;
            }
        }
    }

    public async Task CancelOrdersAsync(List<Order> orders, string senderID)
    {
        // An empty list returns before the disposal check, so nothing is logged.
        if (orders.Count == 0) return;

        if (baseService?.IsDisposed ?? true)
        {
            LogManager.Logging(AppNotification.RestServiceDisposed, "Aster.Futures.CancelOrders", null);
            return;
        }

        // The first order's symbol is used for the whole request, so all orders are expected to
        // share one symbol.
        Symbol symbol = orders.First().Symbol;
        Order[] buildOrders = [.. orders.Where(o => o.Status == OrderStatus.Open)];

        if (buildOrders.Length == 0) return;
        if (buildOrders.Length > 10)
        {
            // More than ten open orders are split into chunks of ten; for example, 23 become 10,
            // 10 and 3. Each chunk is sent by a recursive call that is not awaited, so this call
            // returns before any chunk completes.
            for (int i = 0; i < buildOrders.Length; i += 10)
                _ = CancelOrdersAsync([.. buildOrders[i..Math.Min(i + 10, buildOrders.Length)]], senderID);

            return;
        }

        Dictionary<string, object> payload = new(StringComparer.Ordinal) { { "symbol", symbol.Name } };
        // The client IDs go out as one bracketed, comma-separated string, for example "[a,b,c]".
        payload.Add("origClientOrderIdList", $"[{string.Join(',', buildOrders.Select(o => o.ClientID))}]");

        System.Diagnostics.Stopwatch swatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using CancellationTokenSource cancellationTokenSource = new(TimeSpan.FromSeconds(15));
            AsterFuturesModifyOrder[] response = await baseService
                .SendSignedAsync<AsterFuturesModifyOrder[]>("/fapi/v3/batchOrders", HttpMethod.Delete, SyncDateTime,
                AsterBaseRestService.DefaultRecvWindow, cancellationTokenSource.Token, payload).ConfigureAwait(false);

            swatch.Stop();
            for (int i = 0; i < response.Length; i++)
            {
                AsterFuturesModifyOrder item = response[i];
                // Reply items are paired with orders by index, so the reply must list its results
                // in the same order as the IDs that were sent.
                Order orderResult = buildOrders[i];
                orderResult.Ping = (uint)swatch.ElapsedMilliseconds;

                // A nonzero Code marks a failure for one item. It is wrapped in a
                // DefaultRestException only to route it through ProcessException, without
                // throwing, so the remaining items are still processed.
                if (item.Code != 0)
                {
                    __OrderCancellingError?.Invoke(this,
                        new OrderIdInfo(orderResult.ExchangeOrderID,
                        orderResult.ClientID));
                    new DefaultRestException(item.Message)
                    {
                        ApiException = new AsterAPIException(item.Message, item.Code)
                    }.ProcessException(ExchangeType, SymbolType.Future, this, senderID, orderResult.Symbol, orderResult, payload);
                }
                else __OrderCancelled?.Invoke(this, new OrderCancelledEventArgs(item.Id.ToString(CultureInfo.InvariantCulture), item.ClientOrderId));
            }
        }
        catch (DefaultRestException ex)
        {
            swatch.Stop();
            // When the whole request fails, every order in the original list is reported,
            // including those skipped because they were not Open. The IsClosing flag is cleared on
            // any attached position.
            foreach (Order order in orders)
            {
                order.Ping = (uint)swatch.ElapsedMilliseconds;
                if (order.Position is not null)
                    order.Position.IsClosing = false;

                __OrderCancellingError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                ex.ProcessException(ExchangeType, SymbolType.Future, this, senderID, order.Symbol, order, payload);
            }
        }
        catch (Exception ex)
        {
            swatch.Stop();
            foreach (Order order in orders)
            {
                order.Ping = (uint)swatch.ElapsedMilliseconds;
                __OrderCancellingError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                LogManager.Logging(AppNotification.ExchangeCancelOrderFailed,
                    [order, Exchange.Type, SymbolType, Owner.Settings.Title], ex);
            }
        }
        finally
        {
            // Calling Stop on a watch that is already stopped has no effect, so this is harmless
            // after the catch blocks.
            swatch.Stop();
        }
    }

    protected async Task<bool> WaitAuthorizationAsync(CancellationTokenSource cancellationTokenSource)
    {
        // The semaphore lets only one caller verify the listen key at a time, and the others wait
        // here.
        await _authWaitSemaphore.WaitAsync().ConfigureAwait(false);

        try
        {
            return await VerifyListenKeyAsync(null!, cancellationTokenSource).ConfigureAwait(false);
        }
        finally
        {
            // The release sits in finally so an exception during verification does not leave later
            // callers blocked.
            _authWaitSemaphore.Release();
        }
    }
}
