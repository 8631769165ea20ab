/*
 * Keeps the private MEXC spot connection alive and places spot orders for it. Incomplete channel
 * subscriptions lead to reconnecting the socket a bounded number of times, then to re-initializing
 * the whole connection. Listen-key pings that fail with a REST error lead to re-authorizing and
 * reopening the socket with a fresh URL. New orders go either to the signed API or to the browser
 * platform endpoints. Both order paths time the request into the order's Ping and raise the placed
 * or error event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core.Extensions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;
using Braroro.Enums;
using ProgramCore = TradeApp.Core.ProgramCore;
using TradeApp.Models.Exceptions;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;

namespace TradeApp.TradingSystem.Exchanges.Mexc.Trading;

internal sealed partial class MexcSpotUserConnection
{
    /// <summary>
    /// The REST side is up: the account is confirmed once the private socket is connected too.
    /// </summary>
    void OnConnected()
    {
        _isConnected = true;
        TryToConfirmAccountManagement();
    }

    async void ResubscribeIfIncomplete(
        object state)
    {
        // Read once into a local so every check below sees the same state object even if the field
        // is replaced meanwhile.
        var socketState = _websocketState;
        if (state is not ExchangeWebSocket || socketState is null)
        {
            return;
        }

        // Only acts while a connect or reconnect is in progress; an established or closed
        // connection is left alone.
        if (Status is ConnectionStatus.Connecting or ConnectionStatus.Reconnecting)
        {
            // All required channels confirmed means the subscription is complete, so nothing is
            // resent.
            if (socketState.ConfirmedChannels.Count >= socketState.RequiredChannels.Count)
            {
                return;
            }

            // The counter is checked before it is incremented. With a count of 3 the check passes
            // and counter becomes 4; at 4 the check fails and the code falls through to a full
            // re-initialization.
            if (socketState.ReconnectionCount <= 3)
            {
                var counter = ++socketState.ReconnectionCount;
                if (await ReconnectSocketAsync(counter).ConfigureAwait(false))
                {
                    ProgramCore.LogManager.Logging(
                        AppNotification.SocketSubscriptionResend,
                        new object[] { ExchangeType, counter }, null);
                    return;
                }

                ResubscribeIfIncomplete(socketState);
                return;
            }

            await ReInitializeConnection().ConfigureAwait(false);
            ResubscribeIfIncomplete(socketState);
        }
    }

    /// <summary>
    /// Measures round-trip latency of a server-time request, e.g. 120 ms between start and reply
    /// gives 120; an empty sync result yields null instead of a latency.
    /// </summary>
    async Task<long?> GetServerPingAsync()
    {
        var start = DateTime.UtcNow;
        var sync = await GetServerTimeAsync(null).ConfigureAwait(false);
        return !sync.IsEmpty() ? (long)(DateTime.UtcNow - start).TotalMilliseconds : null;
    }

    public async Task<bool> PingListenKeyAsync(
        string listenKey)
    {
        // True when the service is null or disposed, since a null service makes the comparison
        // null != false.
        if (_restService?.IsDisposed != false)
        {
            return false;
        }

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await _restService.SendSignedAsync<object>(
                    "/api/v3/userDataStream", HttpMethod.Put, SyncDateTime, 45000, cts.Token,
                    new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        { "listenKey", listenKey }
                    })
                .ConfigureAwait(false);
            return true;
        }
        catch (DefaultRestException ex)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.ExchangePingListenKeyFailed,
                new object[] { _owner.Type, SymbolType, _owner.Settings.Title }, ex);
            // A REST error is treated as an expired listen key: after re-authorizing, the socket
            // is reconnected with a freshly built URL, and success reports true even though the
            // PUT itself failed.
            if (!await AuthorizeAsync().ConfigureAwait(false) ||
                _exchangeWebSocket is not { } socket)
            {
                return false;
            }

            await socket
                .ReconnectAsync(
                    ConnectionIssueReason.ListenKeyExpired, GetSocketUrl())
                .ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangePingListenKeyFailed,
                new object[] { _owner.Type, SymbolType, _owner.Settings.Title }, ex);
            return false;
        }
    }

    async Task PlaceApiOrderAsync(
        Order order, string senderID)
    {
        if (_restService?.IsDisposed != false)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.RestServiceDisposed,
                $"Mexc.{SymbolType}.{nameof(PlaceNewOrder)}");
            return;
        }
        // Declared outside the try so both catch blocks can read the arguments and the elapsed
        // time; if building arguments throws, sw stays null and Ping becomes 0.
        var values = null as Dictionary<string, object>;
        var sw = null as Stopwatch;

        try
        {
            values = GetOrderArguments(order, false);
            sw = Stopwatch.StartNew();

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            var orderResult = await _restService
                .SendSignedAsync<MexcSpotOrder>(
                    "/api/v3/order", HttpMethod.Post, SyncDateTime, 45000,
                    cts.Token, values)
                .ConfigureAwait(false);
            sw.Stop();
            // Ping holds the request round trip in milliseconds, measured only around the signed
            // POST.
            order.Ping = (uint)sw.ElapsedMilliseconds;

            OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(orderResult.OrderId, order.ClientID));
        }
        catch (DefaultRestException ex)
        {
            sw?.Stop();
            order.Ping = (uint)(sw?.ElapsedMilliseconds ?? 0);
            // Clears the closing flag so the position is not left marked as closing after a failed
            // order.
            if (order.Position is not null)
            {
                order.Position.IsClosing = false;
            }

            OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            // REST errors are routed with the sent arguments to the socket exception handler;
            // other exceptions below are only logged.
            OnWebSocketException(ex, senderID, order.Symbol, order, values);
        }
        catch (Exception ex)
        {
            sw?.Stop();
            order.Ping = (uint)(sw?.ElapsedMilliseconds ?? 0);
            if (order.Position is not null)
            {
                order.Position.IsClosing = false;
            }

            OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            ProgramCore.LogManager.Logging(
                AppNotification.ExchangePlaceOrderFailed,
                new object[] { Exchange.Type, _owner.Settings.Title, order }, ex);
        }
    }

    async Task PlaceBrowserOrderAsync(
        Order order, string senderID)
    {
        if (_restBrowserService?.IsDisposed != false)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.RestServiceDisposed,
                $"Mexc.{SymbolType}.{nameof(PlaceNewOrder)}");
            return;
        }
        var values = null as Dictionary<string, object>;
        var sw = null as Stopwatch;

        try
        {
            values = GetOrderArgumentsFromBrowserSymbolInformation(order);
            // Missing arguments end the call silently: no event is raised and Ping is untouched.
            if (values is null)
            {
                return;
            }

            sw = Stopwatch.StartNew();

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Market orders use the v4 placement path; every other order type uses the older path.
            var path = order.Type == OrderType.Market ?
                "/api/platform/spot/v4/order/place" :
                "/api/platform/spot/order/place";

            var response = await _restBrowserService
                .SendSignedAsync<MexcRestResponse<string>>(
                    path, HttpMethod.Post, SyncDateTime, 45000, cts.Token, values)
                .ConfigureAwait(false);
            sw.Stop();
            // A non-200 code in the body is turned into a DefaultRestException so it takes the
            // same error path as a failed request; sw is already stopped, so the ping still
            // counts.
            if (response.ErrorCode != 200)
            {
                throw new DefaultRestException(response.ErrorMessage)
                {
                    ApiException = new MexcAPIException(
                        response.ErrorMessage, response.ErrorCode)
                };
            }

            order.Ping = (uint)sw.ElapsedMilliseconds;
            // The returned data string becomes both the client and exchange order ID, and the
            // placed event reports it for both.
            order.ClientID = order.ExchangeOrderID = response.Data;

            OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(response.Data, response.Data));
        }
        catch (DefaultRestException ex)
        {
            sw?.Stop();
            order.Ping = (uint)(sw?.ElapsedMilliseconds ?? 0);
            if (order.Position is not null)
            {
                order.Position.IsClosing = false;
            }

            OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            OnWebSocketException(ex, senderID, order.Symbol, order, values);
        }
        catch (Exception ex)
        {
            sw?.Stop();
            order.Ping = (uint)(sw?.ElapsedMilliseconds ?? 0);
            if (order.Position is not null)
            {
                order.Position.IsClosing = false;
            }

            OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            ProgramCore.LogManager.Logging(
                AppNotification.ExchangePlaceOrderFailed,
                new object[] { Exchange.Type, _owner.Settings.Title, order }, ex);
        }
    }

    /// <inheritdoc />
    public async Task PlaceNewOrder(
        Order order, string senderID)
    {
        // Browser placement needs both a browser-only symbol and a non-blank browser user token;
        // otherwise the signed API path is used.
        if (order.Symbol.IsBrowserOnly &&
            !string.IsNullOrWhiteSpace(_owner.Settings.Credential.BrowserUserToken))
        {
            await PlaceBrowserOrderAsync(order, senderID).ConfigureAwait(false);
            return;
        }

        await PlaceApiOrderAsync(order, senderID).ConfigureAwait(false);
    }
}
