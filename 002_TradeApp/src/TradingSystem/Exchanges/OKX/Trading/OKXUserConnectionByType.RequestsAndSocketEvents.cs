using Braroro.Enums;
namespace TradeApp.TradingSystem.Exchanges.OKX.Trading;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;
using TradeApp.Models.TradingSystem.Exchanges.OKX;

/// <summary>
/// Represents the user connection and handles REST and WebSocket interactions with the OKX exchange.
/// </summary>
internal partial class OKXUserConnectionByType : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
    /// <summary>
    /// Retrieves the maximum position size for a given symbol based on the specified leverage.
    /// </summary>
    /// <param name="symbol">The symbol for which to calculate the maximum position.</param>
    /// <param name="targetLeverage">The desired leverage.</param>
    /// <returns>The maximum position size, or <see langword="null"/> if the value cannot be determined.</returns>
    public decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage)
    {
        // Only the unified account asset for the quote currency is used; with no such asset the
        // result is null.
        var availableBalance = Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Unified)?.AvailableBalance;

        if (!availableBalance.HasValue)
        {
            return null;
        }

        // The user setting chooses whether the maximum is given in dollars or in base units.
        return GetMaxOrderSize(symbol, targetLeverage, availableBalance.Value, ProgramCore.ConfigManager.DOM.OrdersInDollars);
    }

    /// <summary>
    /// Returns maximum purchase power for the specified symbol given the current leverage or null if it can't be calculated.
    /// </summary>
    /// <param name="symbol">Traded symbol</param>
    /// <param name="leverage">Current leverage for symbol</param>
    public decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage)
    {
        // Spot has no leverage, so buying power is simply the total quote balance.
        if (symbol.Type == SymbolType.Spot)
        {
            return Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Unified)?.TotalBalance;
        }

        if (!leverage.HasValue)
        {
            return null;
        }

        var totalBalance = Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Unified)?.TotalBalance;

        if (!totalBalance.HasValue)
        {
            return null;
        }

        // Buying power is always given in dollars, whatever the user setting.
        return GetMaxOrderSize(symbol, leverage.Value, totalBalance.Value, true);
    }

    /// <summary>
    /// Loads risk tiers for the specified symbol.
    /// </summary>
    /// <param name="symbol">The symbol for which to load risk tiers.</param>
    /// <param name="cancellationTokenSource">Optional cancellation token (request, task or token).</param>
    /// <return>
    /// true if risk tiers is successfully loaded, false otherwise.
    /// </return>
    public Task<bool> LoadRiskTiersAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null)
    {
        return Task.FromResult(true);
    }

    /// <summary>
    /// Loads and updates the maximum leverage for the specified symbol.
    /// </summary>
    /// <param name="symbol">The symbol for which to load the maximum leverage.</param>
    /// <param name="cancellationTokenSource">Optional cancellation token (request, task or token).</param>
    /// <return>
    /// true if maximum leverage is successfully loaded, false otherwise.
    /// </return>
    public Task<bool> LoadCurrentLeverageAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null)
    {
        // Without a token source the count could never be lowered again, so such calls are
        // rejected before any counting.
        if (cancellationTokenSource is null || symbol is null)
        {
            return Task.FromResult(false);
        }

        // Each call adds one to the count for the symbol, and cancelling the source takes one off
        // again without going below zero. No leverage is loaded here, so the result is always
        // false.
        symbolOrderCounters.AddOrUpdate(symbol, addValueFactory: _ => 1, (_, value) => value + 1);

        cancellationTokenSource.Token.Register(() => symbolOrderCounters.AddOrUpdate(symbol, _ => 0, (_, value) => Math.Max(value - 1, 0)));

        return Task.FromResult(false);
    }

    /// <summary>
    /// Returns no custom client order ID.
    /// </summary>
    /// <returns>Always <see langword="null"/>.</returns>
    public string? GenerateClientOrderID()
    {
        return null;
    }

    /// <inheritdoc/>
    public bool IsSupportType(SymbolType type)
    {
        return type is SymbolType.Spot or SymbolType.Future or SymbolType.Unified;
    }

    /// <summary>
    /// Generates the query parameters for placing an order based on the provided order details and trade mode.
    /// </summary>
    /// <param name="order">The order to be placed.</param>
    /// <param name="referer">The referrer code for the order.</param>
    /// <param name="tradeMode">The trading mode for OKX symbols.</param>
    /// <returns>A <see cref="Dictionary{TKey, TValue}"/> containing the order parameters.</returns>
    internal static Dictionary<string, object> GeneratePlaceOrderQuery(Order order, string referer, OKXTradeMode tradeMode)
    {
        var queryPairs = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            // Order parameters
            { "instId", order.Symbol.Name },
            { "tdMode", tradeMode.ToString() },
            { "clOrdId", order.ClientID },
            { "tag", referer },
            { "side", order.Side == OrderSide.Buy ? "buy" : "sell" },
        };

        // reduceOnly is sent only for futures orders that are not stop-loss or take-profit; on
        // spot the flag is left out.
        if (order.ReduceOnly && order.Symbol.Type == SymbolType.Future && order.Type is not OrderType.StopLoss and not OrderType.TakeProfit)
        {
            queryPairs.Add("reduceOnly", "true");
        }

        if (order.Symbol.Type == SymbolType.Future)
        {
            // Futures are sized in contracts, so quantity is divided by the contract value, for
            // example 0.5 BTC with a 0.01 contract value gives sz 50. A missing contract value
            // counts as 1, so the quantity is sent unchanged.
            queryPairs.Add("sz", (order.Quantity / (order.Symbol.ContractValue ?? 1)).ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            queryPairs.Add("sz", order.Quantity.ToString(CultureInfo.InvariantCulture));
        }

        switch (order.Type)
        {
            case OrderType.Market:
                queryPairs.Add("ordType", "market");

                // В ордерах на покупку спота OKX необходимо добавлять дополнительный параметр, чтобы позиция была считана корректно
                if (order.Symbol.Type == SymbolType.Spot)
                {
                    queryPairs.Add("tgtCcy", "base_ccy");
                }

                break;
            case OrderType.Limit:
                var orderType = OKXEnumConverters.ConvertTimeInForce(order.TimeInForce);

                queryPairs.Add("ordType", orderType.ToString());
                // Price is required for limit orders; a null Price throws here instead of sending
                // an order without px.
                queryPairs.Add("px", order.Symbol.GetRealPrice(order.Price!.Value).ToString(CultureInfo.InvariantCulture));

                break;
            case OrderType.StopLimit:
            case OrderType.StopMarket:
            case OrderType.StopLoss:
                // Stop-type orders cannot go through this regular endpoint; they are built by
                // GeneratePlaceAlgoOrderQuery instead.
                throw new AppException(AppNotification.ExchangeOrderNotSupportedType, order.Symbol.Type, order);
            case OrderType.TakeProfit:
                // A take-profit is placed as a plain limit order at its stop price, so it rests on
                // the book instead of waiting for a trigger.
                queryPairs.Add("ordType", "limit");
                queryPairs.Add("px", order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(CultureInfo.InvariantCulture));
                break;
            default:
                break;
        }

        return queryPairs;
    }

    /// <summary>
    /// Generates the query parameters for placing an algo order based on the provided order details and trade mode.
    /// </summary>
    /// <param name="order">The algo order to be placed.</param>
    /// <param name="referer">The referrer code for the order.</param>
    /// <param name="tradeMode">The trading mode for OKX symbols.</param>
    /// <returns>A <see cref="Dictionary{TKey, TValue}"/> containing the order parameters.</returns>
    internal static Dictionary<string, object> GeneratePlaceAlgoOrderQuery(Order order, string referer, OKXTradeMode tradeMode)
    {
        var queryPairs = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "instId", order.Symbol.Name },
            { "tdMode", tradeMode.ToString() },
            { "algoClOrdId", order.ClientID },
            { "tag", referer },
            { "side", order.Side == OrderSide.Buy ? "buy" : "sell" },
        };

        if (order.Symbol.Type == SymbolType.Future)
        {
            if (order.Type == OrderType.StopLoss)
            {
                // A futures stop-loss closes the whole position through closeFraction, so no sz is
                // sent and the order follows the position size.
                queryPairs.Add("closeFraction", "1");
            }
            else
            {
                queryPairs.Add("sz", (order.Quantity / (order.Symbol.ContractValue ?? 1)).ToString(CultureInfo.InvariantCulture));

                // The "or" pattern binds to Type alone, so this reads as ReduceOnly and (StopLimit
                // or StopMarket).
                if (order.ReduceOnly && order.Type is OrderType.StopLimit or OrderType.StopMarket)
                {
                    queryPairs.Add("reduceOnly", true);
                }
            }
        }
        else
        {
            queryPairs.Add("sz", order.Quantity.ToString(CultureInfo.InvariantCulture));

            if (order.Side == OrderSide.Buy)
            {
                // Spot buys are sized in the base currency, so sz means base units for both sides.
                queryPairs.Add("tgtCcy", "base_ccy");
            }
        }

        switch (order.Type)
        {
            case OrderType.StopLimit:
                queryPairs.Add("ordType", "conditional");
                queryPairs.Add("slTriggerPx", order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
                queryPairs.Add("slOrdPx", order.Symbol.GetRealPrice(order.Price!.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
                break;
            case OrderType.StopMarket:
                queryPairs.Add("ordType", "conditional");
                queryPairs.Add("slTriggerPx", order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
                // An slOrdPx of -1 makes the order run at market price once it is triggered.
                queryPairs.Add("slOrdPx", "-1");
                break;
            case OrderType.StopLoss:
                queryPairs.Add("ordType", "conditional");
                queryPairs.Add("slTriggerPx", order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
                queryPairs.Add("slOrdPx", "-1");

                if (order.Symbol.Type == SymbolType.Future)
                {
                    // cxlOnClosePos removes the stop-loss when its position is closed, so it
                    // cannot later open a new position.
                    queryPairs.Add("reduceOnly", true);
                    queryPairs.Add("cxlOnClosePos", true);
                }

                break;
            default:
                break;
        }

        return queryPairs;
    }

    /// <summary>
    /// Generates a list of socket requests for private websocket channels.
    /// </summary>
    /// <returns>A list of websocket payloads.</returns>
    private static List<ISocketRequest> GeneratePrivateWebSocketRequests()
    {
        List<OKXSocketArgs> args =
        [
            new OKXSocketArgs
            {
                // An updateInterval of 0 makes account and position pushes arrive on every change,
                // not only on a timer.
                Channel = "account",
                ExtraParams = """{ "updateInterval": 0 }""",
            },
            new OKXSocketArgs
            {
                Channel = "positions",
                InstrumentType = OKXInstrumentType.SWAP,
                ExtraParams = """{ "updateInterval": 0 }""",
            },
            new OKXSocketArgs
            {
                Channel = "positions",
                InstrumentType = OKXInstrumentType.FUTURES,
                ExtraParams = """{ "updateInterval": 0 }""",
            },
            new OKXSocketArgs
            {
                Channel = "orders",
                InstrumentType = OKXInstrumentType.SPOT,
            },
            new OKXSocketArgs
            {
                Channel = "orders",
                InstrumentType = OKXInstrumentType.SWAP,
            },
            new OKXSocketArgs
            {
                Channel = "orders",
                InstrumentType = OKXInstrumentType.FUTURES,
            },
        ];

        // All private channels go in one subscribe request, and each one is confirmed separately
        // in OnWebSocketMessageReceived.
        OKXSocketRequest request = new("subscribe", [.. args]);

        return [request];
    }

    /// <summary>
    /// Generates a list of socket requests for private algo websocket channels.
    /// </summary>
    /// <returns>A list of websocket payloads.</returns>
    private static List<ISocketRequest> GeneratePrivateAlgoWebSocketRequests()
    {
        List<OKXSocketArgs> args =
        [
            new OKXSocketArgs
            {
                Channel = "orders-algo",
                InstrumentType = OKXInstrumentType.SPOT,
            },
            new OKXSocketArgs
            {
                Channel = "orders-algo",
                InstrumentType = OKXInstrumentType.SWAP,
            },
            new OKXSocketArgs
            {
                Channel = "orders-algo",
                InstrumentType = OKXInstrumentType.FUTURES,
            },
        ];

        OKXSocketRequest request = new("subscribe", [.. args]);

        return [request];
    }

    /// <summary>
    /// Stores the last connection issue of a disconnected socket.
    /// </summary>
    /// <param name="socket">Disconnected socket.</param>
    private void OnWebSocketDisconnected(ExchangeWebSocket socket)
    {
        LastConnectionIssue = socket.LastConnectionIssue;
    }

    /// <summary>
    /// Handles status updates from websocket instances.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="a">Event arguments.</param>
    private void OnWebSocketStatusChanged(object? sender, EventArgs a)
    {
        if (sender is not ExchangeWebSocket socket)
        {
            return;
        }

        if (socket.Status == ConnectionStatus.Connected)
        {
            // Once the socket connects, the confirmation timer is started once for 20 seconds,
            // during which login and subscriptions must be confirmed.
            socketStates[socket].ConfirmationTimer?.Change(TimeSpan.FromSeconds(20), Timeout.InfiniteTimeSpan);

            return;
        }

        // During the owner's own connect or disconnect, socket status changes are not passed on,
        // so a socket dropping partway through does not override the overall status.
        if (Status is ConnectionStatus.Connecting or ConnectionStatus.Disconnecting)
        {
            return;
        }

        Status = socket.Status;

        // Login and confirmed channels are cleared, so a reconnect has to authenticate and
        // subscribe again.
        socketStates[socket].ResetSocketState();

        LastConnectionIssue = socket.LastConnectionIssue;
    }

    /// <summary>
    /// Gets the authentication payload for private websocket connections.
    /// </summary>
    /// <returns>Authentication payload.</returns>
    private Task<string> GetAuthenticationMessage()
    {
        // The timestamp comes from the synchronized clock in Unix seconds, because the exchange
        // rejects a login whose time is too far from its own.
        var timestamp = new DateTimeOffset(SyncDateTime.GetTimestampDateTime()).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        // The signed text is timestamp + "GET" + "/users/self/verify", the fixed prehash string
        // for a websocket login.
        var signature = SignatureService.Sign($"{timestamp}GET/users/self/verify");
        var args = new OKXSocketAuthArgs
        {
            ApiKey = Owner.Settings.Credential.APIKey,
            PassPhrase = Owner.Settings.Credential.PassPhrase,
            Timestamp = timestamp,
            Sign = signature
        };

        var request = new OKXSocketAuthRequest
        {
            Op = "login",
            Args = [args]
        };

        return Task.FromResult(SpanJson.JsonSerializer.Generic.Utf16.Serialize(request));
    }

    /// <summary>
    /// Processes received private websocket messages.
    /// </summary>
    /// <param name="socket">Source socket.</param>
    /// <param name="message">Received message.</param>
    /// <param name="size">Message size.</param>
    private void OnWebSocketMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> message, long size)
    {
        // Pong replies are compared as raw bytes first so keep-alive traffic never reaches the
        // JSON parsing or error logging below.
        if (message.SequenceEqual(OKXConsts.PongMessage))
        {
            return;
        }

        try
        {
            // The event key is read straight from the raw bytes so that data pushes, which have no
            // event, skip full deserialization; an empty span means a data message.
            ReadOnlySpan<byte> e = BinaryPrimitivesUtility.ExtractKeyValueString(OKXConsts.EventKey, message);

            if (e.SequenceEqual(OKXConsts.ErrorEventBytes))
            {
                var errored = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<OKXSocketMessage>(ref message);
                var error = errored.Message ?? "Unspecified socket message";

                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(message), new WebSocketException(error));

                // A notification is published only when the exchange sent a message text; the
                // fallback text is used for the log alone.
                if (!string.IsNullOrWhiteSpace(errored.Message))
                {
                    var settings = new NotificationSettings(TradeApp.Core.Enums.NotificationType.Both).WithExchange(ExchangeType).WithErrorCode(errored.Code);

                    ProgramCore.Notifier.Publish(AppNotificationGroupType.Network, NotificationType.Error, error, settings);
                }

                // Error code 60005 makes the whole connection disconnect; every other error is
                // only logged and published, and the socket stays open.
                if (errored.Code == 60005)
                {
                    _ = DisconnectAsync();
                }

                return;
            }

            if (e.SequenceEqual(OKXConsts.LoginEventBytes))
            {
                // Subscriptions are sent only after the login event, because the private channels
                // accept subscribe requests only on an authenticated socket.
                socketStates[socket].IsAuthenticated = true;

                // Begin request common topics for all exchange types after receiving successful register
                socket.SendSubscriptionRequests();

                return;
            }

            if (e.SequenceEqual(OKXConsts.SubscribeEventBytes))
            {
                var subscribed = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<OKXSocketMessage>(ref message);
                // The key is "channel.instType", for example "orders.SWAP", so each instrument
                // type of one channel counts as its own confirmation for TrySetSocketConnectionStatusConnected.
                socketStates[socket].ConfirmedChannels.Add($"{subscribed.Args.Channel}.{subscribed.Args.InstrumentType}");

                TrySetSocketConnectionStatusConnected();

                return;
            }

            if (e.Length > 0)
            {
                // Any other event (for example a channel-conn-count notice) carries no account
                // data, so it is dropped before the channel lookup.
                return;
            }

            ReadOnlySpan<byte> c = BinaryPrimitivesUtility.ExtractKeyValueString(OKXConsts.ChannelKey, message);

            if (c.SequenceEqual(OKXConsts.AccountChannelBytes))
            {
                // Every data push on the account, positions or orders channel refreshes this
                // field, so it only changes when real private data arrives, not on pongs, logins
                // or subscribe acks.
                _isAccountDataReinitializeRequested = _isAccountDataInitializing;

                ProcessAccountUpdate(message);
            }
            else if (c.SequenceEqual(OKXConsts.PositionsChannelBytes))
            {
                _isAccountDataReinitializeRequested = _isAccountDataInitializing;

                ProcessPositionUpdate(message);
            }
            else if (c.SequenceEqual(OKXConsts.OrdersChannelBytes))
            {
                _isAccountDataReinitializeRequested = _isAccountDataInitializing;

                ProcessOrderUpdate(message);
            }
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(message), e);
        }
    }
}
