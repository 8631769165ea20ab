/*
 * Builds the REST parameters for placing a spot order, handles every message on the user-data web
 * socket, and turns REST errors from a credential check into validation results. A socket message
 * is routed by its event id: a message matching the ping id carries the list of live subscriptions
 * and starts a rebuild when none fits. A subscribe reply either marks the socket authenticated and
 * confirms the connection, or starts the retry path. Any other message with an event name updates
 * the owner's account. Socket status events are copied into Status, except while the connection is
 * Connecting or Disconnecting. The handlers share _confirmedSubscriptionId, where -1 means nothing
 * is confirmed, together with _webSocketState and _needUpdate.
 */
using SpanJson;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading
{
    internal partial class BinanceSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
    {
        #region Methods

        #region Private

        /// <summary>
        /// Returns an ordinal-keyed dictionary of request parameters: the four common keys, plus
        /// the keys the converted spot type needs. A type without a case here gets only the common
        /// keys. Prices pass through Symbol.GetRealPrice, and quantities go in unchanged. The
        /// limit-style cases read Price.Value, so Price must be set for them, or the nullable
        /// throws InvalidOperationException.
        /// </summary>
        static internal Dictionary<string, object> GeneratePlaceOrderQuery(Order order)
        {
            // The switch below branches on this converted exchange type, not on the application's
            // own order type, so two application types that convert to the same value build the
            // same query.
            BinanceSpotOrderType orderType = BinanceEnumConverters.ConvertOrderTypeToSpot(order.Type);

            var query = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["symbol"] = order.Symbol.Name,
                ["side"] = order.Side == OrderSide.Buy ? BinanceOrderSide.BUY : BinanceOrderSide.SELL,
                ["type"] = orderType,
                ["newClientOrderId"] = order.ClientID
            };

            switch (orderType)
            {
                // A plain limit order sends a time-in-force, a price and a quantity.
                case BinanceSpotOrderType.LIMIT:
                    {
                        query.Add("timeInForce", BinanceEnumConverters.ConvertTimeInForce(order.TimeInForce));
                        query.Add("price", order.Symbol.GetRealPrice(order.Price.Value));
                        query.Add("quantity", order.Quantity);

                        break;
                    }
                // A market order only adds a quantity; no price or time-in-force is sent.
                case BinanceSpotOrderType.MARKET:
                    {
                        query.Add("quantity", order.Quantity);

                        break;
                    }
                // A stop type that triggers at market sends a quantity, plus either a stop price
                // or a trailing delta.
                case BinanceSpotOrderType.STOP_LOSS:
                    {
                        query.Add("quantity", order.Quantity);

                        // A stop price wins over a trailing delta: an order with both a stop price
                        // and a trailing delta of 50 sends only stopPrice. With neither set, no
                        // trigger key is added at all.
                        if (order.StopPrice.HasValue)
                        {
                            query.Add("stopPrice", order.Symbol.GetRealPrice(order.StopPrice.Value));
                        }
                        else if (order.TrailingDelta.HasValue)
                        {
                            query.Add("trailingDelta", order.TrailingDelta);
                        }

                        break;
                    }
                // A stop-limit order combines the limit fields with the same stop-price-first
                // trigger choice as STOP_LOSS.
                case BinanceSpotOrderType.STOP_LOSS_LIMIT:
                    {
                        query.Add("timeInForce", BinanceEnumConverters.ConvertTimeInForce(order.TimeInForce));
                        query.Add("price", order.Symbol.GetRealPrice(order.Price.Value));
                        query.Add("quantity", order.Quantity);

                        if (order.StopPrice.HasValue)
                        {
                            query.Add("stopPrice", order.Symbol.GetRealPrice(order.StopPrice.Value));
                        }
                        else if (order.TrailingDelta.HasValue)
                        {
                            query.Add("trailingDelta", order.TrailingDelta);
                        }

                        break;
                    }
                // Built the same way as STOP_LOSS: a quantity, then a stop price if one is set,
                // else a trailing delta.
                case BinanceSpotOrderType.TAKE_PROFIT:
                    {
                        query.Add("quantity", order.Quantity);

                        if (order.StopPrice.HasValue)
                        {
                            query.Add("stopPrice", order.Symbol.GetRealPrice(order.StopPrice.Value));
                        }
                        else if (order.TrailingDelta.HasValue)
                        {
                            query.Add("trailingDelta", order.TrailingDelta);
                        }

                        break;
                    }
                // Built the same way as STOP_LOSS_LIMIT: the limit fields, then the
                // stop-price-first trigger choice.
                case BinanceSpotOrderType.TAKE_PROFIT_LIMIT:
                    {
                        query.Add("timeInForce", BinanceEnumConverters.ConvertTimeInForce(order.TimeInForce));
                        query.Add("price", order.Symbol.GetRealPrice(order.Price.Value));
                        query.Add("quantity", order.Quantity);

                        if (order.StopPrice.HasValue)
                        {
                            query.Add("stopPrice", order.Symbol.GetRealPrice(order.StopPrice.Value));
                        }
                        else if (order.TrailingDelta.HasValue)
                        {
                            query.Add("trailingDelta", order.TrailingDelta);
                        }

                        break;
                    }
                // A limit-maker order sends a price and a quantity but no timeInForce, unlike
                // LIMIT.
                case BinanceSpotOrderType.LIMIT_MAKER:
                    {
                        query.Add("price", order.Symbol.GetRealPrice(order.Price.Value));
                        query.Add("quantity", order.Quantity);

                        break;
                    }
            }

            return query;
        }

        /// <summary>
        /// Puts a REST service and a status straight into the fields. It assigns _status rather
        /// than the Status property and skips the normal connect flow.
        /// </summary>
        internal void InitializeForTesting(BinanceRestService restService, ConnectionStatus status)
        {
            _binanceRestService = restService;
            _status = status;
        }

        /// <summary>
        /// Checks run in a fixed order: ping id, then subscribe id, then event name. The first
        /// match returns. Any exception from parsing or from the handlers is caught and logged with
        /// the raw message text, so it never reaches the socket that called in.
        /// </summary>
        internal void SocketUserStreamOnMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> message, long receivedAtMs)
        {
            try
            {
                // The id is taken as raw bytes and compared by prefix, so the whole message is
                // parsed only after the branch is chosen.
                ReadOnlySpan<byte> eventID = BinaryPrimitivesUtility.ExtractKeyValueNumeric(BinanceConsts.EventIdKey, message);

                // Обработка PING-сообщения
                if (eventID.StartsWith(BinanceConsts.EventIdPingBytes))
                {
                    // The subscription list is only checked once the socket is authenticated.
                    // Before that a ping message is read and dropped.
                    if (_webSocketState != null && _webSocketState.IsAuthenticated)
                    {
                        BinanceSocketSpotAllSubscriptionsMessage subscriptionStatus = JsonSerializer.Generic.Utf8.Deserialize<BinanceSocketSpotAllSubscriptionsMessage>(message);

                        // Any over an empty list is false, so an empty subscription list also
                        // counts as a lost subscription. The confirmation id and socket state are
                        // then cleared, Status becomes Reconnecting, and the retry path starts.
                        if (!subscriptionStatus.Subscriptions.Any(CheckSubscription))
                        {
                            _confirmedSubscriptionId = -1;

                            _webSocketState?.ResetSocketState();

                            Status = ConnectionStatus.Reconnecting;

                            // OnSubscriptionFailed is async void, so this call returns at its
                            // first await and the handler ends without waiting for the rebuild.
                            OnSubscriptionFailed(_userWebSocket);
                        }
                    }

                    return;
                }

                // Обработка подтверждения подписки
                if (eventID.StartsWith(BinanceConsts.EventIdSubscribeBytes))
                {
                    // An empty value for the error key means the subscription was accepted.
                    if (BinaryPrimitivesUtility.ExtractKeyValueString(BinanceConsts.ErrorKey, message).Length == 0)
                    {
                        BinanceSocketSpotSubscriptionMessage subscriptionStatus = JsonSerializer.Generic.Utf8.Deserialize<BinanceSocketSpotSubscriptionMessage>(message);

                        // A reply that repeats the already confirmed id is ignored, so
                        // confirmation runs once for each new subscription id.
                        if (subscriptionStatus.Subscription != null && subscriptionStatus.Subscription.SubscriptionID != _confirmedSubscriptionId)
                        {
                            _webSocketState?.ConfirmedChannels.Add("userDataStream");

                            _confirmedSubscriptionId = subscriptionStatus.Subscription.SubscriptionID;

                            if (_webSocketState != null)
                                _webSocketState.IsAuthenticated = true;

                            // Authentication is set before this call, and HandleSocketConfirmation
                            // goes on only if the socket state reports itself valid.
                            HandleSocketConfirmation();
                        }
                    }
                    else
                    {
                        // On rejection the raw reply is logged, the confirmation is cleared and
                        // the retry path starts. Unlike the ping branch, Status is left as it is
                        // here.
                        ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionRejected, [ExchangeType, Encoding.UTF8.GetString(message)]);

                        _confirmedSubscriptionId = -1;

                        _webSocketState?.ResetSocketState();

                        OnSubscriptionFailed(_userWebSocket);
                    }

                    return;
                }

                // Обработка USER_DATA события
                ReadOnlySpan<byte> @event = BinaryPrimitivesUtility.ExtractKeyValueString(BinanceConsts.EventKey, message);

                // A message without an event name is dropped without logging.
                if (@event.Length == 0)
                    return;

                if (@event.SequenceEqual(BinanceConsts.OutboundAccountPositionEventBytes))
                {
                    // Each user data event that arrives while the startup load runs sets _needUpdate,
                    // so the load repeats; all three event kinds do this before deserializing, so even
                    // a message that later fails to parse counts as activity.
                    _needUpdate = _isUpdatingAssetsDuringStartup;

                    BinanceSocketMessage<BinanceSpotAccountMessage> account = JsonSerializer.Generic.Utf8.Deserialize<BinanceSocketMessage<BinanceSpotAccountMessage>>(message);

                    // Asset positions from the event are merged into the account, which is then
                    // sent on the bus.
                    UpdateAccountInfo(account.Event);
                }
                else if (@event.SequenceEqual(BinanceConsts.ExecutionReportEventBytes))
                {
                    _needUpdate = _isUpdatingAssetsDuringStartup;

                    BinanceSocketMessage<BinanceSpotOrderMessage> order = JsonSerializer.Generic.Utf8.Deserialize<BinanceSocketMessage<BinanceSpotOrderMessage>>(message);

                    // Execution reports become order and trade updates. Reports that do not
                    // convert are skipped inside UpdateOrder.
                    UpdateOrder(order.Event);
                }
                else if (@event.SequenceEqual(BinanceConsts.BalanceUpdateEventBytes))
                {
                    _needUpdate = _isUpdatingAssetsDuringStartup;

                    BinanceSocketMessage<BinanceSpotBalanceMessage> balance = JsonSerializer.Generic.Utf8.Deserialize<BinanceSocketMessage<BinanceSpotBalanceMessage>>(message);

                    // A balance change adjusts one stored asset and sends no bus message.
                    UpdateBalance(balance.Event);
                }
            }
            catch (Exception exception)
            {
                // The whole message is decoded as UTF-8 for the log, so the text that failed is
                // kept.
                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(message), exception);
            }
        }

        /// <summary>
        /// Only DefaultRestException is caught and logged. The method returns no result, so a
        /// failed check shows up only in the log, and other exception types reach the caller.
        /// </summary>
        protected async Task IsValidAPIKeyByExchange()
        {
            try
            {
                // The check runs before the session connects (from IsValidAsync), so it takes its
                // own REST service and server time rather than the session's.
                await SyncServerTimeAsync().ConfigureAwait(false);
            }
            catch (DefaultRestException exception)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeUnattendedConnectionATemtApiNotValid, exception.Message);
            }
        }

        /// <summary>
        /// Maps an exchange error code to a credential status. Three known codes publish a toast
        /// and log the API key through MaskApiKey. A missing ApiException and any other code give
        /// Invalid and are only logged. The code -1022 gives APISecretInvalid but reuses the
        /// invalid-format notification; -2008 gives APIKeyInvalid with that same notification.
        /// </summary>
        protected CredentialValidationResult ProcessRestConnectionException(DefaultRestException ex)
        {
            if (ex.ApiException == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeUnspecifiedError, -1, ex);
                return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid, AppNotification.ExchangeUnspecifiedError, null);
            }

            switch (ex.ApiException.Code)
            {
                case -2015:
                    {
                        NotificationSettings settings = new NotificationSettings(NotificationType.Toast).WithExchange(Owner.Type);

                        ProgramCore.Notifier.Publish(AppNotification.ExchangeInvalidAPIKey, settings);

                        ProgramCore.LogManager.Logging(AppNotification.ExchangeInvalidAPIKey, StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey));

                        return new CredentialValidationResult(ExchangeCredentialValidationStatus.APIKeyInvalid, AppNotification.ExchangeInvalidAPIKey, null);
                    }
                case -2008:
                    {
                        NotificationSettings settings = new NotificationSettings(NotificationType.Toast).WithExchange(Owner.Type);

                        ProgramCore.Notifier.Publish(AppNotification.ExchangeAPIKeyInvalidFormat, settings);

                        ProgramCore.LogManager.Logging(AppNotification.ExchangeAPIKeyInvalidFormat, StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey));

                        return new CredentialValidationResult(ExchangeCredentialValidationStatus.APIKeyInvalid, AppNotification.ExchangeAPIKeyInvalidFormat, null);
                    }
                case -1022:
                    {
                        NotificationSettings settings = new NotificationSettings(NotificationType.Toast).WithExchange(Owner.Type);

                        ProgramCore.Notifier.Publish(AppNotification.ExchangeAPIKeyInvalidFormat, settings);

                        ProgramCore.LogManager.Logging(AppNotification.ExchangeAPIKeyInvalidFormat, StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey));

                        return new CredentialValidationResult(ExchangeCredentialValidationStatus.APISecretInvalid, AppNotification.ExchangeAPIKeyInvalidFormat, null);
                    }
                default:
                    {
                        int errorCode = ex.ApiException?.Code ?? -1;
                        ProgramCore.LogManager.Logging(AppNotification.ExchangeUnspecifiedError, errorCode, ex);

                        return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid, AppNotification.ExchangeUnspecifiedError, null);
                    }
            }
        }

        /// <summary>
        /// Builds the periodic "session.subscriptions" request with empty parameters and request id
        /// 2, serialized as UTF-16. The second constructor argument, 5, is passed to
        /// PeriodicSocketSubscriptionArgs as it is.
        /// </summary>
        static private PeriodicSocketSubscriptionArgs GetAuthSocketSubscriptionArgs()
        {
            return new(JsonSerializer.Generic.Utf16.Serialize(new BinanceSocketRequest("session.subscriptions", new { }, 2)), 5);
        }

        #region DataUpdate

        /// <summary>
        /// Every asset in the event is converted and merged before the account is broadcast. Each
        /// broadcast gets a fresh GUID made without cryptographic randomness.
        /// </summary>
        private void UpdateAccountInfo(BinanceSpotAccountMessage message)
        {
            Owner.Account.Append(message.Assets.Select(asset => asset.ToAsset()));

            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
        }

        /// <summary>
        /// ToOrderUpdate can return null. Then nothing is recorded and nothing is broadcast.
        /// Otherwise the order is added before its trade, and the trade is keyed by the exchange
        /// order id as an invariant-culture string and by the client order id.
        /// </summary>
        private void UpdateOrder(BinanceSpotOrderMessage message)
        {
            OrderUpdates? update = message.ToOrderUpdate(Exchange);

            if (update != null)
            {
                Owner.Account.Append(update.Value.Order);
                Owner.Account.Append(update.Value.Trade, message.Id.ToString(CultureInfo.InvariantCulture), message.ClientOrderId);

                ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
            }
        }

        /// <summary>
        /// The same delta goes to both balances: total 10, available 7 and delta -2 give 8 and 5.
        /// If no spot asset has that name, the delta is dropped.
        /// </summary>
        private void UpdateBalance(BinanceSpotBalanceMessage message)
        {
            Asset? asset = Owner.Account.GetAsset(message.Asset, AssetType.Spot);

            if (asset != null)
            {
                asset.TotalBalance += message.Delta;
                asset.AvailableBalance += message.Delta;
            }
        }

        #endregion

        /// <summary>
        /// Status is copied from _userWebSocket, not from the sender. The connection issue comes
        /// from the sender and is null when the sender is not an ExchangeWebSocket.
        /// </summary>
        private void OnSocketUserStreamDataConnectionStatusChanged(object sender, EventArgs args)
        {
            if (Status is ConnectionStatus.Connecting or ConnectionStatus.Disconnecting)
                return;

            if (_userWebSocket == null)
                return;

            LastConnectionIssue = (sender as ExchangeWebSocket)?.LastConnectionIssue;

            Status = _userWebSocket.Status;
        }

        /// <summary>
        /// Only the issue is recorded. Status is not changed here.
        /// </summary>
        private void OnSocketUserStreamSubscriptionError(ExchangeWebSocket socket)
        {
            LastConnectionIssue = socket.LastConnectionIssue;
        }

        /// <summary>
        /// Connected arms the confirmation timer whatever the current Status is. Any other socket
        /// status is ignored during Connecting or Disconnecting. Otherwise it is copied into Status
        /// and the confirmation is cleared, so the next subscribe reply counts as new.
        /// </summary>
        private void SocketStatusChanged(object? sender, EventArgs args)
        {
            if (sender is not ExchangeWebSocket webSocket)
                return;

            if (webSocket.Status == ConnectionStatus.Connected)
            {
                // The timer fires once, after SocketConfirmationTimeout seconds, because its
                // period is infinite. HandleSocketConfirmation disarms it when the subscription is
                // confirmed in time.
                _webSocketState?.ConfirmationTimer?.Change(TimeSpan.FromSeconds(BinanceConsts.SocketConfirmationTimeout), Timeout.InfiniteTimeSpan);
                return;
            }

            if (Status is ConnectionStatus.Connecting or ConnectionStatus.Disconnecting)
                return;

            Status = webSocket.Status;

            _confirmedSubscriptionId = -1;

            _webSocketState?.ResetSocketState();

            LastConnectionIssue = webSocket.LastConnectionIssue;
        }

        /// <summary>
        /// Resets the retry count and stops the timer only for a valid socket state. It promotes
        /// Connecting or Reconnecting to Connected and logs that. A connection that is already
        /// Connected keeps its status and logs nothing.
        /// </summary>
        private void HandleSocketConfirmation()
        {
            if(_webSocketState == null || !_webSocketState.IsSocketStateValid())
                return;

            _webSocketState.ReconnectionCount = 0;

            _webSocketState.ConfirmationTimer?.Change(Timeout.Infinite, Timeout.Infinite);

            if (Status is ConnectionStatus.Connecting or ConnectionStatus.Reconnecting)
            {
                Status = ConnectionStatus.Connected;

                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnected, [SymbolType.GetDescription(), Owner.Settings.Title, Owner.Type]);
            }
        }

        /// <summary>
        /// The query string of apiKey, timestamp and a 45000 recvWindow is signed. The timestamp
        /// and key then go into a signature subscribe request with id 4. Without a signature
        /// service the signature is empty. The message is built synchronously and only wrapped in a
        /// finished Task.
        /// </summary>
        private Task<string?> GetAuthSocketSubscriptionMessage()
        {
            long timestamp = SyncDateTime.GetTimestamp();

            StringBuilder request = HttpUtility.BuildQueryString(new(StringComparer.Ordinal)
            {
                ["apiKey"] = Owner.Settings.Credential.APIKey,
                ["timestamp"] = timestamp,
                ["recvWindow"] = 45000
            }, true, true);

            string signature = _binanceSignatureService?.Sign(request.ToString()) ?? string.Empty;

            var authSocketRequest = new BinanceSpotAuthSocketRequest("userDataStream.subscribe.signature", new BinanceSpotAuthSocketParams(Owner.Settings.Credential.APIKey, signature, timestamp), 4);

            return Task.FromResult<string?>(authSocketRequest.RequestStr);
        }

        async private void OnSubscriptionFailed(object state)
        {
            try
            {
                // The state is read once, so HandleReconnectFailure resets the same object that
                // was checked, even if the field changes during the await.
                var currentState = _webSocketState;

                if (currentState == null)
                    return;

                // Once the retry limit is reached the counter resets and the whole owner
                // connection reconnects instead of this socket; otherwise the socket is rebuilt and
                // keeps the incremented retry count, so a later rejection counts against the same
                // limit.
                if (currentState.ReconnectionCount >= WebSocketState.MaxReconnectionAmount
                    || !await ReInitializeSocketAsync(currentState.ReconnectionCount + 1).ConfigureAwait(false))
                {
                    HandleReconnectFailure(currentState);
                }
            }
            catch (Exception ex)
            {
                // The method is async void and no caller can observe its exceptions, so they are
                // caught and logged here.
                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, ex.Message);
            }
        }

        /// <summary>
        /// Logs the failure and resets the retry count on the given state. It then starts a
        /// reconnect of the whole owner connection, which is not awaited here.
        /// </summary>
        private void HandleReconnectFailure(WebSocketState state)
        {
            ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionFailed, [ExchangeType, SymbolType]);

            state.ReconnectionCount = 0;

            Owner.ReconnectAsync();
        }

        #endregion

        #endregion
    }
}
