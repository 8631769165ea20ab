/*
 * Drives a Bybit private connection's account re-initialization, socket teardown and reconnection,
 * and REST order placement. Each re-initialization takes a fresh cancellation source under a lock,
 * cancelling any run still in flight, and sets Status to Connected only when the retry pipeline
 * reports success. Order placement sends a signed POST with a 15-second token and stores the
 * elapsed milliseconds in order.Ping. It then raises OnOrderPlaced on success or, on failure,
 * clears the position's IsClosing flag and raises OnOrderCancelRequestFailed.
 * RequestUserTradesAsync pages through the user's trades to rebuild a position from them.
 */
using System.Diagnostics;
using System.Net.Http;
using Newtonsoft.Json;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bybit.Trading;

internal abstract partial class BybitBaseUserConnection(ExchangeType exchangeType, SymbolType symbolType)
    : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
    private async Task ApplyPrivateSocketMessage()
    {
        CancellationToken token;
        // The lock keeps the cancel, dispose and replace steps together, so a newer call cancels
        // the previous initialization before its own starts and only one source is current.
        using (_accountInitializationLock.EnterScope())
        {
            _accountInitializationCancellation?.Cancel();
            _accountInitializationCancellation?.Dispose();
            _accountInitializationCancellation = new CancellationTokenSource();
            token = _accountInitializationCancellation.Token;
        }

        bool res;
        using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            // The pipeline may run InitializeUserAccountAsync more than once; a true result is the
            // only outcome that changes Status below.
            res = await PollyPolicies.ReInitializeAccountPipeline.ExecuteAsync(_ => InitializeUserAccountAsync(), linkedSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            res = false;

            // A cancelled run with IsUmatchedIp set clears the flag, sets Status to Disconnected
            // and returns; any other cancellation or error just leaves Status as it was.
            if (IsUmatchedIp)
            {
                IsUmatchedIp = false;
                Status = ConnectionStatus.Disconnected;
                return;
            }
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
            res = false;
        }

        if (res)
        {
            Status = ConnectionStatus.Connected;
        }
    }

    /// <summary>
    /// Tears the subscription down and reinitializes the socket. On success, the given count is
    /// written back onto the watcher so the reconnection tally carries across the rebuild; without
    /// a watcher the initialization result is returned as is.
    /// </summary>
    private async Task<bool> ReconnectSocketWithSyncCheckAsync(int reconnectionCount)
    {
        await UnsubscribeSocketAsync().ConfigureAwait(false);

        bool initialized = await InitializeSocketAsync().ConfigureAwait(false);
        if (initialized && _socketReconnectionWatcher != null)
        {
            _socketReconnectionWatcher.ReconnectionCount = reconnectionCount;
            return true;
        }

        return initialized;
    }

    private async Task CloseSocketAsync()
    {
        // Отключает сокет
        if (SocketUserStream != null)
        {
            // Отключает все обработчики
            SocketUserStream.OnMessageReceived -= SocketUserStreamOnMessageReceived;
            // Handlers are detached before disposal so events from the closing stream no longer
            // reach this connection.
            SocketUserStream.OnReconnected -= SocketUserStreamOnReconnected;
            SocketUserStream.OnStatusChanged -= SocketUserStreamOnConnectionStatusChanged;

            await SocketUserStream.DisposeAsync().ConfigureAwait(false);
            SocketUserStream = null;
        }

        // The watcher's state is reset before it is disposed and dropped, and the owner is then
        // marked Disconnected whether or not a stream existed.
        _socketReconnectionWatcher?.ResetSocketState();
        _socketReconnectionWatcher?.Dispose();

        _socketReconnectionWatcher = null;

        ((BybitUserConnection)Owner).PrivateSocketStatus = PrivateSocketStatus.Disconnected;
    }

    private async Task PlaceStopLossOrder(Order order, string senderID)
    {
        // With no REST service or a disposed one, the call only logs and returns; no event is
        // raised and the order is left untouched.
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Bybit.{SymbolType}.PlaceStopLossOrder", null);
            return;
        }

        var queryParams = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "category", EnumsNET.Enums.AsString(BybitCategory)! },
                { "symbol", order.Symbol.Name },
                { "tpslMode", "Full" },
                { "positionIdx", 0 }
            };

        // Only StopLoss is accepted. Other types throw before the try block, so the exception
        // reaches the caller rather than the failure handlers below.
        switch (order.Type)
        {
            case OrderType.StopLoss:
                // StopPrice must have a value; it is passed through GetRealPrice and formatted
                // with the exchange's number format.
                queryParams.Add("stopLoss", order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(Exchange.NumberFormatInfo));
                break;
            default:
                throw new AppException(AppNotification.ExchangeOrderNotSupportedType, Owner.Type, order);
        }

        var stopWatch = Stopwatch.StartNew();

        try
        {
            var query = JsonConvert.SerializeObject(queryParams);
            using var cancelation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await RestService.SendSignedAsync<BybitRestResponse<object>>("/v5/position/trading-stop", HttpMethod.Post, SyncDateTime, 45000, cancelation.Token, content: query).ConfigureAwait(false);
            stopWatch.Stop();

            order.Ping = (uint)stopWatch.ElapsedMilliseconds;

            // The response body is not read, so the event carries the order's own IDs.
            OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(order.ExchangeOrderID, order.ClientID));
        }
        catch (DefaultRestException ex)
        {
            // Both failure paths stop the timer first so Ping still reflects the round trip, then
            // reset IsClosing on the linked position.
            stopWatch.Stop();
            order.Ping = (uint)stopWatch.ElapsedMilliseconds;
            if (order.Position != null)
            {
                order.Position.IsClosing = false;
            }

            OnOrderCancelRequestFailed?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            // Restricted-location errors are handled by the converter; all other REST errors go
            // through ProcessException.
            if (!BybitExceptionConverter.ProcessRestrictedLocationException(Exchange, ex))
            {
                ex.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, queryParams, out _);
            }
        }
        catch (Exception ex)
        {
            stopWatch.Stop();
            order.Ping = (uint)stopWatch.ElapsedMilliseconds;
            if (order.Position != null)
            {
                order.Position.IsClosing = false;
            }

            OnOrderCancelRequestFailed?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            ProgramCore.LogManager.Logging(AppNotification.ExchangePlaceOrderFailed, [Exchange.Type, Owner.Settings.Title, order], ex);
        }
        finally
        {
            // Records Ping only for a path that left the try block with the timer still running.
            if (stopWatch.IsRunning)
            {
                stopWatch.Stop();
                order.Ping = (uint)stopWatch.ElapsedMilliseconds;
            }
        }
    }

    /// <summary>
    /// Walks the user's trades page by page and subtracts each eligible trade from the position
    /// quantity, signed by side, until it reaches zero. For example, quantity 5 with buys of 3 and
    /// 2 gives 5-3=2, then 2-2=0. A short of -2 with a 2 sell gives -2-(2*-1)=0.
    /// </summary>
    private async Task<bool> RequestUserTradesAsync(Position position, CancellationTokenSource cancellationTokenSource)
    {
        Symbol symbol = position.Symbol;
        long remainingQuantity = position.Quantity;
        var trades = new List<Trade>();

        string? cursor = null;

        do
        {
            BybitRestMaxtrixResponse<BybitUserTrade>? response = await LoadSymbolTradesAsync(symbol, cursor, cancellationTokenSource).ConfigureAwait(false);
            // A failed page load returns false and leaves the position unchanged.
            if (response == null)
            {
                return false;
            }

            if (response.List.Length != 0)
            {
                foreach (BybitUserTrade data in response.List)
                {
                    if (data.CanBeAddedToPosition())
                    {
                        Trade? trade = BybitTradeMapper.ToTrade(data, Exchange, symbol.Type);

                        if (trade == null)
                        {
                            // A trade that cannot be mapped ends the scan of this page; if
                            // quantity is still left, the next page is requested.
                            break;
                        }

                        trades.Add(trade);

                        int sign = trade.Side == OrderSide.Sell ? -1 : 1;
                        remainingQuantity -= trade.Quantity * sign;

                        if (remainingQuantity == 0)
                        {
                            break;
                        }
                    }
                }

                // Requests the next page via NextPageCursor. The loop only ends through a return,
                // either on a null response or when a page is empty or fully matches.
                if (remainingQuantity != 0)
                {
                    cursor = response.NextPageCursor;
                    continue;
                }
            }

            if (remainingQuantity == 0)
            {
                // The collected trades are reversed, and the position's quantity and PnL are
                // zeroed before they are replayed through AddTrade.
                trades.Reverse();
                position.Quantity = 0;
                position.UnrealizedPnl = 0;

                foreach (Trade trade in trades)
                {
                    position.AddTrade(trade);
                }
            }
            else
            {
                // Reached when an empty page arrives while quantity is still unmatched.
                position.RestorePositionManually();
                ProgramCore.LogManager.Logging(AppNotification.RestorePositionTradeFailed, symbol.Name);
            }

            // Returns true for both a rebuilt position and a manual restore.
            return true;

        } while (true);
    }

    private async Task PlaceNewOrder(Order order, string senderID)
    {
        // Future stop losses go to the trading-stop path instead of order creation.
        if (OrderType.StopLoss == order.Type && order.Symbol.Type == SymbolType.Future)
        {
            await PlaceStopLossOrder(order, senderID).ConfigureAwait(false);
            return;
        }

        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Bybit.{SymbolType}.PlaceNewOrder", null);
            return;
        }

        // The query is built from the order, the category, the account type and the symbol's last
        // tick.
        Dictionary<string, object?> queryParams = GeneratePlaceOrderQuery(order, BybitCategory, ((BybitExchangeAccount)Owner.Account).AccountType, order.Symbol.LastTick);

        var stopWatch = Stopwatch.StartNew();

        try
        {
            string query = JsonConvert.SerializeObject(queryParams);
            using var cancelation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            BybitRestResponse<BybitOrderResult> response = await RestService.SendSignedAsync<BybitRestResponse<BybitOrderResult>>("/v5/order/create", HttpMethod.Post, SyncDateTime, 45000, cancelation.Token, content: query).ConfigureAwait(false);
            stopWatch.Stop();

            order.Ping = (uint)stopWatch.ElapsedMilliseconds;

            // A response without Result is thrown as a DefaultRestException, so it takes the same
            // failure path as a rejected request.
            BybitOrderResult result = response.Result ?? throw new DefaultRestException("Bybit response is missing its result.");

            // Unlike the stop-loss path, this event carries the IDs returned by the exchange.
            OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(result.OrderId, result.ClientOrderId));
        }
        catch (DefaultRestException ex)
        {
            stopWatch.Stop();
            order.Ping = (uint)stopWatch.ElapsedMilliseconds;
            if (order.Position != null)
            {
                order.Position.IsClosing = false;
            }

            OnOrderCancelRequestFailed?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            if (!BybitExceptionConverter.ProcessRestrictedLocationException(Exchange, ex))
            {
                _ = ex.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, queryParams);
            }
        }
        catch (Exception ex)
        {
            stopWatch.Stop();
            order.Ping = (uint)stopWatch.ElapsedMilliseconds;
            if (order.Position != null)
            {
                order.Position.IsClosing = false;
            }

            OnOrderCancelRequestFailed?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            ProgramCore.LogManager.Logging(AppNotification.ExchangePlaceOrderFailed, [Exchange.Type, Owner.Settings.Title, order], ex);
        }
        finally
        {
            if (stopWatch.IsRunning)
            {
                stopWatch.Stop();
                order.Ping = (uint)stopWatch.ElapsedMilliseconds;
            }
        }
    }
}
