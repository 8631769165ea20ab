using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using EnumsNET;
using SpanJson;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Spot;
using TradeApp.TradingSystem.Exchanges.GateIo.Trading;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
    static GateIoSpotUserConnection()
    {
        // This single channel list is used to unsubscribe from every private spot channel in one
        // request.
        NJvlBJhCugB = ["!all"];
    }

    /// <summary>
    /// Only auth requests are rewritten. Every other request produces an empty string.
    /// </summary>
    private string OnPreOpenWebSocket(ISocketRequest request)
    {
        if (request is not GateIoSocketAuthRequest authRequest)
        {
            return string.Empty;
        }

        // The login signature covers the channel, the event and this timestamp in whole seconds.
        // The same timestamp must be written to the request that is sent, so it is set before the
        // message is built.
        authRequest.Timestamp = DateTimeUtility.ConvertToSeconds(DateTime.UtcNow) ?? throw new FormatException("Incorrect timestamp passed.");

        // The invariant culture keeps number formatting in the signed text the same on every
        // machine. For example, it yields "channel=spot.login&event=api&time=1700000000" for a
        // request with those values.
        var message = string.Create(
            CultureInfo.InvariantCulture,
            $"channel={authRequest.Channel}&event={authRequest.Event}&time={authRequest.Timestamp}"
        );

        string? signatureHex = d15lqZhi0Ap?.Sign(message);
        // When nothing can sign the message, an empty signature is sent instead of null. The
        // serializer then always writes a Sign field.
        string sign = signatureHex ?? string.Empty;

        authRequest.Auth = new GateIoSocketAuthInfo
        {
            Key = Owner.Settings.Credential.APIKey,
            Sign = sign,
            Method = "api_key"
        };

        return JsonSerializer.Generic.Utf16.Serialize(authRequest);
    }

    private async Task OnUpdateOrdersAsync(List<Order> orders, string senderID)
    {
        foreach (var order in orders)
        {
            order.CanTrade = false;
            // The loop stops at the first order that is neither confirmed nor modifying. Later
            // orders in the list are not sent, although this order's CanTrade is already false.
            if (order.Status is not (OrderStatus.Confirmed or OrderStatus.Modifying))
            {
                break;
            }

            var content = order.ParseToObject<GateIoSpotPriceOrder>(Exchange);
            if (content is null)
            {
                continue;
            }

            content.ExchangeConnectionID = Owner.ID;
            // Only a stop-limit order with a last-price or unknown trigger is flagged as
            // stop-limit for the exchange.
            content.IsStopLimit = order is { Type: OrderType.StopLimit, TriggerPriceType: TriggerPriceType.Last or TriggerPriceType.Unknown };

            try
            {
                // Stop-limit and take-profit orders go to the trigger-order path of the same
                // endpoint.
                string[] method = order.Type is OrderType.StopLimit or OrderType.TakeProfit ? ["triggers"] : [];
                var result = await _currentTraderService.SendSignedAsync<GateIoSpotOrderResult>(
                    "/api/v4/spot/orders", HttpMethod.Patch, SyncDateTime, 10000, null, null, content, method
                )
                .ConfigureAwait(false);

                OnOrderTransferredEvent?.Invoke(this, result.Id, order);
            }
            catch (DefaultRestException exception)
            {
                exception.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order);
                // A REST error ends the whole batch. Any other error only fails this order, and
                // the loop goes on.
                break;
            }
            catch (Exception exception)
            {
                LogManager.Logging(
                    AppNotification.ExchangeUpdateOrderFailed,
                    [Exchange.Type, Owner.Settings.Title, SymbolType, order.Symbol.Title],
                    exception
                );

                // The modification is marked completed on failure so that the order does not stay
                // in the modifying state.
                order.ModifyingStatus = OrderModifyingStatus.Completed;
                OnOrderModifyingFailedEvent?.Invoke(this, order.ExchangeOrderID, order.ClientOrderID);
            }
        }
    }

    private async Task OnCreateOrderAsync(Order order, string senderID)
    {
        // Trading on the order is blocked before any check, including when the order is not sent.
        order.CanTrade = false;
        if (order.Status != OrderStatus.Confirmed)
        {
            return;
        }

        var content = order.ParseToObject<GateIoSpotPriceOrder>(Exchange);
        if (content is null)
        {
            return;
        }

        content.ExchangeConnectionID = Owner.ID;

        try
        {
            string[] method = order.Type is OrderType.StopLimit or OrderType.TakeProfit ? ["triggers"] : [];
            var result = await _currentTraderService.SendSignedAsync<GateIoSpotOrderResult>(
                "/api/v4/spot/orders", HttpMethod.Post, SyncDateTime, 10000, null, null, content, method
            )
            .ConfigureAwait(false);

            OnOrderCreatedEvent?.Invoke(this,
                result.Id,
                order.Symbol.Name,
                result.Text,
                Math.Abs(result.Price),
                result.CreateTime,
                result.UpdateTime,
                null,
                Math.Abs(result.FilledTotal),
                result.AvgDealPrice,
                result.Side,
                result.Type,
                result.Status,
                result.FillPolicy);
        }
        catch (DefaultRestException exception)
        {
            exception.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, content);
        }
        catch (Exception exception)
        {
            LogManager.Logging(
                AppNotification.ExchangeCreateOrderFailed,
                [Exchange.Type, Owner.Settings.Title, SymbolType, order.Symbol.Title],
                exception
            );

            OnOrderCreatedFailedEvent?.Invoke(this, senderID, order.Symbol, order);
        }
    }

    private async Task OnCancelOrderAsync(Order order, string senderID)
    {
        order.CanTrade = false;
        if (order.Status != OrderStatus.Confirmed)
        {
            return;
        }

        var content = order.ParseToObject<GateIoSpotCancelOrder>(Exchange);
        if (content is null)
        {
            return;
        }

        content.ExchangeConnectionID = Owner.ID;

        try
        {
            string[] method = order.Type is OrderType.StopLimit or OrderType.TakeProfit ? ["triggers"] : [];
            var result = await _currentTraderService.SendSignedAsync<GateIoSpotOrderResult>(
                "/api/v4/spot/orders", HttpMethod.Delete, SyncDateTime, 10000, null, null, content, method
            )
            .ConfigureAwait(false);

            OnOrderCancelledEvent?.Invoke(this, result.Id, result.Text);
        }
        catch (DefaultRestException exception)
        {
            exception.ProcessException(
                ExchangeType, SymbolType, this, senderID, order.Symbol, order, content
            );
        }
        catch (Exception exception)
        {
            LogManager.Logging(
                AppNotification.ExchangeCancelOrderFailed,
                [Exchange.Type, Owner.Settings.Title, SymbolType, order.Symbol.Title],
                exception
            );

            OnOrderCancellingFailedEvent?.Invoke(this, senderID, order.ExchangeOrderID, order.ClientOrderID, order.Symbol);
        }
    }

    private async Task<bool> OnCancelAllOrdersAsync(Symbol symbol, string senderID)
    {
        // With no usable REST service, the request is never sent.
        if (_currentTraderService is null || _currentTraderService.IsDisposed)
        {
            LogManager.Logging(AppNotification.RestServiceDisposed, $"GateIO.{SymbolType}.CancelAllOrders");
            return false;
        }

        var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["currency_pair"] = symbol.Name
        };

        bool requestSucceeded = false;
        try
        {
            // This token cancels after 15 seconds. The 45000 passed to the call is a separate
            // value.
            using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var response = await _currentTraderService.SendSignedAsync<GateIoSpotOrderResult[]>(
                "/api/v4/spot/orders", HttpMethod.Delete, SyncDateTime, 45000,
                cancellationTokenSource.Token,
                parameters, null
            )
            .ConfigureAwait(false);

            OnOrdersCancelledEvent?.Invoke(this,
                new OrdersCancelledEventArgs(symbol, response.Select(x => new OrderCancelledEventArgs(x.Id, x.Text)))
            );

            // The result is true only when the exchange answered and the cancelled orders were
            // reported. Every failure path returns false.
            requestSucceeded = true;
        }
        catch (DefaultRestException exception)
        {
            ProcessDefaultRestException(exception, senderID, symbol, null, parameters);
        }
        catch (Exception exception)
        {
            LogManager.Logging(
                AppNotification.ExchangeCancelAllOrdersFailed,
                [Exchange.Type, Owner.Settings.Title, symbol.Title],
                exception
            );
        }

        return requestSucceeded;
    }

    private void ProcessDefaultRestException(
        DefaultRestException exception, string? senderID, Symbol transaction, Order? currentOrder, object? request)
    {
        // A missing spot permission narrows the account's permissions instead of going through the
        // shared exception handling. An account with both scopes falls back to futures only. Any
        // other known state becomes disabled.
        if (exception.Message.Contains("does not have spot permission", StringComparison.Ordinal))
        {
            switch (Owner.Account.Permissions)
            {
                case TradingPermissionType.Unknown or TradingPermissionType.Disabled or TradingPermissionType.Spot:
                    Owner.Account.Permissions = TradingPermissionType.Disabled;
                    break;
                case TradingPermissionType.Futures or TradingPermissionType.All:
                    Owner.Account.Permissions = TradingPermissionType.Futures;
                    break;
            }

            // The shared handler is skipped for this message, so no other notification is raised
            // for it.
            return;
        }

        exception.ProcessException(
            ExchangeType, SymbolType, this, senderID, transaction, currentOrder, request
        );
    }

    #region Websocket

#pragma warning disable VSTHRD100 // Avoid async void methods
    /// <summary>
    /// This is an async void callback, so every exception has to be caught here. An escaping
    /// exception would not reach any caller.
    /// </summary>
    private async void OnPreCloseWebSocket(object? state)
    {
        try
        {
            if (this.T56lq7FURAG is null)
            {
                return;
            }

            // Once the close-and-unsubscribe cycle has run the allowed number of times, a full
            // reconnect replaces another unsubscribe.
            if (this.T56lq7FURAG.ReconnectionCount >= PrivateWebSocketState.CY5lq0iukyi)
            {
                await TryReconnectSocketAsync(this.T56lq7FURAG.ReconnectionCount)
                .ConfigureAwait(false);

                return;
            }

            // Confirmed channels are cleared before unsubscribing. OnConnected then reports
            // connected only after every required channel has been confirmed again.
            this.T56lq7FURAG.ConfirmedChannels.Clear();

            _ = await this.T56lq7FURAG.Socket.SendAsync(new GateIoSocketAuthRequest(
                "spot.unsubscribe",
                NJvlBJhCugB
            ))
            .ConfigureAwait(false);

            // The counter grows only after the unsubscribe was sent. A failed send is logged and
            // leaves it unchanged.
            ++this.T56lq7FURAG.ReconnectionCount;
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.SocketReconnectionFailed,
            [
                this.ExchangeType,
                this.SymbolType,
                this.T56lq7FURAG!.ReconnectionCount,
                this.T56lq7FURAG!.Endpoint.EndpointName
            ],
            exception
            );
        }
    }
#pragma warning restore VSTHRD100 // Avoid async void methods

    private void OnWebSocketCloseFailed(WebSocketState state)
    {
        LogManager.Logging(AppNotification.SocketSubscriptionFailed, [ExchangeType, SymbolType]);

        // The counter is reset before the owner reconnects, so the new session starts with a full
        // set of unsubscribe attempts.
        state.ReconnectionCount = 0;
        Owner.ReconnectAsync();
    }

    private async Task<bool> TryReconnectSocketAsync(int reconnectionCount)
    {
        // If the connection is neither up nor coming up, the socket state is dropped and account
        // loading is cancelled. The socket is then opened from scratch.
        if (Status is not (ConnectionStatus.Connected or ConnectionStatus.Connecting))
        {
            this.T56lq7FURAG = null;
            Bfnlq0160Yv = false;
            if (Tasks.TryRemove(nameof(InitializeAccountAsync), out var task))
            {
                task.Cancel();
            }

            Status = ConnectionStatus.Connecting;
            await this.ConnectWebSocketAsync()
            .ConfigureAwait(false);

            return true;
        }

        // After many attempts, a random 125 to 349 ms pause spreads out repeated restarts.
        if (reconnectionCount >= PublicWebSocketState.ReconnectCount)
        {
            await Task.Delay(Random.Shared.Next(125, 350))
            .ConfigureAwait(false);
        }

        Bfnlq0160Yv = false;
        await this.RestartInitializeAccountAsync()
        .ConfigureAwait(false);

        return true;
    }

    private void OnConnected()
    {
        // The connected state is reached only once every required channel has confirmed. A partial
        // set of confirmations returns without changing anything.
        if (T56lq7FURAG is null || T56lq7FURAG.ConfirmedChannels.Count != T56lq7FURAG.RequiredChannels.Count)
        {
            return;
        }

        if (T56lq7FURAG is not null)
        {
            T56lq7FURAG.ReconnectionCount = 0;
            // The confirmation timer is stopped so that it cannot fire after all channels have
            // confirmed.
            T56lq7FURAG.ConfirmationTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }

        oTolqHfuRrH = PrivateSocketStatus.Connected;
        // Permissions are checked and the connection is logged only while connecting or
        // reconnecting, not when channels confirm again on a live connection.
        if (Status is ConnectionStatus.Connecting or ConnectionStatus.Reconnecting)
        {
            CheckAccountPermissionsAndSetConnectionStatus();
            LogManager.Logging(AppNotification.UserConnectionByTypeConnected, [SymbolType.GetDescription(), Owner.Settings.Title, Owner.Type]);
        }
    }

    private void CheckAccountPermissionsAndSetConnectionStatus()
    {
        // Both the private socket and the loaded account data are required before the status
        // changes.
        if (oTolqHfuRrH is not PrivateSocketStatus.Connected || !Bfnlq0160Yv)
        {
            return;
        }

        // The status becomes Connected either way. The permission only decides whether trading is
        // allowed.
        if (Owner.Account.Permissions.HasPermission(SymbolType))
        {
            AccountCanTrade = true;
            Status = ConnectionStatus.Connected;
        }
        else
        {
            AccountCanTrade = false;
            Status = ConnectionStatus.Connected;
        }
    }

    #endregion

    #region Account

    private async Task<bool> InitializeAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // This flag guards against overlapping runs, and a second call returns false straight
        // away. The finally block clears the flag even when loading throws.
        if (sa7lq1dSgDZ)
        {
            return false;
        }

        sa7lq1dSgDZ = true;
        try
        {
            cancellationTokenSource?.Token.ThrowIfCancellationRequested();
            if (!await this.InitializeAccountAsync(cancellationTokenSource)
            .ConfigureAwait(false))
            {
                return false;
            }

            if (!await this.InitializeDataAsync(cancellationTokenSource)
            .ConfigureAwait(false))
            {
                return false;
            }

            // Account data counts as loaded only after both steps succeed. A false result from
            // either step leaves it unset.
            Bfnlq0160Yv = true;
            return true;
        }
        finally
        {
            sa7lq1dSgDZ = false;
        }
    }

    private void BuildOrders(
        GateIoSpotBalance[] balances,
        List<GateIoSpotOrder> openOrders,
        List<GateIoSpotTriggerOrder> triggerOrders)
    {
        // Balances are added before orders.
        Owner.Account.Append(balances.Select(this.ParseAsset));
        foreach (var sourceOrder in openOrders)
        {
            var order = GateOrderMapper.ToOrder(sourceOrder, Exchange);
            if (order is null)
            {
                continue;
            }

            order.ExchangeConnectionID = Owner.ID;
            // Stop-limit and take-profit orders stay in the loading state until their trigger
            // details arrive.
            if (order.Type is OrderType.StopLimit or OrderType.TakeProfit)
            {
                order.ModifyingStatus = OrderModifyingStatus.Loading;
            }

            Owner.Account.Append(order);
        }

        foreach (var sourceOrder in triggerOrders)
        {
            var order = GateOrderMapper.ToOrder(sourceOrder, Exchange);
            if (order is null)
            {
                continue;
            }

            order.ExchangeConnectionID = Owner.ID;
            if (order.Type is OrderType.StopLimit or OrderType.TakeProfit)
            {
                order.ModifyingStatus = OrderModifyingStatus.Loading;
            }

            Owner.Account.Append(order);
        }

        // If the initialize flag is still set at this point, a restart is requested by throwing.
        RestartInitializeSyncCheck();
    }

    private async Task<T> LoadAsyncWithTimeout<T>(Func<CancellationTokenSource, Task<T>> loadFunc, CancellationTokenSource? cancellationTokenSource = null)
    {
        // The built-in 15 second limit applies only when the caller gives no token source. A
        // timeout on that limit becomes a restart request. A cancellation the caller asked for is
        // passed on unchanged.
        if (cancellationTokenSource is null)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            try
            {
                return await loadFunc(cts);
            }
            catch (OperationCanceledException) when (cts.Token.IsCancellationRequested)
            {
                throw new RestartInitializeException();
            }
        }

        return await loadFunc(cancellationTokenSource);
    }

    private void RestartInitializeSyncCheck()
    {
        if (sa7lq1dSgDZ)
        {
            throw new RestartInitializeException();
        }
    }

    private Asset ParseAsset(GateIoSpotBalanceMessage balance) =>
        GateAccountMapper.ToAsset(balance, Exchange, AssetType.Spot);

    private Asset ParseAsset(GateIoSpotBalance balance) =>
        GateAccountMapper.ToAsset(balance, Exchange, AssetType.Spot);

    #endregion
}
