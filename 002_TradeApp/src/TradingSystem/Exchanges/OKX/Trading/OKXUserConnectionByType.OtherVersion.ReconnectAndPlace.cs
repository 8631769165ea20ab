/*
 * Handles recovery and order placement for one OKX user connection of a single symbol type. When a
 * subscription fails, every socket is stopped and the owner is asked to reconnect. When one socket
 * drops, only the user or business stream is rebuilt, its subscriptions are restored, and its
 * retry count moves to the new socket's policy. Positions are rebuilt by paging trade history, and
 * the user data stream is restarted under a retry policy; the shared socketPipelineTokenSource
 * makes each restart cancel the one before it. Orders go to the plain or algo endpoint, or to the
 * close-mode path, and the round-trip time is stored in order.Ping.
 */
using MessagePack;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.OKX.Trading
{
    internal partial class OKXUserConnectionByType(OKXExchangeConnection exchange, SymbolType symbolType)
        : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
    {
        private async Task HandleSubscriptionFailureAsync(WebSocketState socketState)
        {
            ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionFailed, [ExchangeType, SymbolType]);

            // The counter on the state passed in is zeroed before the sockets are stopped.
            socketState.ReconnectionCount = 0;

            await StopAllWebSocketsForReconnectionAsync().ConfigureAwait(false);

            // This call is not awaited, so the method finishes once the sockets are stopped.
            Owner.ReconnectAsync();
        }

        /// <summary>
        /// Returns false for any socket that is neither the user stream nor the business stream,
        /// and also when restoring its subscriptions fails.
        /// </summary>
        private async Task<bool> HandleReconnectionAsync(ExchangeWebSocket socket, int reconnectionCount)
        {
            // Выбираем правильный метод в зависимости от типа сокета
            bool isUserStream = socket == SocketUserStream;
            bool isBusinessStream = socket == SocketBusinessStream;

            if (!isUserStream && !isBusinessStream)
                return false;

            // The stream kind is decided before recreation, and the property is read again
            // afterwards, because the instance it holds may be different once the socket is
            // rebuilt.
            await RecreateWebSocketAsync(socket, isUserStream).ConfigureAwait(false);

            bool success;

            if (isUserStream)
            {
                // Восстановление User Stream
                success = await RestoreUserStreamSubscriptionsAsync(null).ConfigureAwait(false);
            }
            else
            {
                // Восстановление Business Stream  
                success = await RestoreBusinessStreamSubscriptionsAsync(null).ConfigureAwait(false);
            }

            // Устанавливаем счетчик попыток в обоих случаях
            if (success)
            {
                var newSocket = isUserStream ? SocketUserStream : SocketBusinessStream;
                // The count goes to the policy keyed by the socket instance now in the property;
                // if that instance has no policy, the count is dropped but true is still returned.
                if (newSocket != null && WSPolicies.TryGetValue(newSocket, out var policy))
                    policy.ReconnectionCount = reconnectionCount;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false only when a history request returns null; it returns true even when the
        /// trades do not add up to the position and it falls back to manual restore.
        /// </summary>
        private async Task<bool> UpdatePositionAsync(Position position, CancellationTokenSource cancellationTokenSource)
        {
            Symbol symbol = position.Symbol;
            // The remainder starts at the signed position quantity, and each trade moves it toward
            // zero. For example, a quantity of 5 followed by Buy 3 and then Buy 2 gives 5-3=2,
            // then 2-2=0.
            long remainingQuantity = position.Quantity;

            // Создаем временный список для новых сделок
            var newTrades = new List<Trade>();
            // The first request uses an empty cursor, and each later one uses the id of the last
            // trade on the previous page.
            string? lastTradeId = string.Empty;

            // The loop leaves only through break or return. If the remainder passes zero without
            // landing on it, paging goes on until a page comes back empty.
            while (true)
            {
                // Получаем порцию сделок
                OKXUserTrade[]? response = await GetOrderHistoryAsync(symbol, lastTradeId, cancellationTokenSource).ConfigureAwait(false);

                if (response == null)
                    return false;

                // An empty page with a non-zero remainder skips this block and falls through to
                // the manual-restore branch.
                if (response.Length > 0)
                {
                    // Обрабатываем полученные сделки
                    foreach (var okxTrade in response)
                    {
                        // Конвертируем в доменную модель
                        var trade = OKXTradeMapper.ToTrade(okxTrade, Exchange, symbol.Type);

                        // A trade that cannot be mapped is skipped, and the rest of the page is
                        // still processed.
                        if (trade == null)
                            continue;

                        // Добавляем во временный список
                        newTrades.Add(trade);

                        // Обновляем оставшееся количество
                        int factor = trade.Side == OrderSide.Sell ? -1 : 1;

                        // A sell uses factor -1, so it raises the remainder: a short of -4 closed
                        // out by Sell 4 gives -4 - (4 * -1) = 0.
                        remainingQuantity -= trade.Quantity * factor;

                        // Если позиция восстановлена полностью, выходим
                        if (remainingQuantity == 0)
                            break;
                    }

                    // Если позиция еще не восстановлена и нам нужно больше данных
                    if (remainingQuantity != 0)
                    {
                        // Запоминаем ID последней сделки для следующего запроса
                        lastTradeId = response[^1].TradeId;
                        // Переходим к следующей итерации цикла
                        continue;
                    }
                }

                // Если позиция восстановлена полностью
                if (remainingQuantity == 0)
                {
                    // Переворачиваем список сделок, так как нам нужно обработать их в хронологическом порядке
                    newTrades.Reverse();

                    // Сбрасываем количество и pnl позиции
                    position.Quantity = 0;
                    // Quantity and UnrealizedPnl are zeroed so that replaying the collected trades
                    // starts from nothing rather than from the old values.
                    position.UnrealizedPnl = 0;

                    // Добавляем сделки в позицию
                    foreach (var trade in newTrades)
                        position.AddTrade(trade);
                }
                else
                {
                    // В противном случае выходим без изменений
                    position.RestorePositionManually();
                    // On this path the position's trades are not replaced, and the failure is
                    // logged under the symbol name.
                    ProgramCore.LogManager.Logging(AppNotification.RestorePositionTradeFailed, [symbol.Name]);
                }

                // Выходим из цикла
                break;
            }

            return true;
        }

        /// <summary>
        /// Status becomes Connected only when the pipeline returns true; a cancellation or any
        /// other exception gives false and leaves Status as it was.
        /// </summary>
        private async Task RecoverAndReinitializeConnectionAsync()
        {
            CancellationToken pipelineToken;

            // The previous source is cancelled and replaced under the lock, so an earlier run
            // still in progress sees cancellation and only the newest call holds a live token.
            lock (socketPipelineLock)
            {
                socketPipelineTokenSource?.Cancel();
                socketPipelineTokenSource?.Dispose();
                socketPipelineTokenSource = new CancellationTokenSource();
                pipelineToken = socketPipelineTokenSource.Token;
            }

            // The linked source is disposed in finally, and the pipeline source stays stored in
            // the field for the next caller to cancel.
            var executionCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(pipelineToken);

            try
            {
                var cancellationToken = executionCancellationSource.Token;

                bool result;

                try
                {
                    result = await PollyPolicies.ReInitializeAccountPipeline.ExecuteAsync(
                        async ct =>
                        {
                            // The lambda ignores ct, so the token reaches the policy but is not
                            // passed into StartUserDataStreamAsync.
                            return await StartUserDataStreamAsync().ConfigureAwait(false);
                        },
                        cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A superseded or cancelled run is treated as a failed result and is not
                    // logged.
                    result = false;
                }
                catch (Exception ex)
                {
                    ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
                    result = false;
                }

                if (result)
                    Status = ConnectionStatus.Connected;
            }
            finally
            {
                executionCancellationSource.Dispose();
            }
        }

        private async Task ExecutePlaceOrderAsync(Order order, string senderID)
        {
            // With no REST service, or a disposed one, the method only logs; it raises no placed
            // or rejected event and leaves Ping unset.
            if (RestService?.IsDisposed ?? true)
            {
                ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"OKX.{SymbolType}.PlaceOrder");
                return;
            }

            // Reduce-only futures orders that are not conditional are sent through
            // SetPositionCloseModeAsync instead of being posted here.
            if (order.ReduceOnly && order.Symbol.Type == SymbolType.Future && order.Type is not (OrderType.StopLimit or OrderType.StopMarket or OrderType.StopLoss or OrderType.TakeProfit))
            {
                await SetPositionCloseModeAsync(order, senderID).ConfigureAwait(false);
                return;
            }

            string url;
            Dictionary<string, object?> query;

            // StopLimit, StopMarket and StopLoss go to the algo endpoint. Every other type,
            // TakeProfit included, goes to the plain order endpoint.
            if (order.Type is OrderType.StopLimit or OrderType.StopMarket or OrderType.StopLoss)
            {
                query = GeneratePlaceAlgoOrderQuery(order, UserAgent?.Referer ?? string.Empty, IsFuturesHedgePositionMode(order));
                url = "/api/v5/trade/order-algo";
            }
            else
            {
                query = GeneratePlaceOrderQuery(order, UserAgent?.Referer ?? string.Empty, IsFuturesHedgePositionMode(order));
                url = "/api/v5/trade/order";
            }

            // Timing starts after the query is built, so Ping covers serialization and the HTTP
            // round trip.
            var stopwatch = Stopwatch.StartNew();

            try
            {
                string body = JsonConvert.SerializeObject(query);

                // This token cancels the request after 15 seconds, and the resulting exception is
                // handled by the general catch.
                using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));

                var response = await RestService.SendSignedAsync<OKXRestResponse<OKXOrderPlace[]?>>(url, HttpMethod.Post, SyncDateTime, 45000, cancellationTokenSource.Token, content: body).ConfigureAwait(false);

                // ✅ Останавливаем время после HTTP-запроса, но до обработки response
                stopwatch.Stop();

                // Only the first element of Data is used.
                var obj = response.Data?.FirstOrDefault();

                // Обновляем пинг после получения ответа
                order.Ping = (uint)stopwatch.ElapsedMilliseconds;

                // An error is raised when ErrorCode is positive or no item came back. The item's
                // own message and code take priority over the response-level error.
                if (response.ErrorCode > 0 || obj == null)
                {
                    // Проверяем на наличие ошибок в объекте Signal
                    if (obj != null)
                        throw new DefaultRestException(obj.Message)
                        { ApiException = new DefaultApiException(obj.Message, Convert.ToInt32(obj.Code, CultureInfo.InvariantCulture)) };

                    // Проверяем на наличие ошибки в объекте Response
                    var message = response.ErrorMessage ?? string.Empty;
                    throw new DefaultRestException(message){ ApiException = new DefaultApiException(message, response.ErrorCode) };
                }

                // Получаем orderID в зависимости от сделки
                var orderID = (obj.OrderId != null ? obj.OrderId.Value.ToString(CultureInfo.InvariantCulture) : null) ?? obj.AlgoOrderId!.Value.ToString(CultureInfo.InvariantCulture);
                // Получаем clientID
                var clientID = (string.IsNullOrWhiteSpace(obj.ClientOrderId) ? obj.ClientAlgoOrderId : obj.ClientOrderId);

                // Информируем контрол о том, что ордер успешно выставлен
                OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(orderID, clientID ?? string.Empty));
            }
            catch (DefaultRestException ex)
            {
                stopwatch.Stop();
                order.Ping = (uint)stopwatch.ElapsedMilliseconds;

                // The closing flag is cleared so a rejected order does not leave its position
                // marked as closing.
                if (order.Position != null)
                    order.Position.IsClosing = false;

                // Отправляем в контрол запрос отправки сообщения об ошибке в лог
                OrderRejected?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                // The built query is passed along so the error handler can report what was sent.
                HandleOrderPlacementError(ex, senderID, order.Symbol, order, query);
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                order.Ping = (uint)stopwatch.ElapsedMilliseconds;

                if (order.Position != null)
                    order.Position.IsClosing = false;

                // Отправляем в контрол запрос отправки сообщения об ошибке в лог
                OrderRejected?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                ProgramCore.LogManager.Logging(AppNotification.ExchangePlaceOrderFailed, [Exchange.Type, Owner.Settings.Title, order], ex);
            }
            finally
            {
                // Stop on a stopwatch that is already stopped does nothing, so this writes the
                // same time that was already recorded on whichever path ran.
                stopwatch.Stop();
                // ✅ КРИТИЧНО: Ping всегда должен быть сохранен, даже в случае исключения
                // Это важно для аналитики и контроля производительности
                order.Ping = (uint)stopwatch.ElapsedMilliseconds;
            }
        }

    }
}
