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
        /// Builds the parameters for a spot order request. Price and stop price are passed through
        /// Symbol.GetRealPrice before sending. Limit-style types read Price.Value without a check,
        /// so Price must be set for LIMIT, STOP_LOSS_LIMIT, TAKE_PROFIT_LIMIT and LIMIT_MAKER or an
        /// InvalidOperationException is thrown.
        /// </summary>
        static internal Dictionary<string, object> GeneratePlaceOrderQuery(Order order)
        {
            BinanceSpotOrderType orderType = order.Type.ConvertOrderTypeToSpot();

            var query = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["symbol"] = order.Symbol.Name,
                ["side"] = order.Side == OrderSide.BUY ? BinanceOrderSide.BUY : BinanceOrderSide.SELL,
                ["type"] = orderType,
                ["newClientOrderId"] = order.ClientID
            };

            switch (orderType)
            {
                case BinanceSpotOrderType.LIMIT:
                    {
                        query.Add("timeInForce", BinanceEnumConverters.ConvertTimeInForce(order.TimeInForce));
                        query.Add("price", order.Symbol.GetRealPrice(order.Price.Value));
                        query.Add("quantity", order.Quantity);

                        break;
                    }
                case BinanceSpotOrderType.MARKET:
                    {
                        query.Add("quantity", order.Quantity);

                        break;
                    }
                case BinanceSpotOrderType.STOP_LOSS:
                    {
                        query.Add("quantity", order.Quantity);

                        // A stop price takes precedence; trailingDelta is sent only when no stop
                        // price is set, and if neither is set the request carries neither field.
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
                // LIMIT_MAKER sends no timeInForce, unlike the other limit types.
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
        /// Lets tests inject the REST service and a starting status without running the normal
        /// connect sequence.
        /// </summary>
        internal void InitializeForTesting(BinanceRestService _binanceRestService, ConnectionStatus status)
        {
            this.eO9lYmo3DfL = _binanceRestService;
            this.Q7llYyEL4Po = status;
        }

        internal void SocketUserStreamOnMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> message, long receivedAtMs)
        {
            try
            {
                ReadOnlySpan<byte> eventID = BinaryPrimitivesUtility.ExtractKeyValueNumeric(BinanceConsts.EventIdKey, message);

                // Обработка PING-сообщения
                if (eventID.StartsWith(BinanceConsts.EventIdPingBytes))
                {
                    if (TtvlYw9ydcy != null && TtvlYw9ydcy.IsAuthenticated)
                    {
                        BinanceSocketSpotAllSubscriptionsMessage subscriptionStatus = JsonSerializer.Generic.Utf8.Deserialize<BinanceSocketSpotAllSubscriptionsMessage>(message);

                        // A ping carries the session's active subscriptions; if the user data
                        // channel is absent while the socket still counts as authenticated, the
                        // subscription was silently dropped, so the id is cleared, the socket
                        // state reset and the resubscription path started.
                        if (!subscriptionStatus.Subscriptions.Any(s => s.Channel == "userDataStream"))
                        {
                            // -1 marks "no confirmed subscription", so the next subscribe
                            // confirmation with any real id is accepted as new.
                            xqYlYGaUQAl = -1;

                            TtvlYw9ydcy?.ResetSocketState();

                            Status = ConnectionStatus.Reconnecting;

                            OnSubscriptionFailed(XF8lYCCpNyZ);
                        }
                    }

                    return;
                }

                // Обработка подтверждения подписки
                if (eventID.StartsWith(BinanceConsts.EventIdSubscribeBytes))
                {
                    if (BinaryPrimitivesUtility.ExtractKeyValueString(BinanceConsts.ErrorKey, message).Length == 0)
                    {
                        BinanceSocketSpotSubscriptionMessage subscriptionStatus = JsonSerializer.Generic.Utf8.Deserialize<BinanceSocketSpotSubscriptionMessage>(message);

                        // A confirmation repeating the id already stored is ignored, so duplicate
                        // acknowledgements do not rerun the confirmation steps or reset the
                        // reconnection counter twice.
                        if (subscriptionStatus.Subscription != null && subscriptionStatus.Subscription.SubscriptionID != xqYlYGaUQAl)
                        {
                            TtvlYw9ydcy?.ConfirmedChannels.Add("userDataStream");

                            // The id is stored before HandleSocketConfirmation runs, so a second
                            // confirmation arriving for the same subscription is filtered out
                            // above.
                            xqYlYGaUQAl = subscriptionStatus.Subscription.SubscriptionID;

                            if (TtvlYw9ydcy != null)
                                TtvlYw9ydcy.IsAuthenticated = true;

                            HandleSocketConfirmation();
                        }
                    }
                    else
                    {
                        // A subscribe reply that carries an error key is a rejection; the raw
                        // message is logged, the stored id cleared and resubscription attempted
                        // just as for a dropped channel.
                        ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionRejected, [ExchangeType, Encoding.UTF8.GetString(message)]);

                        xqYlYGaUQAl = -1;

                        TtvlYw9ydcy?.ResetSocketState();

                        OnSubscriptionFailed(XF8lYCCpNyZ);
                    }

                    return;
                }

                // Обработка USER_DATA события
                ReadOnlySpan<byte> @event = BinaryPrimitivesUtility.ExtractKeyValueString(BinanceConsts.EventKey, message);

                // Messages with no event field (for example plain responses to other requests) are
                // ignored here.
                if (@event.Length == 0)
                    return;

                if (@event.SequenceEqual(BinanceConsts.OutboundAccountPositionEventBytes))
                {
                    // Each user data event refreshes this timestamp field with the current value
                    // of IXZlYjBtaR4; all three event kinds do this before deserializing, so even
                    // a message that later fails to parse counts as activity.
                    F7ylYUq6M1D = IXZlYjBtaR4;

                    BinanceSocketMessage<BinanceSpotAccountMessage> account = JsonSerializer.Generic.Utf8.Deserialize<BinanceSocketMessage<BinanceSpotAccountMessage>>(message);

                    UpdateAccountInfo(account.Event);
                }
                else if (@event.SequenceEqual(BinanceConsts.ExecutionReportEventBytes))
                {
                    F7ylYUq6M1D = IXZlYjBtaR4;

                    BinanceSocketMessage<BinanceSpotOrderMessage> order = JsonSerializer.Generic.Utf8.Deserialize<BinanceSocketMessage<BinanceSpotOrderMessage>>(message);

                    UpdateOrder(order.Event);
                }
                else if (@event.SequenceEqual(BinanceConsts.BalanceUpdateEventBytes))
                {
                    F7ylYUq6M1D = IXZlYjBtaR4;

                    BinanceSocketMessage<BinanceSpotBalanceMessage> balance = JsonSerializer.Generic.Utf8.Deserialize<BinanceSocketMessage<BinanceSpotBalanceMessage>>(message);

                    UpdateBalance(balance.Event);
                }
            }
            catch (Exception exception)
            {
                // Any parse or handling failure is logged with the raw payload and swallowed, so
                // one bad message never stops the socket callback.
                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(message), exception);
            }
        }

        /// <summary>
        /// Checks the key against the account status endpoint; a REST failure is only logged and
        /// not rethrown, so callers cannot tell success from failure by this call alone.
        /// </summary>
        protected async Task IsValidAPIKeyByExchange()
        {
            try
            {
                Dictionary<string, object> query = new(StringComparer.Ordinal)
                {
                    ["apiKey"] = Owner.Settings.Credential.APIKey,
                    ["timestamp"] = SyncDateTime.GetTimestamp()
                };

                await eO9lYmo3DfL.ApiRequestSigned(Exchange.UserConnection.Settings.Credential, BinanceConsts.ApiPathSpot + "/v3/account/status", HttpMethod.Get, query);
            }
            catch (DefaultRestException exception)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeUnattendedConnectionATemtApiNotValid, exception.Message);
            }
        }

        /// <summary>
        /// Maps exchange error codes to a validation result. -2015 and -2008 report the key as
        /// invalid, while -1022 (a signature error) reports the secret as invalid but reuses the
        /// invalid-format notification. The key is always masked before logging.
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
                        // ApiException is already known to be non-null here; the fallback to -1
                        // only mirrors the null branch above.
                        int errorCode = ex.ApiException?.Code ?? -1;
                        ProgramCore.LogManager.Logging(AppNotification.ExchangeUnspecifiedError, errorCode, ex);

                        return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid, AppNotification.ExchangeUnspecifiedError, null);
                    }
            }
        }

        /// <summary>
        /// Periodic request listing session subscriptions; its replies are the ping messages
        /// checked in SocketUserStreamOnMessageReceived to detect a dropped user data channel.
        /// </summary>
        static private PeriodicSocketSubscriptionArgs GetAuthSocketSubscriptionArgs()
        {
            return new(JsonSerializer.Generic.Utf16.Serialize(new BinanceSocketRequest("session.subscriptions", new { }, 2)), 5);
        }

        #region DataUpdate

        async private Task<BinanceSpotAccount> RequestAccountInfo(CancellationTokenSource? cancellationTokenSource = null)
        {
            Dictionary<string, object> query = new(StringComparer.Ordinal)
            {
                ["timestamp"] = SyncDateTime.GetTimestamp()
            };

            BinanceSpotAccount account = await eO9lYmo3DfL.ApiRequestSigned<BinanceSpotAccount>(BinanceConsts.AccountPath, HttpMethod.Get, query, cancellationTokenSource?.Token ?? CancellationToken.None);

            return account;
        }

        async private Task<BinanceSpotOrder[]> RequestOrders(CancellationTokenSource? cancellationTokenSource = null)
        {
            Dictionary<string, object> query = new(StringComparer.Ordinal)
            {
                ["timestamp"] = SyncDateTime.GetTimestamp()
            };

            BinanceSpotOrder[] orders = await eO9lYmo3DfL.ApiRequestSigned<BinanceSpotOrder[]>(BinanceConsts.OrderPath, HttpMethod.Get, query, cancellationTokenSource?.Token ?? CancellationToken.None);

            return orders;
        }

        async private Task<BinanceSpotUserTrade[]> RequestTrades(Symbol symbol)
        {
            Dictionary<string, object> query = new(StringComparer.Ordinal)
            {
                ["symbol"] = symbol.Name,
                ["timestamp"] = SyncDateTime.GetTimestamp()
            };

            BinanceSpotUserTrade[] trades = await eO9lYmo3DfL.ApiRequestSigned<BinanceSpotUserTrade[]>(BinanceConsts.TradePath, HttpMethod.Get, query);

            return trades;
        }

        private void UpdateAccountInfo(BinanceSpotAccountMessage message)
        {
            // Account position events replace asset entries through Append, then the whole account
            // is pushed on the bus with a fresh correlation id.
            Owner.Account.Append(message.Assets.Select(asset => asset.ToAsset()));

            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
        }

        private void UpdateOrder(BinanceSpotOrderMessage message)
        {
            // ToOrderUpdate can return null; such events leave the account unchanged and send
            // nothing on the bus.
            OrderUpdates? update = message.ToOrderUpdate(Exchange);

            if (update != null)
            {
                Owner.Account.Append(update.Value.Order);
                Owner.Account.Append(update.Value.Trade, message.Id.ToString(CultureInfo.InvariantCulture), message.ClientOrderId);

                ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
            }
        }

        private void UpdateBalance(BinanceSpotBalanceMessage message)
        {
            Asset? asset = Owner.Account.GetAsset(message.Asset, AssetType.Spot);

            if (asset != null)
            {
                // Balance events are deltas, so total and available balance both move by the same
                // amount; an asset not yet known to the account is ignored and the delta is lost.
                asset.TotalBalance += message.Delta;
                asset.AvailableBalance += message.Delta;
            }
        }

        #endregion

        private void OnSocketUserStreamDataConnectionStatusChanged(object sender, EventArgs args)
        {
            // While connecting or disconnecting the connection drives its own status, so socket
            // status events are not allowed to overwrite it.
            if (Status is ConnectionStatus.Connecting or ConnectionStatus.Disconnecting)
                return;

            if (XF8lYCCpNyZ == null)
                return;

            LastConnectionIssue = (sender as ExchangeWebSocket)?.LastConnectionIssue;

            Status = XF8lYCCpNyZ.Status;
        }

        private void OnSocketUserStreamSubscriptionError(ExchangeWebSocket socket)
        {
            LastConnectionIssue = socket.LastConnectionIssue;
        }

        private void SocketStatusChanged(object? sender, EventArgs args)
        {
            if (sender is not ExchangeWebSocket webSocket)
                return;

            // On a raw connect, a 20 second confirmation timer is armed; HandleSocketConfirmation
            // disarms it once the subscription is acknowledged.
            if (webSocket.Status == ConnectionStatus.Connected)
            {
                TtvlYw9ydcy?.ConfirmationTimer?.Change(TimeSpan.FromSeconds(20), Timeout.InfiniteTimeSpan);
                return;
            }

            if (Status is ConnectionStatus.Connecting or ConnectionStatus.Disconnecting)
                return;

            Status = webSocket.Status;

            // Any non-connected socket status invalidates the subscription, so the id and socket
            // state are cleared to force a fresh confirmation.
            xqYlYGaUQAl = -1;

            TtvlYw9ydcy?.ResetSocketState();

            LastConnectionIssue = webSocket.LastConnectionIssue;
        }

        /// <summary>
        /// Applies one order change to the matching live orders in three passes: by account type of
        /// the endpoints, then by client id, then by approximate equality. Each pass stops once an
        /// order on the opposite endpoint's account type exists, treating it as a mirror that needs
        /// no further change. All failures are logged, never thrown.
        /// </summary>
        async private Task ProcessOrderMutationAsync(Order modifiedOrder, List<Order> originalOrders, string? senderID, Guid chainID)
        {
            try
            {
                string traceID = Guid.NewGuid().ToString();

                if (traceID == null || modifiedOrder == null)
                {
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeNullParameterProvided, nameof(traceID) + "/" + nameof(modifiedOrder));

                    var pairs = new Dictionary<string, string?>()
                    {
                        [traceID] = modifiedOrder?.ClientID
                    };

                    ProgramCore.LogManager.AddLog(AppNotification.OrderAttemptModifyFail, pairs, Exchange.UserConnection.Type);

                    var notification = new ImmutableNotification(
                        AppNotificationMapper.Map(AppNotification.OrderAttemptModifyFail),
                        AppNotification.OrderAttemptModifyFail,
                        new Dictionary<string, string?>()
                        {
                            [traceID] = modifiedOrder?.ClientID
                        })
                        .WithRelatedUserConnection(Owner.Type)
                        .WithRelatedUserConnection(Owner.Settings.Credential.AccountType)
                        .WithRelatedSymbol(modifiedOrder.Symbol);

                    _ = ProgramCore.NotificationApiService.SendNotificationToActiveViewsAsync(notification);

                    return;
                }

                (BinanceEndpoint isolatedEndpoint, BinanceEndpoint crossEndpoint, BinanceEndpoint oppositeEndpoint) = modifiedOrder.ConvertOrderToBinanceEndpoints();

                Dictionary<string, object> modifyQuery = ApplyOrderMutaion(modifiedOrder, isolatedEndpoint);

                ProgramCore.LogsManager.AddOrderChangeLog(
                    traceID,
                    senderID ?? "-",
                    chainID,
                    $"Orders:\n{string.Join(Environment.NewLine + "--------------------------" + Environment.NewLine, originalOrders.Select(order =>
                    {
                        var formatted = order.BuildStatusDictionary()
                            .Select(pair => $"{pair.Key}: {pair.Value}");

                        return string.Join(Environment.NewLine, formatted);
                    }))}");

                // The isolated account type is preferred; cross is tried only when no isolated
                // order is present.
                Order? matchingOrder = originalOrders.FirstOrDefault(o => o.Exchange.AccountType == isolatedEndpoint.AccountType);

                matchingOrder ??= originalOrders.FirstOrDefault(o => o.Exchange.AccountType == crossEndpoint.AccountType);

                if (matchingOrder != null)
                {
                    ProgramCore.LogsManager.AddOrderChangeLog(
                        traceID,
                        senderID ?? "-",
                        chainID,
                        $"Order selected for modification:\n{modifiedOrder.BuildChangedStatusDictionary(matchingOrder).ToLogString()}");

                    try
                    {
                        // Orders on the cross account use the cross endpoint; every other account
                        // type goes through the isolated endpoint.
                        await SendModifyOrderRequestAsync(
                            modifiedOrder,
                            matchingOrder.Exchange.AccountType == CrossExchange.AccountType ? crossEndpoint : isolatedEndpoint,
                            modifyQuery,
                            modifiedOrder.Type,
                            traceID,
                            senderID,
                            chainID);
                    }
                    catch (Exception exception)
                    {
                        ProgramCore.LogsManager.AddOrderChangeLog(
                            traceID,
                            senderID ?? "-",
                            chainID,
                            $"An exception occurred while processing order {matchingOrder.BuildStatusDictionary().ToSerializedString()}\n{exception.Message}\n\n{exception.StackTrace}");
                    }

                    if (originalOrders.Any(o => o.Exchange.AccountType == oppositeEndpoint.AccountType))
                    {
                        ProgramCore.LogsManager.AddOrderChangeLog(traceID, senderID ?? "-", chainID, "Mirror order exists. No further action taken.");
                        return;
                    }
                }

                if (matchingOrder == null)
                {
                    List<Order> clientIdMatch = originalOrders.Where(o => o.ClientID == modifiedOrder.ClientID).ToList();

                    matchingOrder = clientIdMatch.FirstOrDefault();

                    while (matchingOrder != null)
                    {
                        ProgramCore.LogsManager.AddOrderChangeLog(
                            traceID,
                            senderID ?? "-",
                            chainID,
                            $"Order selected for modification:\n{modifiedOrder.BuildChangedStatusDictionary(matchingOrder).ToLogString()}");

                        try
                        {
                            await SendModifyOrderRequestAsync(
                                modifiedOrder,
                                matchingOrder.Exchange.AccountType == CrossExchange.AccountType ? crossEndpoint : isolatedEndpoint,
                                modifyQuery,
                                modifiedOrder.Type,
                                traceID,
                                senderID,
                                chainID);
                        }
                        catch (Exception exception)
                        {
                            ProgramCore.LogsManager.AddOrderChangeLog(
                                traceID,
                                senderID ?? "-",
                                chainID,
                                $"An exception occurred while processing order {matchingOrder.BuildStatusDictionary().ToSerializedString()}\n{exception.Message}\n\n{exception.StackTrace}");
                        }

                        if (originalOrders.Any(o => o.Exchange.AccountType == oppositeEndpoint.AccountType))
                        {
                            ProgramCore.LogsManager.AddOrderChangeLog(traceID, senderID ?? "-", chainID, "Mirror order found. No further action taken.");
                            break;
                        }

                        // Removes only the order just processed (same id and client id), so each
                        // client id match is sent once and the loop ends when the list is empty.
                        clientIdMatch = clientIdMatch.Where(o => (o.Id != matchingOrder.Id) || (o.ClientID != matchingOrder.ClientID)).ToList();

                        matchingOrder = clientIdMatch.FirstOrDefault();
                    }

                    // Reached with a non-null order only after the loop broke on a mirror order,
                    // so the approximate pass is skipped.
                    if (matchingOrder != null)
                    {
                        ProgramCore.LogsManager.AddOrderChangeLog(traceID, senderID ?? "-", chainID, "Mirror order existance check complete. Stopping process.");
                        return;
                    }
                }

                List<Order> approximateOrders = originalOrders.FindAll(order => order.IsApproximatelyEqual(modifiedOrder));

                // With no approximate matches the user is notified, and the foreach below does
                // nothing.
                if (approximateOrders.Count == 0)
                {
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeTargetOrderModifyFail, modifiedOrder.ClientID);

                    ProgramCore.LogsManager.AddOrderChangeLog(traceID, senderID ?? "-", chainID, $"No approximate orders found. Stopping process.");

                    var pairs = new Dictionary<string, string?>()
                    {
                        [traceID] = modifiedOrder?.ClientID
                    };

                    ProgramCore.LogManager.AddLog(AppNotification.ExchangeTargetOrderModifyFail, pairs, Exchange.UserConnection.Type);

                    var notification = new ImmutableNotification(
                        AppNotificationMapper.Map(AppNotification.ExchangeTargetOrderModifyFail),
                        AppNotification.ExchangeTargetOrderModifyFail,
                        new Dictionary<string, string?>()
                        {
                            [traceID] = modifiedOrder?.ClientID
                        })
                        .WithRelatedUserConnection(Owner.Type)
                        .WithRelatedUserConnection(Owner.Settings.Credential.AccountType)
                        .WithRelatedSymbol(modifiedOrder.Symbol);

                    _ = ProgramCore.NotificationApiService.SendNotificationToActiveViewsAsync(notification);
                }

                foreach (Order order in approximateOrders)
                {
                    ProgramCore.LogsManager.AddOrderChangeLog(
                        traceID,
                        senderID ?? "-",
                        chainID,
                        $"Order selected for approximate modification:\n{modifiedOrder.BuildChangedStatusDictionary(order).ToLogString()}");

                    try
                    {
                        await SendModifyOrderRequestAsync(
                            modifiedOrder,
                            order.Exchange.AccountType == CrossExchange.AccountType ? crossEndpoint : isolatedEndpoint,
                            modifyQuery,
                            modifiedOrder.Type,
                            traceID,
                            senderID,
                            chainID);
                    }
                    catch (Exception exception)
                    {
                        ProgramCore.LogsManager.AddOrderChangeLog(
                            traceID,
                            senderID ?? "-",
                            chainID,
                            $"An exception occurred while processing order {order.BuildStatusDictionary().ToSerializedString()}\n{exception.Message}\n\n{exception.StackTrace}");
                    }

                    if (originalOrders.Any(o => o.Exchange.AccountType == oppositeEndpoint.AccountType))
                    {
                        ProgramCore.LogsManager.AddOrderChangeLog(traceID, senderID ?? "-", chainID, "Mirror order found. No further action taken.");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeAsyncProcessErrorWhileModify, ex);
            }
        }

        /// <summary>
        /// If the permission request returns null, Spot is assumed and the permission level is
        /// marked unconfirmed instead of failing initialization.
        /// </summary>
        async private Task<TradingPermissionType> RequestUserAPIPermissionType(CancellationTokenSource? cancellationTokenSource = null)
        {
            Dictionary<string, object> query = new(StringComparer.Ordinal)
            {
                ["timestamp"] = SyncDateTime.GetTimestamp()
            };

            BinanceUserAPIPermission? userApiPermissions = await eO9lYmo3DfL.ApiRequestSigned<BinanceUserAPIPermission>(BinanceConsts.UserAPIPermissons, HttpMethod.Get, query, cancellationTokenSource?.Token ?? CancellationToken.None);

            if (userApiPermissions == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeUnableGetDataByPage, [Owner.Type, Owner.Settings.Title, BinanceConsts.UserAPIPermissons]);
                Owner.IsPermissionLevelConfirmed = false;
                return TradingPermissionType.Spot;
            }
            
            return userApiPermissions.EnableFutures ? TradingPermissionType.Futures : TradingPermissionType.Spot;
        }

        /// <summary>
        /// Loads only open orders (NEW or PARTIALLY_FILLED) and their trades. Trades are requested
        /// one symbol per order, so several orders on a symbol repeat the same request. A null
        /// trade list skips just that order's trades; a null order list makes the whole step return
        /// false.
        /// </summary>
        async private Task<bool> Init_RequestOrdersAndTrades(CancellationTokenSource? cancellationTokenSource = null)
        {
            BinanceSpotOrder[] orders = await RequestOrders(cancellationTokenSource);

            if (orders == null)
                return false;

            foreach (BinanceSpotOrder order in orders.Where(order => order != null && (order.Status == "NEW" || order.Status == "PARTIALLY_FILLED")))
            {
                var classicOrder = order.ToOrder(Exchange);

                if (classicOrder != null)
                {
                    var symbol = Owner.Symbols.GetSymbol(order.Symbol, AccountType.NotApplicable);

                    classicOrder.Symbol = symbol;

                    Owner.Orders.Add(classicOrder);

                    BinanceSpotUserTrade[] trades = await RequestTrades(symbol);

                    if (trades == null)
                        continue;

                    // Trades are matched to an order by comparing the trade's OrderID with the
                    // order's ClientOrderId.
                    foreach (BinanceSpotUserTrade trade in trades.Where(trade => trade != null && trade.OrderID == order.ClientOrderId))
                    {
                        Trade? classicTrade = trade.ToTrade(Exchange, classicOrder);
                        
                        if (classicTrade != null)
                            Owner.Orders.Add(classicOrder, classicTrade);
                    }
                }
            }

            return true;
        }

        async private Task Init_EstablishSpotWebsocketChannel()
        {
            ConnectionStatus status = await InitSocketAsync();

            // A connected socket needs nothing further; any other result is copied to Status
            // before the failure is reported.
            if (status == ConnectionStatus.Connected)
                return;

            Status = status;

            switch (status)
            {
                case ConnectionStatus.Disconnected:
                    {
                        ProgramCore.LogManager.Logging(AppNotification.ExchangeConnectionByTypeCouldNotCreateSocketService, [ExchangeType, SymbolType]);
                        break;
                    }
                case ConnectionStatus.Error:
                    {
                        NotificationSettings settings = new NotificationSettings(NotificationType.Toast).WithExchange(Exchange.UserConnection.Type);
                        ProgramCore.Notifier.Publish(AppNotification.SocketStateMissing, settings);
                        ProgramCore.LogManager.Logging(AppNotification.SocketStateMissing);
                        break;
                    }
            }

            // This log runs for every non-connected result, so a Disconnected status logs the same
            // message twice.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeConnectionByTypeCouldNotCreateSocketService, [ExchangeType, SymbolType]);
        }

        async private Task Init_InitializeSignatureServiceAsync()
        {
            try
            {
                // Credentials are decrypted in place before the signer is built from the secret
                // key; any failure is wrapped as a security exception naming the exchange.
                Owner.Settings.Credential = await ProgramCore.CredentialService.DecryptCredentialAsync(Owner.Settings.Credential);

                EP5lYkX9rwU = new BinanceSignatureService(Owner.Settings.Credential.SecretKey);
            }
            catch (Exception ex)
            {
                throw new ExchangeSecurityException(AppNotification.ExchangeCanNotCreateSignatureService, ex, Owner.Type, Exchange.UserConnection.Type);
            }
        }

        private void HandleSocketConfirmation()
        {
            // Confirmation only counts when the socket state is valid. On success the retry
            // counter resets and the confirmation timer is stopped, so it cannot trigger a
            // reconnect afterwards.
            if(TtvlYw9ydcy == null || !TtvlYw9ydcy.IsSocketStateValid())
                return;

            TtvlYw9ydcy.ReconnectionCount = 0;

            TtvlYw9ydcy.ConfirmationTimer?.Change(Timeout.Infinite, Timeout.Infinite);

            // Only a pending connect or reconnect is promoted to Connected, so a repeated
            // confirmation does not log a new connection.
            if (Status is ConnectionStatus.Connecting or ConnectionStatus.Reconnecting)
            {
                Status = ConnectionStatus.Connected;

                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnected, [SymbolType.GetDescription(), Owner.Settings.Title, Owner.Type]);
            }
        }

        /// <summary>
        /// Signs apiKey, timestamp and recvWindow as one query string; the socket request carries
        /// the same timestamp so the exchange can rebuild the signed string. Without a signer the
        /// signature is empty.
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

            string signature = EP5lYkX9rwU?.Sign(request.ToString()) ?? string.Empty;

            var authSocketRequest = new BinanceSpotAuthSocketRequest("userDataStream.subscribe.signature", new BinanceSpotAuthSocketParams(Owner.Settings.Credential.APIKey, signature, timestamp), 4);

            return Task.FromResult<string?>(authSocketRequest.RequestStr);
        }

        /// <summary>
        /// Async void because it is passed as a callback; every exception must be caught here or it
        /// would escape to the synchronization context.
        /// </summary>
        async private void OnSubscriptionFailed(object state)
        {
            try
            {
                var subscriptionArgs = GetAuthSocketSubscriptionArgs();

                if (subscriptionArgs is null)
                {
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeConnectionByTypeCouldNotCreateSubscriptionArgs, [SymbolType, Exchange.UserConnection.Title]);

                    TtvlYw9ydcy?.ReconnectionCount = 0;

                    Owner.ReconnectAsync();

                    return;
                }

                var currentState = TtvlYw9ydcy;

                if (currentState == null)
                    return;

                // Once the retry limit is reached the counter resets and the whole owner
                // connection reconnects instead of this socket.
                if (!await Reconnect(currentState.ReconnectionCount))
                {
                    HandleReconnectFailure(currentState);
                    
                    return;
                }

                if (XF8lYCCpNyZ != null)
                    await XF8lYCCpNyZ.UpdateSubscription(subscriptionArgs);
                else
                    XF8lYCCpNyZ = await eO9lYmo3DfL.WebSocketRequestPeriodic(new StreamConfig() { Role = StreamRole.UserStream, Credential = Owner.Settings.Credential }, subscriptionArgs);

                // The socket creates a new state after reconnecting, so the incremented retry
                // count is copied onto it; a later rejection then counts against the same limit.
                var socketState = XF8lYCCpNyZ?.GetState<WebSocketState>();

                if (socketState is not null)
                    socketState.ReconnectionCount = currentState.ReconnectionCount + 1;

                TtvlYw9ydcy = socketState;
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, ex.Message);
            }
        }

        private void HandleReconnectFailure(WebSocketState state)
        {
            ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionFailed, [ExchangeType, SymbolType]);

            state.ReconnectionCount = 0;

            Owner.ReconnectAsync();
        }

        async private Task<bool> Reconnect(int reconnectionCount)
        {
            if (Owner == null)
                return false;

            // Example: with ReconnectionAttempts = 3, counts 0, 1 and 2 reconnect the socket and
            // count 3 gives up.
            if (reconnectionCount >= WebSocket.ReconnectionAttempts)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeUnattendedConnectionReconnectionAttemptsExhausted, Owner.Type);
                return false;
            }

            System.Diagnostics.Debug.WriteLine($"Холодный вызов реконнекта {Exchange.UserConnection.Type}. Текущая попытка: {reconnectionCount}.");

            if (XF8lYCCpNyZ == null)
                return false;

            await XF8lYCCpNyZ.Reconnect();

            return true;
        }

        /// <summary>
        /// Loads starting balances. On a REST error with an API code, the user is notified for key
        /// problems, resources are released and null is returned so initialization stops.
        /// ApiException is read without a null check here.
        /// </summary>
        async private Task<BinanceInitializationResult?> Init_RequestAccountInfo(CancellationTokenSource? cancellationTokenSource = null)
        {
            try
            {
                BinanceSpotAccount account = await RequestAccountInfo(cancellationTokenSource);

                Owner.Account.Update(account.ToAsset());

                return new BinanceInitializationResult
                {
                    IsEA = false,
                    IsPermissionLevelConfirmed = false
                };
            }
            catch (DefaultRestException exception)
            {
                NotificationSettings settings = new NotificationSettings(NotificationType.Toast).WithExchange(Exchange.UserConnection.Type);

                switch (exception.ApiException.Code)
                {
                    case -2015:
                        {
                            ProgramCore.Notifier.Publish(AppNotification.ExchangeInvalidAPIKey, settings);
                            ProgramCore.LogManager.Logging(AppNotification.ExchangeInvalidAPIKey, StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey));
                            await ReleaseResources();
                            return null;
                        }
                    case -2008:
                        {
                            ProgramCore.Notifier.Publish(AppNotification.ExchangeAPIKeyInvalidFormat, settings);
                            ProgramCore.LogManager.Logging(AppNotification.ExchangeAPIKeyInvalidFormat, StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey));
                            await ReleaseResources();
                            return null;
                        }
                    case -1022:
                        {
                            ProgramCore.Notifier.Publish(AppNotification.ExchangeAPIKeyInvalidFormat, settings);
                            ProgramCore.LogManager.Logging(AppNotification.ExchangeAPIKeyInvalidFormat, StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey));
                            await ReleaseResources();
                            return null;
                        }
                    default:
                        {
                            ProgramCore.LogManager.Logging(AppNotification.ExchangeUnspecifiedError, exception.ApiException.Code, exception);
                            await ReleaseResources();
                            return null;
                        }
                }
            }
        }

        #endregion

        #endregion
    }
}
