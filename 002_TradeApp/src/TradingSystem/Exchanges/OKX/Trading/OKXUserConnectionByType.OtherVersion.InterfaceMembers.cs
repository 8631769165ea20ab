/*
 * Implements the OKX user connection's interface members for one symbol type: loading fill history
 * over signed REST, turning it into daily trades, amending batches of orders, resubscribing or
 * reconnecting websockets, and timing a server round trip. LoadTradesAsync shares _restSemaphore
 * and _lastRestRequestTime, so its requests run one at a time and at least 200 ms apart;
 * ModifyOrdersAsync does not take that semaphore. LoadDailyTradesAsync reuses LoadTradesAsync and
 * hands the mapped trades to the owner's account. ModifyOrdersAsync registers waited messages with
 * the owner before sending, then reports each result through OnOrderPlaced or ModifyingFailed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.TradingSystem.Exchanges.OKX.Trading;

internal partial class OKXUserConnectionByType : IExchangeUserConnectionByType
{
    #region IRestProvider

    /// <summary>
    /// Returns null if the REST service is missing or disposed, or if any exception is caught;
    /// otherwise returns the response's Data. A non-blank lastTradeId pages back through older
    /// fills.
    /// </summary>
    async Task<OKXUserTrade[]> IExchangeUserConnectionByType.LoadTradesAsync(Symbol symbol, string lastTradeId, CancellationTokenSource cancellationTokenSource)
    {
        // A null RestService counts as disposed because of the ?? true.
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, nameof(OKX) + '.' + SymbolType + '.' + symbol.ContractType + ".LoadTrades");
            return null;
        }

        // The wait sits outside the try, so the finally releases only a semaphore that was
        // actually acquired.
        await _restSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            // Spaces requests at least 200 ms apart. Example: the last request was 50 ms ago, so
            // delta is 50; it waits 150 ms and checks again.
            while (true)
            {
                var delta = (DateTime.UtcNow - _lastRestRequestTime).TotalMilliseconds;
                if (delta >= 200)
                {
                    break;
                }

                await Task.Delay(200 - (int)delta).ConfigureAwait(false);
            }

            // The time is stamped while the semaphore is still held, so the next caller measures
            // its gap from this request.
            _lastRestRequestTime = DateTime.UtcNow;

            // The converter also receives whether the contract is Timed, so instType can differ
            // for timed contracts of the same symbol type.
            var params_ = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "instType", OKXEnumConverters.ConvertSymbolType(symbol.Type, symbol.ContractType == ContractType.Timed) },
                { "instId", symbol.Name }
            };

            if (!string.IsNullOrWhiteSpace(lastTradeId))
            {
                params_.Add("after", lastTradeId);
            }

            // Linking the token lets the caller's cancellation also stop the request. CancelAfter
            // adds a 15 second cap on top, separate from the 45000 passed to SendSignedAsync.
            using var lsCts = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            lsCts.CancelAfter(TimeSpan.FromSeconds(15));
            var t = await RestService.SendSignedAsync<OKXRestResponse<OKXUserTrade[]>>("/api/v5/trade/fills-history", HttpMethod.Get, SyncDateTime, 45000, lsCts.Token, params_, null).ConfigureAwait(false);
            return t.Data;
        }
        catch (DefaultRestException ex)
        {
            // Both catch blocks fall through to return null. This one passes no sender, symbol or
            // order to ProcessException, while other exceptions are logged with the symbol and
            // owner details.
            ProcessException(ex, null, null, null, null);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTradesFailed, [symbol.Name, Owner.Type, SymbolType, Owner.Settings.Title], e);
        }
        finally
        {
            _restSemaphore.Release();
        }

        return null;
    }

    /// <summary>
    /// Passes no lastTradeId, so only the first page of fills is loaded. A null result leaves the
    /// account untouched. An empty array still calls UpdateDailyTrades with an empty list.
    /// </summary>
    async Task IExchangeUserConnectionByType.LoadDailyTradesAsync(Symbol symbol)
    {
        var t = await ((IExchangeUserConnectionByType)this).LoadTradesAsync(symbol, null, null).ConfigureAwait(false);
        if (t == null)
        {
            return;
        }

        var trades = new List<Trade>(t.Length);

        foreach (var item in t)
        {
            // Items the mapper returns as null are dropped.
            var trade = OKXTradeMapper.ToTrade(item, Exchange, symbol.Type);

            if (trade != null)
            {
                trades.Add(trade);
            }
        }

        Owner.Account.UpdateDailyTrades(symbol, trades);
    }

    #endregion

    #region IBusSender

    /// <summary>
    /// modifiedOrders and originalOrders are paired by index, so originalOrders must be at least as
    /// long as modifiedOrders.
    /// </summary>
    async Task IExchangeUserConnectionByType.ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, Guid chainID, string senderID)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, nameof(OKX) + '.' + SymbolType + ".ModifyOrders");
            return;
        }

        var jsonClosingOrders = new List<Dictionary<string, object>>(modifiedOrders.Count);

        for (var i = 0; i < modifiedOrders.Count; i++)
        {
            var modifiedOrder = modifiedOrders[i];
            var originalOrder = originalOrders[i];

            // The expected reply is registered under the order's ClientID before any request is
            // built.
            Owner.AddWaitedMessage(modifiedOrder.ClientID, new BusMessage(this, new OutputModifyOrder(modifiedOrder), chainID));

            var orderParts = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "instId", modifiedOrder.Symbol.Name },
                { "ordId", modifiedOrder.ExchangeOrderID }
            };

            // newSz is sent only when the quantity changed, and it is the total size: the
            // remaining quantity plus what has already executed. Futures are converted to
            // contracts. Example: Quantity 3, ExecutedQuantity 1 and ContractValue 0.5 give 4 /
            // 0.5 = 8.
            if (modifiedOrder.Quantity != originalOrder.Quantity)
            {
                var size = modifiedOrder.Quantity + modifiedOrder.ExecutedQuantity;

                if (modifiedOrder.Symbol.Type == SymbolType.Future)
                {
                    size /= modifiedOrder.Symbol.ContractValue ?? 1;
                }

                orderParts.Add("newSz", size.ToString(CultureInfo.InvariantCulture));
            }

            if (modifiedOrder.Price != null && modifiedOrder.Price != originalOrder.Price)
            {
                // newPx is sent only when a price exists and it changed. It goes through
                // GetRealPrice and is formatted with the app's default culture, not the invariant
                // culture used for size.
                orderParts.Add("newPx", modifiedOrder.Symbol.GetRealPrice(modifiedOrder.Price.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
            }

            // This throw is outside the try, so it leaves the method before any request is sent.
            // Waited messages already added for earlier orders stay registered.
            if (modifiedOrder.Type is OrderType.StopLimit or OrderType.StopMarket)
            {
                throw new AppException(AppNotification.ExchangeOrderNotSupportedType, [Owner.Type, originalOrder]);
            }

            jsonClosingOrders.Add(orderParts);
        }

        // Only the batch request is timed, and that time is stored as each order's Ping.
        var stopWatch = Stopwatch.StartNew();

        try
        {
            var jsonOrders = JsonConvert.SerializeObject(jsonClosingOrders);
            using var lsCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var tr = await RestService.SendSignedAsync<OKXRestResponse<OKXOrderAmend[]>>("/api/v5/trade/amend-batch-orders", HttpMethod.Post, SyncDateTime, 45000, lsCts.Token, null, jsonOrders).ConfigureAwait(false);
            stopWatch.Stop();

            // A top-level error code is turned into a DefaultRestException. The catch below then
            // rolls back every order in the batch.
            if (tr.ErrorCode > 0)
            {
                var errorMessage = tr.ErrorMessage ?? string.Empty;
                throw new DefaultRestException(errorMessage) { ApiException = new DefaultApiException(errorMessage, tr.ErrorCode) };
            }

            // If Data is null, the method returns without clearing ModifyingStatus or setting
            // Ping.
            if (tr.Data == null)
            {
                return;
            }

            var index = 0;

            // Results are matched to modifiedOrders by position, not by id.
            foreach (var t in tr.Data)
            {
                var order = modifiedOrders[index];
                order.ModifyingStatus = OrderModifyingStatus.None;
                order.Ping = (uint)stopWatch.ElapsedMilliseconds;

                // A result counts as success only when its code is blank or "0" and it carries an
                // order id. A blank code without an id falls through to the failure path.
                if (string.IsNullOrWhiteSpace(t.Code) || string.Equals(t.Code, "0", StringComparison.Ordinal))
                {
                    if (t.OrderId != null)
                    {
                        OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(t.OrderId.Value.ToString(CultureInfo.InvariantCulture), t.ClientOrderId));

                        index++;
                        continue;
                    }
                }

                // On failure the prices are restored from the original order before listeners are
                // told through ModifyingFailed.
                order.Price = originalOrders[index].Price;
                order.StopPrice = originalOrders[index].StopPrice;

                ModifyingFailed?.Invoke(this, new OrderIdInfo(t.OrderId?.ToString(CultureInfo.InvariantCulture), t.ClientOrderId));

                // A code that is not numeric becomes error code 0.
                if (!int.TryParse(t.Code, NumberStyles.Any, CultureInfo.InvariantCulture, out var errorCode))
                {
                    errorCode = 0;
                }

                var ex = new DefaultRestException(t.Message) { ApiException = new DefaultApiException(t.Message, errorCode) };
                ex.ProcessException(ExchangeType, SymbolType.Future, this, senderID, order.Symbol, order, jsonClosingOrders);

                index++;
            }
        }
        catch (DefaultRestException ex)
        {
            // When the whole batch fails, every order gets the same elapsed time, a cleared
            // status, restored prices and position IsClosing reset to false. Each one then raises
            // ModifyingFailed and is passed to ProcessException.
            stopWatch.Stop();
            var index = 0;
            var elapsed = (uint)stopWatch.ElapsedMilliseconds;

            foreach (var order in modifiedOrders)
            {
                order.Ping = elapsed;
                order.ModifyingStatus = OrderModifyingStatus.None;
                order.Price = originalOrders[index].Price;
                order.StopPrice = originalOrders[index].StopPrice;

                if (order.Position != null)
                {
                    order.Position.IsClosing = false;
                }

                ModifyingFailed?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));

                ProcessException(ex, senderID, order.Symbol, order, jsonClosingOrders);

                index++;
            }
        }
        catch (Exception ex)
        {
            // This is the same rollback as above, except each order's failure is logged instead of
            // going through ProcessException.
            stopWatch.Stop();
            var index = 0;
            var elapsed = (uint)stopWatch.ElapsedMilliseconds;

            foreach (var order in modifiedOrders)
            {
                order.Ping = elapsed;
                order.ModifyingStatus = OrderModifyingStatus.None;
                order.Price = originalOrders[index].Price;
                order.StopPrice = originalOrders[index].StopPrice;

                if (order.Position != null)
                {
                    order.Position.IsClosing = false;
                }

                ModifyingFailed?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                ProgramCore.LogManager.Logging(AppNotification.ExchangeModifyOrderFailed, [order.ClientID, Owner.Type, SymbolType, Owner.Settings.Title], ex);

                index++;
            }
        }
    }

    #endregion

    #region ISecureConnection

    /// <summary>
    /// Acts only on a tracked websocket while the connection is Connecting or Reconnecting and some
    /// required channels are still unconfirmed. Up to four attempts resend the subscriptions; a
    /// failed resend, or any attempt after those four, reconnects the socket.
    /// </summary>
    async void IExchangeUserConnectionByType.ReconnectSocketHandler(object state)
    {
        if (state is ExchangeWebSocket webSocket && _webSocketStates.TryGetValue(webSocket, out var webSocketState))
        {
            switch (Status)
            {
                case ConnectionStatus.Connecting:
                case ConnectionStatus.Reconnecting:
                {
                    if (webSocketState.ConfirmedChannels.Count < webSocketState.RequiredChannels.Count)
                    {
                        if (webSocketState.ReconnectionCount <= 3)
                        {
                            // The count is raised before use, so attempts are numbered 1 to 4.
                            // That number is passed to the resend and written to the log.
                            var index = ++webSocketState.ReconnectionCount;

                            if (await ResendSubscriptionsAsync(webSocket, index).ConfigureAwait(false))
                            {
                                ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionResend, [ExchangeType, index]);
                            }
                            else
                            {
                                await ReconnectWebSocketAsync(webSocketState).ConfigureAwait(false);
                            }
                        }
                        else
                        {
                            await ReconnectWebSocketAsync(webSocketState).ConfigureAwait(false);
                        }
                    }

                    break;
                }
            }
        }
    }

    /// <summary>
    /// Returns how long the server time request took, not the difference between the two clocks, or
    /// null if the server time came back empty. Example: a request that takes 120 ms returns 120.
    /// </summary>
    async Task<long?> IExchangeUserConnectionByType.GetDesyncAsync()
    {
        var t1 = DateTime.UtcNow;
        var serverTime = await GetServerTimeAsync(null).ConfigureAwait(false);
        return serverTime.IsEmpty() ? null : (long)(DateTime.UtcNow - t1).TotalMilliseconds;
    }

    #endregion
}
