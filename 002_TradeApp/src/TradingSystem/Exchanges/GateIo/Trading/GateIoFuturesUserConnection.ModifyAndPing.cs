using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Timers;
using EnumsNET;
using Newtonsoft.Json.Linq;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoFuturesUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IBusSender
{
    /// <summary>
    /// Retrieves the user trade history for a specific symbol and updates the local account state.
    /// </summary>
    /// <param name="symbol">The symbol to fetch trades for.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    private async Task UpdateDailyTradesAsync(Symbol symbol)
    {
        var trades = await LoadUserTradesAsync(symbol, null, null).ConfigureAwait(false);
        if (trades != null)
        {
            var tradeList = new List<Trade>(trades.Length);
            foreach (var item in trades)
            {
                var trade = item.ToTrade(Exchange);
                // Fills that cannot be mapped are dropped, so the account may receive fewer trades
                // than the exchange returned.
                if (trade != null) tradeList.Add(trade);
            }
            
            // Called even with an empty list, which lets the account clear the day's fills; a null
            // response leaves the account unchanged.
            Owner.Account.UpdateDailyTrades(symbol, tradeList);
        }
    }

    /// <summary>
    /// Amends an order on the exchange through the REST service.
    /// </summary>
    /// <param name="modifiedOrder">The order with updated parameters.</param>
    /// <param name="originalOrder">The order instance to be replaced.</param>
    /// <param name="senderID">The unique identifier of the message initiator.</param>
    /// <param name="chainID">The identifier of the message chain.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    private async Task ModifyOrderAsync(Order modifiedOrder, Order originalOrder, string senderID, Guid chainID)
    {
        if (_restService == null || _restService.IsDisposed)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"GateIO.{SymbolType}.ModifyOrder", null);
            return;
        }

        // Registered before the request so that a stream update arriving ahead of the REST reply
        // can be matched to this amend by its client ID.
        Owner.AddWaitedMessage(modifiedOrder.ClientID, new BusMessage(this, new OutputModifyOrder(modifiedOrder), chainID));

        var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "order_id", !string.IsNullOrWhiteSpace(modifiedOrder.ExchangeOrderID) ? modifiedOrder.ExchangeOrderID : modifiedOrder.ClientID },
            { "currency_pair", modifiedOrder.Symbol.Name },
            { "amend_text", modifiedOrder.ClientID },
            { "account", GateIoSpotAccountType.spot }
        };

        // Only changed fields are sent; an amend that changes neither quantity nor price goes out
        // with no amount or price.
        if (modifiedOrder.Quantity != originalOrder.Quantity)
        {
            // The exchange amount counts the whole order, so the filled part is added back to the
            // remaining quantity; e.g. 3 left after 2 filled sends 5.
            parameters.Add("amount", (modifiedOrder.Quantity + modifiedOrder.ExecutedQuantity).ToString(CultureInfoUtility.DefaultCultureInfo));
        }

        if (modifiedOrder.Price.HasValue && modifiedOrder.Price != originalOrder.Price)
        {
            parameters.Add("price", modifiedOrder.Symbol.GetRealPrice(modifiedOrder.Price.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
        }

        var stopwatch = Stopwatch.StartNew();
        try
        {
            var settleAsset = GateIoEnumConverters.ConvertToSettleAssetType(modifiedOrder.Symbol.QuoteAsset);
            var url = string.Format(CultureInfoUtility.DefaultCultureInfo, GateIoConsts.ProcessFuturesOrderUrl, settleAsset) + "/" + (!string.IsNullOrWhiteSpace(modifiedOrder.ExchangeOrderID) ? modifiedOrder.ExchangeOrderID : modifiedOrder.ClientID);
            // The token cancels after 15 seconds, well before the 45000 ms value passed to the
            // service, so the shorter limit applies first.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                await _restService.SendSignedAsync<GateIoFuturesOrder>(url, HttpMethod.Put, SyncDateTime, 45000, cts.Token, null, parameters).ConfigureAwait(false);
                stopwatch.Stop();
                modifiedOrder.ModifyingStatus = OrderModifyingStatus.None;
                // Ping holds the full round trip of the amend in milliseconds and is set on both
                // success and failure.
                modifiedOrder.Ping = (uint)stopwatch.ElapsedMilliseconds;
                _onOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(modifiedOrder.ExchangeOrderID, modifiedOrder.ClientID));
            }
        }
        catch (DefaultRestException ex)
        {
            // Both failure paths clear the modifying state and the position's closing flag so the
            // order can be amended again.
            stopwatch.Stop();
            modifiedOrder.Ping = (uint)stopwatch.ElapsedMilliseconds;
            modifiedOrder.ModifyingStatus = OrderModifyingStatus.None;
            modifiedOrder.Price = modifiedOrder.Price;
            modifiedOrder.StopPrice = modifiedOrder.StopPrice;
            if (modifiedOrder.Position != null) modifiedOrder.Position.IsClosing = false;
            _onOrderPlacedError?.Invoke(this, new OrderIdInfo(modifiedOrder.ExchangeOrderID, modifiedOrder.ClientID));
            HandleRestException(ex, senderID, modifiedOrder.Symbol, modifiedOrder, parameters);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            modifiedOrder.Ping = (uint)stopwatch.ElapsedMilliseconds;
            modifiedOrder.ModifyingStatus = OrderModifyingStatus.None;
            modifiedOrder.Price = modifiedOrder.Price;
            modifiedOrder.StopPrice = modifiedOrder.StopPrice;
            if (modifiedOrder.Position != null) modifiedOrder.Position.IsClosing = false;
            _onOrderPlacedError?.Invoke(this, new OrderIdInfo(modifiedOrder.ExchangeOrderID, modifiedOrder.ClientID));
            var connection = Owner;
            ProgramCore.LogManager.Logging(AppNotification.ExchangeModifyOrderFailed, new object[] { modifiedOrder.ClientID, connection.Type, SymbolType, connection.Settings.Title }, ex);
        }
    }

    /// <summary>
    /// Amends a list of orders in batches, pausing between batches.
    /// </summary>
    /// <param name="modifiedOrders">The orders with updated parameters.</param>
    /// <param name="originalOrders">The order instances to be replaced.</param>
    /// <param name="senderID">The unique identifier of the message initiator.</param>
    /// <param name="chainID">The identifier of the message chain.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string senderID, Guid chainID)
    {
        // At most 8 amends run at once, with a 200 ms pause after each full batch to pace requests
        // to the exchange.
        int batchSize = 8;
        var tasks = new List<Task>(batchSize);
        // The two lists are paired by index, so originalOrders must be at least as long as
        // modifiedOrders.
        for (int i = 0; i < modifiedOrders.Count; i++)
        {
            // Stop orders go through a separate path that is not awaited and does not count toward
            // the batch size.
            if (modifiedOrders[i].Type is OrderType.StopLimit or OrderType.StopMarket)
            {
                ModifyNewStopOrderAsync(modifiedOrders[i], originalOrders[i], senderID);
            }
            else
            {
                tasks.Add(ModifyOrderAsync(modifiedOrders[i], originalOrders[i], senderID, chainID));
            }

            if (tasks.Count == batchSize)
            {
                await Task.WhenAll(tasks).ConfigureAwait(false);
                await Task.Delay(200).ConfigureAwait(false);
                tasks.Clear();
            }
        }

        // Flushes the last partial batch; an empty list completes at once.
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks that the socket's channels were confirmed and resends the subscriptions or restarts the socket otherwise.
    /// </summary>
    /// <param name="state">The web socket being checked.</param>
    private async void CheckSubscriptionsCallback(object state)
    {
        if (state is not ExchangeWebSocket socket || !_webSocketStates.TryGetValue(socket, out var socketState))
            return;

        // Checks run only while connecting or reconnecting; once connected, missing confirmations
        // are left alone.
        if (Status != ConnectionStatus.Connecting && Status != ConnectionStatus.Reconnecting)
            return;

        // Nothing to do once every required channel has been confirmed.
        if (socketState.ConfirmedChannels.Count >= socketState.RequiredChannels.Count)
            return;

        // After more than three resend attempts the socket is restarted instead of resending
        // again.
        if (socketState.ReconnectionCount > 3)
        {
            await RestartWebSocketAsync(socketState).ConfigureAwait(false);
            return;
        }

        // The counter is raised before the resend so that concurrent callbacks see the attempt
        // already taken.
        int attempt = ++socketState.ReconnectionCount;
        if (await ResendSubscriptionsAsync(socket, attempt).ConfigureAwait(false))
        {
            ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionResend, new object[] { ExchangeType, attempt }, null);
        }
        else
        {
            // A failed resend goes straight to a restart without waiting for the attempt limit.
            await RestartWebSocketAsync(socketState).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Measures the round trip of a server time request.
    /// </summary>
    /// <returns>The elapsed milliseconds, or null if no server time was received.</returns>
    public async Task<long?> GetPingAsync()
    {
        // Wall-clock time is used, so the measured value includes the whole server time call, not
        // only the network.
        var start = DateTime.UtcNow;
        var serverTime = await GetServerTimeAsync(null).ConfigureAwait(false);
        // An empty server time means the request failed, so no ping is reported rather than a
        // misleading one.
        return !serverTime.IsEmpty() ? (long)(DateTime.UtcNow - start).TotalMilliseconds : null;
    }
}
