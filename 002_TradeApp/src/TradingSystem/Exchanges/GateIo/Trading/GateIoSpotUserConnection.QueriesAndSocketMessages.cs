/*
 * Builds Gate.io spot REST order queries, both plain and price-triggered, and handles the private
 * websocket that reports the user's trades, orders, balances and triggered orders. ParseMessage
 * picks each frame's channel out of the raw bytes and hands the deserialized payload to
 * SpotUserTrades, SpotOrders, SpotBalances or Trigger, which update Owner.Account and send it to
 * the trading system over the bus. Trades for a fresh non-market order wait in _currentOrderTrades
 * until that order's own update arrives, so the order is appended before its fills. The socket
 * event handlers mirror the websocket's status into this connection's Status and
 * LastConnectionIssue.
 */
using CommunityToolkit.HighPerformance.Buffers;
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Serialization;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using SpanJson;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
    /// <summary>
    /// Pair list sent as the payload of the usertrades, orders and priceorders subscriptions; the
    /// balances subscription sends none.
    /// </summary>
    private static readonly string[] AllPairsPayload;

    public Task LoadTradesAsync(Symbol symbol)
    {
        // The day's trades of the symbol are read over REST and handed to the account.
        return UpdateDailyTradesAsync(symbol);
    }

    /// <summary>
    /// Client IDs get a "t-" prefix in front of the generated order ID; the same method re-IDs
    /// orders in MoveCanceledOrderReceivedByWebSocket.
    /// </summary>
    public string GenerateClientOrderID() => $"t-{GuidUtility.GenerateOrderID()}";

    /// <summary>
    /// Builds the REST body for a plain spot order. Market orders are sent as ioc, Limit orders use
    /// the converted time in force, TakeProfit becomes a gtc limit at the stop price, and every
    /// stop type is refused with AppException so it has to go through ToTriggerPlaceOrderQuery
    /// instead.
    /// </summary>
    internal static Dictionary<string, object> GeneratePlaceOrderQuery(Order order, Tick? lastTick)
    {
        // Ordinal keys, since the exchange field names are matched exactly.
        Dictionary<string, object> query = new(StringComparer.Ordinal)
        {
            { "currency_pair", order.Symbol.Name },
            { "side", order.Side == OrderSide.Buy ? GateIoOrderSide.buy : GateIoOrderSide.sell },
            { "text", order.ClientID }
        };
        switch (order.Type)
        {
            case OrderType.Market:
                query.Add("type", GateIoNewOrderType.market);
                query.Add("time_in_force", "ioc");
                // For a market buy the amount is the quote value to spend, not the base quantity:
                // quantity 2 at a real price of 10.5 gives 21, formatted with the symbol's
                // TickSizeFormat.
                if (order.Side == OrderSide.Buy)
                {
                    long price = lastTick?.Price ?? 0;
                    // A missing tick or a zero tick price falls back to the order's
                    // CurrentPriceService value, and to 0 if that has none.
                    price = price == 0 ? order.CurrentPriceService.GetValueOrDefault() : price;
                    query["amount"] = (order.Quantity * order.Symbol.GetRealPrice(price)).ToString(order.Symbol.TickSizeFormat, CultureInfoUtility.DefaultCultureInfo);
                }
                else
                {
                    // A market sell gives the amount in the base asset, so the quantity is sent as
                    // it is.
                    query["amount"] = order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo);
                }
                break;
            case OrderType.Limit:
                query.Add("type", GateIoNewOrderType.limit);
                query.Add("price", order.Symbol.GetRealPrice(order.Price!.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
                query.Add("time_in_force", GateIoEnumConverters.ConvertTimeInForce(order.TimeInForce).ToString());
                query["amount"] = order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo);
                break;
            case OrderType.TakeProfit:
                query.Add("type", GateIoNewOrderType.limit);
                // The take-profit level comes from StopPrice, not Price, and the order rests as a
                // gtc limit.
                query.Add("price", order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
                query.Add("time_in_force", "gtc");
                query["amount"] = order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo);
                break;
            case OrderType.StopLimit:
            case OrderType.StopMarket:
            case OrderType.StopLoss:
                // Stop orders need a trigger body, so this path rejects them with the symbol type
                // and the order attached.
                throw new AppException(AppNotification.ExchangeOrderNotSupportedType, order.Symbol.Type, order);
        }

        return query;
    }


    /// <summary>
    /// Пинг на недопущение падения сокета по таймауту работы запроса
    /// Значение выбрано как среднее меду параметром таймаута и максимальным временем пустой подписки
    /// </summary>
    private static PeriodicSocketSubscriptionArgs Ping() => new(SpanJson.JsonSerializer.Generic.Utf16.Serialize(new GateIoSocketRequest(null, "spot.ping", string.Empty, null)), 5);

    /// <summary>
    /// Builds the body of a price-triggered order: a trigger block with the stop price and rule, a
    /// put block describing the order to place when it fires, and the market name.
    /// </summary>
    private Dictionary<string, object> ToTriggerPlaceOrderQuery(Order order)
    {
        Dictionary<string, object> dic = new(StringComparer.Ordinal);
        {
            Dictionary<string, object> put = new(StringComparer.Ordinal)
            {
                { "side", order.Side == OrderSide.Buy ? GateIoOrderSide.buy : GateIoOrderSide.sell },
                { "account", "normal" },
                { "time_in_force", "ioc" },
                { "text", order.ClientID }
            };
            dic.Add("trigger", new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "price", order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(CultureInfoUtility.DefaultCultureInfo) },
                { "rule", order.Side == OrderSide.Sell ? "<=" : ">=" }
            });
            // StopMarket and StopLoss place a market order for the quantity; StopLimit places a
            // limit at Price. Any other type leaves put without type or amount.
            switch (order.Type)
            {
                case OrderType.StopMarket:
                case OrderType.StopLoss:
                    put["type"] = "market";
                    put["amount"] = order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo);
                    break;
                case OrderType.StopLimit:
                    put["type"] = "limit";
                    put["price"] = order.Symbol.GetRealPrice(order.Price!.Value).ToString(CultureInfoUtility.DefaultCultureInfo);
                    put["amount"] = order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo);
                    break;
            }

            dic.Add("put", put);
        }
        dic.Add("market", order.Symbol.Name);

        return dic;
    }

    /// <summary>
    /// Replaces an order through the owner: a cancel for backward is sent first, then forward is
    /// placed again under a freshly generated client ID rather than the one it had.
    /// </summary>
    private void MoveCanceledOrderReceivedByWebSocket(Order forward, Order backward, string senderID)
    {
        ProgramCore.BusService.SendMessage(this, (IBusListener)Owner, new InputCancelOrder(backward));
        forward.ClientID = GenerateClientOrderID();

        ProgramCore.BusService.SendMessage(this, (IBusListener)Owner, new InputPlaceOrder(forward));
    }

    /// <summary>
    /// One authenticated subscribe request per private channel, each using OnPreOpenWebSocket for
    /// its signing step; the returned list is what gets sent when the socket opens.
    /// </summary>
    private List<ISocketRequest> GenerateSocketSubscribeOrderList()
    {
        List<ISocketRequest> array = new(3);
        {
            GateIoSocketAuthRequest request = new(OnPreOpenWebSocket, "spot.usertrades", "subscribe", AllPairsPayload);
            array.Add(request);
            request = new GateIoSocketAuthRequest(OnPreOpenWebSocket, "spot.orders", "subscribe", AllPairsPayload);
            array.Add(request);
            request = new GateIoSocketAuthRequest(OnPreOpenWebSocket, "spot.balances", "subscribe", null);
            array.Add(request);
            request = new GateIoSocketAuthRequest(OnPreOpenWebSocket, "spot.priceorders", "subscribe", AllPairsPayload);
            array.Add(request);
        }
        return array;
    }


    /// <summary>
    /// Dispatches one raw frame by reading only the channel and event keys from the bytes, so pongs
    /// and subscribe acknowledgements are never fully deserialized. Frames on any channel not
    /// checked below are dropped without a log entry.
    /// </summary>
    private void ParseMessage(ExchangeWebSocket socket, ReadOnlySpan<byte> message, long timestamp)
    {
        try
        {
            ReadOnlySpan<byte> channel = BinaryPrimitivesUtility.ExtractKeyValueString(GateIoConsts.ChannelKey, message);
            if (channel.SequenceEqual(GateIoConsts.ChannelSpotPongValue))
            {
                return;
            }
            // A subscribe acknowledgement records its channel name as confirmed and calls
            // OnConnected; this check comes before the data-channel checks, so an acknowledgement
            // is never parsed as data.
            if (BinaryPrimitivesUtility.ExtractKeyValueString(GateIoConsts.EventKey, message).SequenceEqual(GateIoConsts.EventSubscribeValue))
            {
                _socketStatus?.ConfirmedChannels.Add(Encoding.UTF8.GetString(channel) ?? "");
                OnConnected();
                return;
            }
            else if (channel.SequenceEqual(GateIoConsts.SpotUserTradesChannelNameBytes))
            {
                // Any data message on a private channel during an initialization asks it to load
                // its snapshot again, so no update is lost under it.
                _restartInitializeRequested = _isInitializing;
                GateIoSocketMessage<GateIoSpotUserTradeMessage[]> t = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<GateIoSocketMessage<GateIoSpotUserTradeMessage[]>>(message);
                SpotUserTrades(t.Result);
            }
            else if (channel.SequenceEqual(GateIoConsts.SpotOrdersChannelNameBytes))
            {
                _restartInitializeRequested = _isInitializing;
                GateIoSocketMessage<GateIoSpotOrderMessage[]> t = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<GateIoSocketMessage<GateIoSpotOrderMessage[]>>(message);
                SpotOrders(t.Result);
            }
            else if (channel.SequenceEqual(GateIoConsts.SpotBalancesChannelNameBytes))
            {
                _restartInitializeRequested = _isInitializing;
                GateIoSocketMessage<GateIoSpotBalanceMessage[]> t = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<GateIoSocketMessage<GateIoSpotBalanceMessage[]>>(message);
                SpotBalances(t.Result);
            }
            else if (channel.SequenceEqual(GateIoConsts.SpotPriceOrdersChannelNameBytes))
            {
                _restartInitializeRequested = _isInitializing;
                // Price-order frames carry one object in result, unlike the other channels, which
                // carry arrays.
                GateIoSocketMessage<GateIoSpotTriggerOrderMessage> t = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<GateIoSocketMessage<GateIoSpotTriggerOrderMessage>>(message);
                Trigger(t.Result);
            }
        }
        catch (Exception ex)
        {
            // Any parse or handler failure is logged with the full frame text and swallowed, so
            // one bad frame does not stop the socket loop.
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(message), ex);
        }
    }

    private void SpotOrders(GateIoSpotOrderMessage[]? args)
    {
        // A frame with no result array changes nothing.
        if (args == null) { return; }
        foreach (var item in args)
        {
            ProcessOrder(item);
        }
    }

    /// <summary>
    /// Converts one order update, appends it to the account, then flushes any trades SpotUserTrades
    /// held back for the same exchange order ID, so the account sees the order before its fills.
    /// </summary>
    private void ProcessOrder(GateIoSpotOrderMessage item)
    {
        try
        {
            Order o = item.ToOrder(Exchange);
            // A null conversion result means the update is not applied.
            if (o == null)
            {
                return;
            }
            Owner.Account.Append(o);
            if (_currentOrderTrades.TryRemove(o.ExchangeOrderID, out List<Trade>? l) && l != null)
            {
                foreach (var trade in l)
                {
                    Owner.Account.Append(trade, o.ExchangeOrderID, o.ClientID);
                }
            }

            // The whole account is sent to the trading system under a new message ID after each
            // applied update.
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
        }
        catch (NotSupportedException)
        {
        }
    }

    /// <summary>
    /// Handles a triggered-order update like ProcessOrder, after first restoring the client ID that
    /// was stored under the trigger ID in _listIds.
    /// </summary>
    private void Trigger(GateIoSpotTriggerOrderMessage mes)
    {
        Order? o;
        List<Trade>? l;
        try
        {
            // _listIds is guarded by this semaphore; the entry is removed once used, so each
            // stored client ID is applied to a single update.
            _listIdSemaphoreSlim.Wait();
            try
            {
                if (_listIds.TryGetValue(mes.Id, out string? value))
                {
                    mes.ClientID = value;
                    _ = _listIds.Remove(mes.Id);
                }
            }
            finally
            {
                _ = _listIdSemaphoreSlim.Release();
            }

            o = mes.ToOrder(Exchange);
            if (o == null)
            {
                return;
            }
            Owner.Account.Append(o);
            if (_currentOrderTrades.TryRemove(o.ExchangeOrderID, out l) && l != null)
            {
                foreach (var trade in l)
                {
                    Owner.Account.Append(trade, o.ExchangeOrderID, o.ClientID);
                }
            }
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
        }
        catch (NotSupportedException)
        {
        }
    }

    /// <summary>
    /// Converts every balance entry with ParseAsset and appends them in one call. A null array
    /// makes Select throw ArgumentNullException, which ParseMessage catches and logs.
    /// </summary>
    private void SpotBalances(GateIoSpotBalanceMessage[]? items)
    {
        Owner.Account.Append(items.Select(ParseAsset));
    }

    /// <summary>
    /// Applies each fill at once, or holds it back while its order is still unknown to the account
    /// as filled. A trade for a resting limit order with ExecutedQuantity 0 is stored in
    /// _currentOrderTrades and appended later by ProcessOrder or Trigger.
    /// </summary>
    private void SpotUserTrades(GateIoSpotUserTradeMessage[]? item)
    {
        if (item == null) return;
        foreach (var mes in item)
        {
            try
            {
                Trade? o = mes.ToTrade(Exchange, SymbolType);
                if (o == null) { continue; }

                Order? order = Owner.Account.GetOrder(mes.OrderId);
                // Falls back to matching on exchange ID or client ID, because a trade can name the
                // client ID instead of the order ID.
                order ??= Owner.Account.GetOrders().Find(t => (t.ExchangeOrderID == mes.OrderId) || (t.ClientID == mes.Text));
                // Only non-market orders that are not filled and have no executed quantity yet
                // have their trades buffered; a second fill after the order already shows
                // execution goes straight to the account.
                if (order != null && order.Status != OrderStatus.Filled && order.ExecutedQuantity == 0 && order.Type != OrderType.Market)
                {
                    // The first buffered trade for an order creates its list, and later ones are
                    // added to it.
                    if (_currentOrderTrades.TryGetValue(order.ExchangeOrderID, out List<Trade>? l))
                    {
                        l.Add(o);
                    }
                    else
                    {
                        _ = _currentOrderTrades.TryAdd(order.ExchangeOrderID, [o]);
                    }
                }
                else
                {
                    // No buffering case applies, so the trade is appended under the message's
                    // order ID and text and the account is sent at once.
                    Owner.Account.Append(o, mes.OrderId, mes.Text);
                    ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
                }
            }
            catch (NotSupportedException)
            {
                continue;
            }
        }
    }

    /// <summary>
    /// Ignored while this connection is connecting or disconnecting, or when it has no current
    /// socket; otherwise the status is taken from _currentSocket, not from the sender.
    /// </summary>
    private void WebSocketStateChanged(object? sender, EventArgs e)
    {
        if (this.Status is ConnectionStatus.Connecting or ConnectionStatus.Disconnecting) { return; }
        if (this._currentSocket == null) { return; }
        LastConnectionIssue = (sender as ExchangeWebSocket)?.LastConnectionIssue;
        Status = this._currentSocket.Status; //Последнее необходимо во избежении активации Disconnection
    }

    /// <summary>
    /// Keeps the most recent issue of a socket that is opening so it is visible before the socket
    /// reports a new state.
    /// </summary>
    private void Socket_Opening(ExchangeWebSocket socket) => LastConnectionIssue = socket.LastConnectionIssue;

    private void Socket_StateChanged(object? sender, EventArgs e)
    {
        if (sender is not ExchangeWebSocket s) return;
        if (s.Status == ConnectionStatus.Connected)
        {
            // On each connect the confirmation timer is set to fire once after 20 seconds, with no
            // repeat period.
            _socketStatus?.ConfirmationTimer?.Change(TimeSpan.FromSeconds(20), Timeout.InfiniteTimeSpan);
        }
        else
        {
            // Drops that are not part of this connection's own connect or disconnect pass their
            // status up, clear the socket's per-connection state and record the reason.
            if (this.Status is ConnectionStatus.Connecting or ConnectionStatus.Disconnecting) { return; }
            Status = s.Status; //отправляем уведомление раньше чем статус результата на вебсокете, что бы отменить потоки ожидающие по сокетам
            _socketStatus?.ResetSocketState();
            LastConnectionIssue = s.LastConnectionIssue;
        }
    }

}
