/*
 * Classifies raw frames from the OKX private websocket and applies the resulting updates to the
 * owner's account, publishing account and position changes on the message bus.
 * ProcessMessageReceived reads each frame's event key. Error frames are logged and may raise a
 * notification. A login event marks that socket authenticated and sends its subscriptions. A
 * subscribe confirmation records the channel and rechecks whether the whole private connection can
 * be declared Connected. Frames without an event are routed by channel. Public status becomes
 * Connected only when the private socket status is Connected and initialization has finished. A
 * lock-guarded once-per-second loop and a trade-mode helper complete the partial class.
 */
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using TradeApp.Models.TradingSystem;
using static TradeApp.TradingSystem.Exchanges.OKX.OKXConsts;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Core;
using TradeApp.Models.Notification;
using ApiKeyValidationStatus = Braroro.Enums.ApiKeyValidationStatus;
using System.Net.WebSockets;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;
using TradeApp.TradingSystem.Trading;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX;

namespace TradeApp.TradingSystem.Exchanges.OKX.Trading;

internal partial class OKXUserConnectionByType : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{

    #region Base Info

    private void ProcessMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long timestamp)
    {
        // Pong replies are matched byte-for-byte and dropped before any parsing.
        if (data.SequenceEqual(PongMessage))
            return;

        try
        {
            // The event value is compared as raw bytes, so no string is allocated for ordinary
            // data pushes.
            var eventData = BinaryPrimitivesUtility.ExtractKeyValueString(EventKey, data);

            if (eventData.SequenceEqual(ErrorEventBytes))
            {
                // Only error frames are fully deserialized here; the whole raw frame is logged
                // alongside a fallback message.
                var errorMessage = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<OKXSocketMessage>(data);
                var message = errorMessage.Message ?? "Unspecified socket message";

                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, System.Text.Encoding.UTF8.GetString(data), new WebSocketException(message));

                // The log entry is always written, but a user notification is published only when
                // the exchange supplied non-blank text.
                if (!string.IsNullOrWhiteSpace(errorMessage.Message))
                {
                    var settings = new NotificationSettings(TradeApp.Core.Enums.NotificationType.Both)
                                          .WithExchange(ExchangeType)
                                          .WithErrorCode(errorMessage.Code);

                    ProgramCore.Notifier.Publish(
                        AppNotificationGroupType.Network,
                        Avalonia.Controls.Notifications.NotificationType.Error
                      , message, settings);
                }

                // Only code 60005 triggers a disconnect; it is started without awaiting, so the
                // handler returns at once and any failure of that task is not observed here.
                if (errorMessage.Code == 60005)
                    _ = DisconnectAsync();

                return;
            }

            if (eventData.SequenceEqual(LoginEventBytes))
            {
                // Login process completed.
                socketStates[socket]!.IsAuthenticated = true;
                // Each socket sends its subscriptions only after its own login is confirmed.
                socket.SendSubscriptionRequests();
                return;
            }

            if (eventData.SequenceEqual(SubscribeEventBytes))
            {
                // Subscription has been confirmed.
                var response = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<OKXSocketMessage>(data);
                // Channels are keyed as "channel.instrumentType", e.g. channel orders with type
                // SWAP gives "orders.SWAP". The null-forgiving access assumes the socket already
                // has a state entry.
                socketStates[socket]!.ConfirmedChannels.Add($"{response.Args.Channel}.{response.Args.InstrumentType}");
                // Every confirmation retries the connected check, so the last socket to confirm
                // completes the transition.
                TrySetSocketConnectionStatusConnected();
                return;
            }

            // Any other non-empty event is ignored; only frames without an event carry channel
            // data.
            if (eventData.Length > 0)
                return;

            var channel = BinaryPrimitivesUtility.ExtractKeyValueString(ChannelKey, data);

            if (channel.SequenceEqual(AlgoOrdersChannelBytes))
            {
                // An algo-order push during account initialization sets the restart flag that
                // ThrowIfRestartRequested acts on. A push outside initialization clears the flag.
                _isAccountDataReinitializeRequested = _isAccountDataInitializing;
                ProcessAlgoOrderMessage(data);
            }
        }
        catch (Exception ex)
        {
            // Every exception is swallowed after logging the raw frame, so one bad message never
            // reaches the socket's receive path.
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, System.Text.Encoding.UTF8.GetString(data), ex);
        }
    }

    private void TrySetSocketConnectionStatusConnected()
    {
        // Connected is declared only once every tracked socket state reports confirmed; a null
        // state counts as unconfirmed, so one missing entry holds the whole connection back. Both
        // the user and the business socket must be tracked, or the user socket alone would
        // count as the whole private connection before the business socket is opened.
        if (SocketUserStream is null || SocketBusinessStream is null || !socketStates.Values.All(static state => state?.IsSocketStateValid() == true))
            return;

        foreach (var socketState in socketStates.Values)
        {
            if (socketState is null)
                continue;

            // Confirmation timers are disabled and retry counters reset once every socket is
            // confirmed, so a later drop starts counting from zero.
            socketState.ConfirmationTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            socketState.ReconnectionCount = 0;
        }

        privateSocketStatus = PrivateSocketStatus.Connected;

        // The public status moves only from Connecting or Reconnecting. Otherwise just the private
        // socket status is updated.
        if (Status is ConnectionStatus.Connecting or ConnectionStatus.Reconnecting)
        {
            SetStatusConnected();
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnected, SymbolType.GetDescription(), Owner.Settings.Title, Owner.Type);
        }
    }

    private void SetStatusConnected()
    {
        // Both conditions must hold; whichever of the socket confirmation or initialization
        // finishes last completes the transition.
        if (privateSocketStatus is not PrivateSocketStatus.Connected || !isInitialized)
            return;

        AccountCanTrade = true;
        Status = ConnectionStatus.Connected;
    }

    private void ProcessAccountUpdate(ReadOnlySpan<byte> data)
    {
        // Only the details of the first balance entry are applied to the account.
        var response = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<OKXSocketUpdate<OKXAccountBalance[]>>(data);

        if (response is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.DeserializationIssue, nameof(OKXAccountBalance), System.Text.Encoding.UTF8.GetString(data));
            return;
        }

        if (response.Data is null || response.Data.Length == 0)
            return;

        Owner.Account.Append(response.Data[0].Details.Select(static a => a.ToAsset()));
        // A fresh GUID is generated for each account bus message.
        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
    }

    private void ProcessPositionUpdate(ReadOnlySpan<byte> data)
    {
        var response = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<OKXSocketUpdate<OKXPosition[]>>(data);

        if (response is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.DeserializationIssue, nameof(OKXPosition), System.Text.Encoding.UTF8.GetString(data));
            return;
        }

        if (response.Data is null)
            return;

        foreach (var position in response.Data)
        {
            // Positions are skipped if their instrument type cannot be converted or the symbol is
            // not in storage.
            var symbolType = position.InstrumentType.ConvertSymbolType();

            if (symbolType != null
                    && Exchange.SymbolStorage[position.Symbol, symbolType.Value] is { } symbol)
            {
                ProcessAdl(symbol, position);

                if (position.Leverage.HasValue)
                {
                    // Leverage reported by the socket is stored with LeverageSetupType.User.
                    Owner.Account.AddOrUpdateLeverage(symbol,
                                                      null,
                                                      null,
                                                      position.Leverage.Value,
                                                      false,
                                                      LeverageSetupType.User);
                }
            }
        }
    }

    /// <summary>
    /// Publishes a position change only when the ADL risk level actually differs from the stored
    /// one. The bus key is the symbol's hash.
    /// </summary>
    private void ProcessAdl(Symbol symbol, OKXPosition okxPosition)
    {
        if (okxPosition.Adl is null)
            return;

        var position = Owner.Account.GetPosition(symbol);

        // An ADL value for a position the account does not hold is ignored.
        if (position is null)
            return;

        var adl = okxPosition.ToAdlRiskLevel();

        if (position.AdlRiskLevel == adl)
            return;

        position.AdlRiskLevel = adl;

        ProgramCore.BusService.SendMessage(this, typeof(IPositionListener), new PositionChangedMessage(position), symbol.GetHashCode());
    }

    private void ProcessOrderUpdate(ReadOnlySpan<byte> data)
    {
        var response = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<OKXSocketUpdate<OKXOrderMessage[]>>(data);

        if (response is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.DeserializationIssue, "OKXOrderUpdate", System.Text.Encoding.UTF8.GetString(data));
            return;
        }

        if (response.Data is null)
            return;

        foreach (var okxOrderMessage in response.Data)
        {
            // Each message maps to an optional order and trade pair; messages that do not map are
            // skipped.
            var orderUpdates = okxOrderMessage.ToOrderUpdates(Exchange);

            if (!orderUpdates.HasValue)
                continue;

            Owner.Account.Append(orderUpdates.Value.Order);
            // The trade is appended after its order and linked to it by the exchange order ID and
            // client ID.
            Owner.Account.Append(orderUpdates.Value.Trade, orderUpdates.Value.Order.ExchangeOrderID, orderUpdates.Value.Order.ClientID);
        }

        // One account bus message is sent after the loop, even when no message produced an update.
        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
    }

    /// <summary>
    /// Algo orders are appended to the account without sending a bus message.
    /// </summary>
    private void ProcessAlgoOrderMessage(ReadOnlySpan<byte> data)
    {
        var response = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<OKXSocketUpdate<OKXAlgoOrderMessage[]>>(data);

        if (response is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.DeserializationIssue, "OKXAlgoOrderUpdate", System.Text.Encoding.UTF8.GetString(data));
            return;
        }

        if (response.Data is null)
            return;

        foreach (var okxAlgoOrder in response.Data)
        {
            var algoOrder = okxAlgoOrder.ToOrder(Exchange);
            Owner.Account.Append(algoOrder);
        }
    }

    #endregion


    #region REST


    #region Base Info

    /// <summary>
    /// Lets a running initialization abort and restart when algo-order data arrived mid-way.
    /// </summary>
    private void ThrowIfRestartRequested()
    {
        if (_isAccountDataReinitializeRequested)
            throw new RestartInitializeException();
    }

    #endregion

    #endregion

    #region Generic Socket

    private void TriggerInitializationIfNeeded()
    {
        // The lock ensures at most one loop runs. A new cancellation source is created only after
        // the previous task has completed, and the old source is disposed first.
        using var _ = socketCheckLock.EnterScope();

        if (socketCheckTask is not null && !socketCheckTask.IsCompleted) // Loop is already running
            return;

        socketCheckCancellation?.Dispose();
        socketCheckCancellation = new CancellationTokenSource();

        socketCheckTask = RunInternalSocketLoopAsync(socketCheckCancellation.Token);
    }

    /// <summary>
    /// Ticks once per second until cancelled. Cancellation ends the loop; any other exception is
    /// logged and the loop continues.
    /// </summary>
    private async Task RunInternalSocketLoopAsync(CancellationToken token)
    {
        var delay = TimeSpan.FromSeconds(1);
        var timer = new PeriodicTimer(delay);

        while (!token.IsCancellationRequested)
        {
            try
            {
                await timer.WaitForNextTickAsync(token);
            }
            catch (OperationCanceledException)
            {
                // Expected
                break;
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
            }
        }
    }

    #endregion


    private OKXTradeMode GetTradeMode(Order order)
    {
        // Spot orders always use cash mode. For other symbols only an Isolated margin setting
        // gives isolated mode, and every other setting maps to cross.
        if (order.Symbol.Type is SymbolType.Spot)
            return OKXTradeMode.cash;

        return Owner.Settings.MarginMode is not MarginMode.Isolated
                       ? OKXTradeMode.cross
                       : OKXTradeMode.isolated;
    }

}
