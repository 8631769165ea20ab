/*
 * Handles the private MEXC spot user stream: it builds the socket URL from the current listen key,
 * sends one subscription request per private channel and keeps a ping request for the socket
 * layer. Incoming frames are split by their first byte: JSON frames are control replies (pong,
 * subscription confirmations) and everything else is parsed as a protobuf push of deals, account
 * balances or orders. Confirmed channels are collected in _websocketState until they match the
 * required set; only then does the connection move to Connected. Deal pushes that arrive before
 * their order is known are buffered in _tradesByOrderId and flushed into the account when the
 * matching order push arrives.
 */
using MessagePack;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Immutable;
using TradeApp.TradingSystem.Exchanges.Bybit.Trading;
using TradeApp.TradingSystem.Exchanges.Mexc.MarketData;
using TradeApp.Core;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Mexc;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Socket.Spot;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;
using SpanJson;
using Mexc.Protobuf;
using Google.Protobuf;

namespace TradeApp.TradingSystem.Exchanges.Mexc.Trading;

internal sealed partial class MexcSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender, IAuthorizable
{
    #region Methods

    #region ListenKey

    /// <summary>
    /// The handler moves from the expired key to the new one before reconnecting, so GetSocketUrl
    /// already embeds the new key. Wait() blocks the calling thread until the reconnect task
    /// completes.
    /// </summary>
    private void OnListenKeyExpired(IListenKey expiredKey, IListenKey newKey)
    {
        expiredKey.OnExpired -= OnListenKeyExpired;
        _listenKey = newKey;
        _listenKey.OnExpired += OnListenKeyExpired;
        _exchangeWebSocket?.ReconnectAsync(ConnectionIssueReason.ListenKeyExpired, GetSocketUrl()).Wait();
    }

    /// <summary>
    /// With a listen key "abc" the result is SpotSocketUrl + "?listenKey=abc"; without a key the
    /// bare URL is used.
    /// </summary>
    private string GetSocketUrl()
    {
        if (_listenKey != null)
        {
            return MexcConsts.SpotSocketUrl + "?listenKey=" + _listenKey.Key;
        }
        return MexcConsts.SpotSocketUrl;
    }

    #endregion ListenKey

    #region Connection

    private static PeriodicSocketSubscriptionArgs PingArgs()
    {
        // The request has method "ping" and no parameters, and is serialized to a UTF-16 JSON
        // string before being wrapped with the value 15.
        return new PeriodicSocketSubscriptionArgs(SpanJson.JsonSerializer.Generic.Utf16.Serialize(new MexcSpotSocketRequest("ping", null)), 15);
    }

    private void OnWebSocketDisconnected(ExchangeWebSocket socket)
    {
        LastConnectionIssue = socket.LastConnectionIssue;
    }

    /// <summary>
    /// Only ExchangeWebSocket senders are handled; any other sender is ignored.
    /// </summary>
    private void OnWebSocketConnectionStatusChanged(object sender, EventArgs _)
    {
        var socket = sender as ExchangeWebSocket;
        if (socket == null)
        {
            return;
        }

        if (socket.Status == ConnectionStatus.Connected)
        {
            // A connected socket arms the confirmation timer for a single shot after 20 seconds,
            // because the infinite period disables repeats; UpdateStatusAndCancelReconfirmation
            // disarms it once every channel is confirmed.
            _websocketState?.ConfirmationTimer?.Change(TimeSpan.FromSeconds(20), Timeout.InfiniteTimeSpan);
            return;
        }

        // While this connection is itself connecting or disconnecting, the socket status is not
        // copied, so those transitions are not overwritten by intermediate socket states.
        if (Status == ConnectionStatus.Connecting || Status == ConnectionStatus.Disconnecting)
        {
            return;
        }

        // In any other state the socket status is mirrored, and the collected channel
        // confirmations are reset so they must be gathered again.
        Status = socket.Status;
        _websocketState?.ResetSocketState();
        LastConnectionIssue = socket.LastConnectionIssue;
    }

    private void OnWebSocketException(DefaultRestException exception, string? senderID, Symbol? symbol, Order? order, object? data)
    {
        // Socket errors are routed through the shared exception processing together with this
        // connection's exchange, symbol type and context.
        exception.ProcessException(ExchangeType, SymbolType, this, senderID, symbol, order, data);
    }

    #endregion Connection

    #region Account

    #endregion Account

    #region Subscribe

    private List<ISocketRequest> GetSubscriptionMessages()
    {
        // Each channel gets its own request, so three requests are built. The ".pb" channels
        // deliver binary pushes that are handled by the protobuf branch of OnMessageReceived.
        var subRequests = new List<ISocketRequest>(3);

        // SUB TO PRIVATE CHANNELS
	    var sub = new MexcSpotSocketRequest("SUBSCRIPTION", new List<string>() { "spot@private.account.v3.api.pb" });
	    subRequests.Add(sub);

	    sub = new MexcSpotSocketRequest("SUBSCRIPTION", new List<string>() { "spot@private.deals.v3.api.pb" });
	    subRequests.Add(sub);

	    sub = new MexcSpotSocketRequest("SUBSCRIPTION", new List<string>() { "spot@private.orders.v3.api.pb" });
	    subRequests.Add(sub);

        return subRequests;
    }

    #endregion Subscribe

    #endregion Methods

    #region Responses

    #region Socket

    private void OnMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> message, long _)
    {
        try
        {
            // Empty frames are dropped before indexing message[0], which would otherwise throw.
            if (message.Length == 0)
                return;

            // Only message[0] is inspected: '[' or '{' routes to JSON handling, and any other
            // first byte is parsed as protobuf.
            byte firstNonWhiteSpace = message[0];
            if (firstNonWhiteSpace == '[' || firstNonWhiteSpace == '{')
            {
                // The value stored under MexcConsts.MessageKey tells pong replies apart from
                // subscription acknowledgements without deserializing the whole frame.
                ReadOnlySpan<byte> responseType = BinaryPrimitivesUtility.ExtractKeyValueString(MexcConsts.MessageKey, message);
                if (responseType.SequenceEqual(MexcConsts.PongMessageBytes))
                {

                }
                else if (responseType.SequenceEqual(MexcConsts.AccountMessageBytes) || responseType.SequenceEqual(MexcConsts.DealsMessageBytes) || responseType.SequenceEqual(MexcConsts.OrdersMessageBytes))
                {
                    // A code of 0 counts as a successful subscription, and the echoed message is
                    // recorded as a confirmed channel; a non-zero code adds nothing, so the
                    // channel stays unconfirmed.
                    var _response = JsonSerializer.Generic.Utf8.Deserialize<MexcSocketResponse>(ref message);
                    if (_response.Code == 0)
                    {
                        _websocketState?.ConfirmedChannels.Add(_response.Message ?? "");
                        UpdateStatusAndCancelReconfirmation();
                    }
                }
                // ignore any other response, we don't subscribe to any other channels
            }
            else
            {
                // Only the deals, account and orders bodies are handled; any other body case is
                // parsed and then ignored.
                var response = PushDataV3ApiWrapper.Parser.ParseFrom(message);

                switch (response.BodyCase)
                {
                    case PushDataV3ApiWrapper.BodyOneofCase.PrivateDeals:
                        // This is an assignment, not an OR: a push received during initialization
                        // sets the flag that makes SetAccountInfo throw
                        // RestartInitializeException. A push received after initialization clears
                        // it.
                        _restartInitialization = _isInitializing;
                        OnSpotTradeMessageReceived(response);
                        break;
                    case PushDataV3ApiWrapper.BodyOneofCase.PrivateAccount:
                        _restartInitialization = _isInitializing;
                        OnSpotAccountMessageReceived(response.PrivateAccount);
                        break;
                    case PushDataV3ApiWrapper.BodyOneofCase.PrivateOrders:
                        _restartInitialization = _isInitializing;
                        OnSpotOrderMessageReceived(response);
                        break;
                }

            }
        }
        catch (Exception ex)
        {
            // The raw frame is logged as UTF-8 text together with the exception, including
            // protobuf frames that failed to parse.
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(message), ex);
        }
    }

    private void UpdateStatusAndCancelReconfirmation()
    {
        // Nothing happens until the number of confirmed channels equals the number of required
        // channels, for example 3 of 3.
        if (_websocketState == null || _websocketState.ConfirmedChannels.Count != _websocketState.RequiredChannels.Count)
        {
            return;
        }

        if (_websocketState != null)
        {
            _websocketState.ReconnectionCount = 0;
            // Change(-1, -1) disables the confirmation timer, and the reconnection counter starts
            // over after a fully confirmed connection.
            _websocketState.ConfirmationTimer?.Change(-1, -1);
        }

        _privateSocketStatus = PrivateSocketStatus.Connected;

        var status = Status;
        // Account confirmation and the "connected" log entry happen only during connecting or
        // reconnecting. A confirmation that arrives in any other state just records the private
        // socket as connected.
        if (status == ConnectionStatus.Connecting || status == ConnectionStatus.Reconnecting)
        {
            TryToConfirmAccountManagement();
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnected, new object[] { SymbolType.GetDescription(), _owner.Settings.Title, _owner.Type }, null);
        }
    }

    private void TryToConfirmAccountManagement()
    {
        // Both the private socket confirmation and _isConnected are required, so whichever of the
        // two completes last brings the status to Connected.
        if (_privateSocketStatus != PrivateSocketStatus.Connected || !_isConnected)
        {
            return;
        }

        // The status becomes Connected whether or not the account holds permission for this symbol
        // type; only AccountCanTrade reflects the permission check.
        if (TradingPermissionExtension.HasPermission(_owner.Account.Permissions, SymbolType))
        {
            AccountCanTrade = true;
            Status = ConnectionStatus.Connected;
            return;
        }

        AccountCanTrade = false;
        Status = ConnectionStatus.Connected;
    }

    #endregion Socket

    #region REST

    #endregion REST

    #region Parsers

    private Dictionary<string, object> GetOrderArguments(Order order, bool socketAPIEnabled)
    {
        // When socketAPIEnabled is true, enums and numbers are passed as strings, with numbers
        // formatted by the exchange NumberFormatInfo. Otherwise the raw values are boxed, so the
        // caller's serializer formats them.
        var side = order.Side == OrderSide.Buy ? MexcOrderSide.BUY : MexcOrderSide.SELL;
        var dic = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "symbol", order.Symbol.Name },
            { "side", socketAPIEnabled ? side.ToString() : (object)side },
            { "newClientOrderId", order.ClientID },
            { "quantity", socketAPIEnabled ? order.Quantity.ToString(Exchange.NumberFormatInfo) : (object)order.Quantity },
        };
        // Only Market and Limit add a "type" entry; any other order type produces a dictionary
        // without one.
        switch (order.Type)
        {
            case OrderType.Market:
                dic.Add("type", socketAPIEnabled ? MexcOrderType.MARKET.ToString() : (object)MexcOrderType.MARKET);
                break;

            case OrderType.Limit:
                // A Limit order requires Price, and reading Value on a null Price throws
                // InvalidOperationException. The stored price is converted by GetRealPrice before
                // formatting.
                var price = order.Symbol.GetRealPrice(order.Price!.Value);
                // For Limit orders the MEXC type is derived from the time-in-force, not from the
                // order type.
                var type = MexcEnumConverters.ConvertTimeInForce(order.TimeInForce);
                dic.Add("type", socketAPIEnabled ? type.ToString() : (object)type);
                dic.Add("price", socketAPIEnabled ? price.ToString(Exchange.NumberFormatInfo) : (object)price);
                break;
        }
        return dic;
    }

    private Dictionary<string, object>? GetOrderArgumentsFromBrowserSymbolInformation(Order order)
    {
        // The symbol must be known to the spot market data provider's browser symbol table; an
        // unknown symbol raises a toast and yields null.
        var browserSymbol = ((MexcSpotMarketDataProvider)Exchange.MarketDataProvider[SymbolType]).GetBrowserSymbolInfo(order.Symbol);
        if (browserSymbol == null)
        {
            ProgramCore.Notifier.PublishToast(AppNotification.ExchangeSymbolIsNotSupported);
            return null;
        }
        var dic = new Dictionary<string, object>(StringComparer.Ordinal);
        // The price falls back from the order price to the last tick price and then to the last
        // ticker price. If all three are null, no "price" entry is added.
        var preciseorderPrice = order.Price ?? order.Symbol.LastTick?.Price ?? order.Symbol.LastTicker?.LastPrice;
        if (preciseorderPrice != null)
        {
            var price = order.Symbol.GetRealPrice(preciseorderPrice.Value);
            dic.Add("price", price.ToString(Exchange.NumberFormatInfo));
        }
        dic.Add("quantity", order.Quantity.ToString(Exchange.NumberFormatInfo));
        // Every order type other than Market is sent as "LIMIT_ORDER".
        dic.Add("orderType", order.Type == OrderType.Market ? "MARKET_ORDER" : "LIMIT_ORDER");
        dic.Add("currencyId", browserSymbol.CurrencyID);
        dic.Add("tradeType", order.Side == OrderSide.Buy ? "BUY" : "SELL");
        dic.Add("marketCurrencyId", browserSymbol.MarketCurrencyID);
        return dic;
    }

    private void ProcessRestartInitialize()
    {
        // The flag is set by OnMessageReceived when a private push arrives while initialization is
        // running.
        if (_restartInitialization)
        {
            throw new RestartInitializeException();
        }
    }

    private void SetAccountInfo(MexcAccountInfo accountInfo, MexcSpotOrder[] openOrders)
    {
        // A false CanTrade clears AccountCanTrade, while a true value leaves it unchanged, so it
        // never re-enables trading here.
        if (!accountInfo.CanTrade)
        {
            AccountCanTrade = false;
        }

        // The permission list is matched case-insensitively, and the Spot flag is set or cleared
        // to mirror the snapshot.
        if (accountInfo.Permissions.Contains("SPOT", StringComparer.OrdinalIgnoreCase))
        {
            _owner.Account.Permissions |= TradingPermissionType.Spot;
        }
        else
        {
            _owner.Account.Permissions &= ~TradingPermissionType.Spot;
        }

        _owner.Account.Append(MexcAccountMapper.ToAsset(accountInfo, Exchange, AssetType.Spot));

        foreach (var order in openOrders)
        {
            var convertedOrder = MexcOrderMapper.ToOrder(order, Exchange);
            if (convertedOrder != null)
            {
                convertedOrder.ExchangeConnectionID = _owner.ID;
                // Open stop-limit and take-profit orders are marked as loading, while other order
                // types keep their mapped modifying status.
                if (convertedOrder.Type == OrderType.StopLimit || convertedOrder.Type == OrderType.TakeProfit)
                {
                    convertedOrder.ModifyingStatus = OrderModifyingStatus.Loading;
                }
                _owner.Account.Append(convertedOrder);
            }
        }
        // The restart check runs last, after the snapshot has been appended, so a push received
        // during the load causes the initialization to be repeated.
        ProcessRestartInitialize();
    }

    #endregion Parsers

    #region Private spot socket message processing

    private void OnSpotTradeMessageReceived(PushDataV3ApiWrapper pushMessage)
    {
        try
        {
            var trade = GetSpotTrade(pushMessage);
            if (trade is null)
            {
                return;
            }

            // The order lookup uses the exchange order id from the deal push.
            var order = _owner.Account.GetOrder(pushMessage.PrivateDeals.OrderId);

            // An order might already be filled when its status comes in the orders push message.
            // We don't want to update networth when the trade comes in and order is already filled.
            if (order is not null && order.Status != OrderStatus.Filled && order.ExecutedQuantity == 0 && order.Type != OrderType.Market)
            {
                // The order is not filled yet and it is not a Market order, this can mean two things:
                // 1) The trade message came before order message - let's store the trade to store in the future
                // 2) The order is a limit order which might have multiple trades

                if (_tradesByOrderId.TryGetValue(order.ExchangeOrderID, out var trades))
                {
                    // Trades stay in the buffer until OnSpotOrderMessageReceived removes the entry
                    // for that exchange order id.
                    trades.Add(trade);
                }
                else
                {
                    _ = _tradesByOrderId.TryAdd(order.ExchangeOrderID, new List<Trade>(1) { trade });
                }
            }
            else
            {
                // The order is already filled or it is a market order
                _owner.Account.Append(trade, pushMessage.PrivateDeals.OrderId, pushMessage.PrivateDeals.ClientOrderId);
                // Unknown orders also take this path, so their trade is appended right away with
                // the ids from the push, and a bus message is sent.
                ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, _owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
            }
        }
        catch (NotSupportedException) { }
    }

    private void OnSpotOrderMessageReceived(PushDataV3ApiWrapper pushMessage)
    {
        try
        {
            var order = GetSpotOrder(pushMessage);
            if (order is null)
            {
                return;
            }

            // The order is appended before its buffered trades, so the account already knows the
            // order when they arrive.
            _owner.Account.Append(order);

            // TryRemove both returns and clears the buffered trades, so each stored trade is
            // appended only once.
            if (_tradesByOrderId.TryRemove(order.ExchangeOrderID, out var trades))
            {
                // Dump all stored trades to Account to avoid networth desync
                foreach (var trade in trades)
                {
                    _owner.Account.Append(trade, order.ExchangeOrderID, order.ClientID);
                }
            }

            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, _owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
        }
        catch (NotSupportedException) { }
    }

    private void OnSpotAccountMessageReceived(PrivateAccountV3Api privateAccount)
    {
        var quantity = NumericUtility.ParseDecimal(privateAccount.BalanceAmount);
        // Free quantity is the balance minus the frozen amount; for example, a balance of "10"
        // with "2.5" frozen gives quantity 10 and free quantity 7.5.
        var freeQuantity = quantity - NumericUtility.ParseDecimal(privateAccount.FrozenAmount);
        var asset = new Asset(privateAccount.VcoinName, AssetType.Spot, quantity, freeQuantity);
        _owner.Account.Append(new[] { asset });
    }

    private Order? GetSpotOrder(PushDataV3ApiWrapper pushMessage)
    {
        // Pushes for symbols missing from spot storage are logged and skipped.
        var symbol = Exchange.SymbolStorage[pushMessage.Symbol, SymbolType.Spot];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, new object[] { Exchange.Type, this }, null);
            return null;
        }

        var data = pushMessage.PrivateOrders;
        var orderType = MexcEnumConverters.ConvertOrderProtoType(data.OrderType);

        var position = _owner.Account.GetPosition(symbol);
        // When a position is closing, a non-Limit order with status code 4 and a cumulative
        // quantity of exactly "0" clears IsClosing, raises OnOrderPlacedError with both ids and is
        // not added to the account.
        if (position != null && position.IsClosing && orderType != OrderType.Limit && data.Status == 4 && string.Equals(data.CumulativeQuantity, "0", StringComparison.Ordinal))
        {
            position.IsClosing = false;
            OnOrderPlacedError?.Invoke(this, new OrderIdInfo(data.Id, data.ClientId));
            return null;
        }

        var quantity = NumericUtility.ParseDecimal(data.Quantity);
        var price = NumericUtility.ParseDecimal(data.Price);
        // Take-profit pushes are discarded here and never reach the account.
        if (orderType == OrderType.TakeProfit)
        {
            return null;
        }
        // The client id is used as the order id when present; otherwise the exchange id is used. A
        // trade type of 1 maps to Buy and any other value maps to Sell.
        var convertedOrder = new Order(string.IsNullOrEmpty(data.ClientId) ? data.Id : data.ClientId, symbol, orderType, data.TradeType == 1 ? OrderSide.Buy : OrderSide.Sell, DateTimeUtility.ConvertFromMilliseconds(data.CreateTime))
        {
            ExchangeOrderID = data.Id,
            ExecutedQuantity = quantity - NumericUtility.ParseDecimal(data.RemainQuantity),
            Price = symbol.GetLongPrice(price),
            Quantity = quantity,
            Status = MexcEnumConverters.ConvertOrderProtoStatus(data.Status),
            UpdateTime = DateTimeUtility.ConvertFromMilliseconds(pushMessage.SendTime)
        };
        // An unsupported proto order type converts to Invalid, which is logged and yields null.
        if (convertedOrder.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, new object[] { Exchange.Type, this }, null);
            return null;
        }
        return convertedOrder;
    }

    private Trade? GetSpotTrade(PushDataV3ApiWrapper pushMessage)
    {
        var symbol = Exchange.SymbolStorage[pushMessage.Symbol, SymbolType.Spot];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, new object[] { Exchange.Type, this }, null);
            return null;
        }

        var data = pushMessage.PrivateDeals;
        var tradeType = data.TradeType == 1 ? OrderSide.Buy : OrderSide.Sell;

        var price = NumericUtility.ParseDecimal(data.Price);
        var quantity = NumericUtility.ParseDecimal(data.Quantity);
        // Price and quantity are converted to the symbol's long representation, while the fee
        // stays a plain parsed decimal and the time comes from the deal's millisecond timestamp.
        return new Trade(symbol, symbol.GetLongPrice(price), symbol.GetLongQuantity(quantity), DateTimeUtility.ConvertFromMilliseconds(data.Time), tradeType)
        {
            Fee = NumericUtility.ParseDecimal(data.FeeAmount)
        };
    }

    #endregion Private spot socket message processing

    #endregion Responses
}
