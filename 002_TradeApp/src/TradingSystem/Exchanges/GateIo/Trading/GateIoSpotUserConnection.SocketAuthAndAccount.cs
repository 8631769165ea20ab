/*
 * Handles the Gate.io spot user connection's websocket authentication, channel confirmation, REST
 * error handling and initial account loading. OnPreOpenWebSocket signs auth requests before they
 * are sent. OnConnected waits until every required channel is confirmed, then stops the
 * confirmation timer. CheckAccountPermissionsAndSetConnectionStatus sets Connected only once the
 * private socket is connected and initialization has finished. BuildOrders fills the owner's
 * account and then aborts initialization if a restart was requested, the same exception
 * LoadAsyncWithTimeout throws when its default timeout fires.
 */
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
        // This single payload asks for every currency pair; each private spot channel request
        // sends it.
        AllPairsPayload = ["!all"];
    }

    private string OnPreOpenWebSocket(ISocketRequest request)
    {
        // Only auth requests get a serialized payload; any other request yields an empty string.
        if (request is not GateIoSocketAuthRequest authRequest)
        {
            return string.Empty;
        }

        // The timestamp must be set before the message is built, because the signed text includes
        // it; a null conversion result throws.
        authRequest.Timestamp = DateTimeUtility.ConvertToSeconds(DateTime.UtcNow) ?? throw new FormatException("Incorrect timestamp passed.");

        // Invariant culture keeps the numeric timestamp free of locale-specific formatting, so the
        // signed text matches what is sent.
        var message = string.Create(
            CultureInfo.InvariantCulture,
            $"channel={authRequest.Channel}&event={authRequest.Event}&time={authRequest.Timestamp}"
        );

        string? signatureHex = _signatureService?.Sign(message);
        // Without a signature service, the sign field is sent as an empty string rather than null.
        string sign = signatureHex ?? string.Empty;

        authRequest.Auth = new GateIoSocketAuthInfo
        {
            Key = Owner.Settings.Credential.APIKey,
            Sign = sign,
            Method = "api_key"
        };

        // Serialization happens after Auth is assigned, so the JSON carries the key, sign and
        // method.
        return JsonSerializer.Generic.Utf16.Serialize(authRequest);
    }


    private void ProcessDefaultRestException(
        DefaultRestException exception, string? senderID, Symbol? symbol, Order? order = null, object? request = null)
    {
        // A missing spot permission is handled by downgrading the account's permissions instead of
        // the general exception handling.
        if (exception.Message.Contains("does not have spot permission", StringComparison.Ordinal))
        {
            switch (Owner.Account.Permissions)
            {
                // Unknown, Disabled or Spot-only accounts become Disabled; Futures or All keep
                // only Futures, for example All becomes Futures. Any other value is left
                // unchanged.
                case TradingPermissionType.Unknown or TradingPermissionType.Disabled or TradingPermissionType.Spot:
                    Owner.Account.Permissions = TradingPermissionType.Disabled;
                    break;
                case TradingPermissionType.Futures or TradingPermissionType.All:
                    Owner.Account.Permissions = TradingPermissionType.Futures;
                    break;
            }

            // Returning here skips ProcessException, so this error is not passed on.
            return;
        }

        exception.ProcessException(
            ExchangeType, SymbolType, this, senderID, symbol, order, request
        );
    }

    #region Websocket


    private void OnWebSocketCloseFailed(WebSocketState state)
    {
        LogManager.Logging(AppNotification.SocketSubscriptionFailed, [ExchangeType, SymbolType]);

        // The count is reset so the owner's reconnect starts fresh; ReconnectAsync is not awaited.
        state.ReconnectionCount = 0;
        Owner.ReconnectAsync();
    }

    private void OnConnected()
    {
        // The check compares counts only, so it returns early until as many channels are confirmed
        // as are required.
        if (_socketStatus is null || _socketStatus.ConfirmedChannels.Count != _socketStatus.RequiredChannels.Count)
        {
            return;
        }

        if (_socketStatus is not null)
        {
            _socketStatus.ReconnectionCount = 0;
            // Infinite due time and period disable the confirmation timer once all channels are
            // confirmed.
            _socketStatus.ConfirmationTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }

        _privateSocketStatus = PrivateSocketStatus.Connected;
        // Status update and logging happen only while connecting or reconnecting, not on later
        // confirmations.
        if (Status is ConnectionStatus.Connecting or ConnectionStatus.Reconnecting)
        {
            CheckAccountPermissionsAndSetConnectionStatus();
            LogManager.Logging(AppNotification.UserConnectionByTypeConnected, [SymbolType.GetDescription(), Owner.Settings.Title, Owner.Type]);
        }
    }

    private void CheckAccountPermissionsAndSetConnectionStatus()
    {
        // Both the private socket and initialization must be ready; whichever finishes second
        // triggers the status change.
        if (_privateSocketStatus is not PrivateSocketStatus.Connected || !_isInitialized)
        {
            return;
        }

        // Status becomes Connected either way; only AccountCanTrade reflects whether the
        // permissions cover this symbol type.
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


    private void BuildOrders(
        GateIoSpotBalance[] balances,
        List<GateIoSpotOrder> openOrders,
        List<GateIoSpotTriggerOrder> triggerOrders)
    {
        // Balances are appended before any orders.
        Owner.Account.Append(balances.Select(this.ParseAsset));
        foreach (var sourceOrder in openOrders)
        {
            var order = GateOrderMapper.ToOrder(sourceOrder, Exchange);
            if (order is null)
            {
                continue;
            }

            order.ExchangeConnectionID = Owner.ID;
            // Stop-limit and take-profit orders are marked Loading.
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

        // After all orders are appended, a pending restart request aborts initialization by
        // throwing.
        RestartInitializeSyncCheck();
    }

    private async Task<T> LoadAsyncWithTimeout<T>(Func<CancellationTokenSource, Task<T>> loadFunc, CancellationTokenSource? cancellationTokenSource = null)
    {
        if (cancellationTokenSource is null)
        {
            // The default token cancels after 15 seconds; only a cancellation from this token
            // becomes RestartInitializeException.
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

        // With a caller-supplied source, timeouts and cancellations propagate unchanged.
        return await loadFunc(cancellationTokenSource);
    }

    private void RestartInitializeSyncCheck()
    {
        if (_restartInitializeRequested)
        {
            throw new RestartInitializeException();
        }
    }

    /// <summary>
    /// Two overloads map a socket balance message and a REST balance to a spot Asset.
    /// </summary>
    private Asset ParseAsset(GateIoSpotBalanceMessage balance) =>
        GateAccountMapper.ToAsset(balance, Exchange, AssetType.Spot);

    private Asset ParseAsset(GateIoSpotBalance balance) =>
        GateAccountMapper.ToAsset(balance, Exchange, AssetType.Spot);

    #endregion
}
