/*
 * Keeps per-subscription-type counts for one shared exchange socket, so several consumers can
 * share it. IsSubscribed and IsUnsubscribed update the counts under a lock and report,
 * respectively, whether the type was already counted and whether its count has just reached zero.
 * Subscribe and Unsubscribe pass requests to the socket and do nothing when no socket exists.
 * Connect builds the socket through the base class, attaches login and periodic-subscription
 * arguments, hands over the initial subscriptions, hooks the message handler and starts connecting
 * without awaiting it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges;

internal sealed class CombinedWebSocketWrapper : BaseWebSocketWrapper
{
    private readonly Func<Task<string>>? _getLoginRequest;
    private readonly Lock _lock = new();
    /// <summary>
    /// Maps each subscription type to its subscriber count; entries are added at 1 and removed when
    /// they fall to zero.
    /// </summary>
    private readonly Dictionary<SubscriptionType, int> _subscribers = [];
    private readonly PeriodicSocketSubscriptionArgs? _periodicSubscription;
    private readonly int _ownerHash;

    public CombinedWebSocketWrapper(int ownerHash, Func<Task<string>>? getLoginRequest = null,
        PeriodicSocketSubscriptionArgs? periodicSubscription = null)
    {
        _ownerHash = ownerHash;
        _getLoginRequest = getLoginRequest;
        _periodicSubscription = periodicSubscription;
    }

    public int OwnerHash => _ownerHash;

    public bool HasSubscription
    {
        get
        {
            using var scope = _lock.EnterScope();
            return _subscribers.Count > 0;
        }
    }

    internal bool Contains(SubscriptionType subscriptionType)
    {
        using var scope = _lock.EnterScope();
        return _subscribers.ContainsKey(subscriptionType);
    }

    /// <summary>
    /// The first call for a type adds it with count 1 and returns false; a second call raises the
    /// count to 2 and returns true.
    /// </summary>
    internal bool IsSubscribed(SubscriptionType subscriptionType)
    {
        using var scope = _lock.EnterScope();
        if (_subscribers.TryGetValue(subscriptionType, out int count))
        {
            _subscribers[subscriptionType] = ++count;
            return true;
        }

        _subscribers.Add(subscriptionType, 1);
        return false;
    }

    /// <summary>
    /// With a count of 2 it drops to 1 and returns false; the next call drops it to 0, removes the
    /// entry and returns true. An unknown type returns false and changes nothing.
    /// </summary>
    internal bool IsUnsubscribed(SubscriptionType subscriptionType)
    {
        using var scope = _lock.EnterScope();
        if (!_subscribers.TryGetValue(subscriptionType, out int count)) return false;

        _subscribers[subscriptionType] = --count;

        if (count != 0) return false;

        _subscribers.Remove(subscriptionType);
        return true;
    }

    internal void Unsubscribe(ISocketRequest? unsubscribeRequest) =>
        WebSocket?.Unsubscribe(unsubscribeRequest);

    internal void Unsubscribe(IEnumerable<ISocketRequest> unsubscribeRequests)
    {
        foreach (var request in unsubscribeRequests)
            Unsubscribe(request);
    }

    internal void Subscribe(ISocketRequest? subscribeRequest) =>
        WebSocket?.Subscribe(subscribeRequest);

    internal void Subscribe(IEnumerable<ISocketRequest> subscribeRequests)
    {
        foreach (var request in subscribeRequests)
            Subscribe(request);
    }

    internal void Connect(string endPoint, IEnumerable<ISocketRequest> subscriptionRequests,
        ExchangeProxy proxy, ExchangeWebSocket.OnMessageReceivedEventHandler action, int sendDelayMs = 0,
        IDictionary<string, string>? headers = null) =>
        Connect([endPoint], subscriptionRequests, proxy, action, sendDelayMs, headers);

    /// <summary>
    /// endPoints[0] becomes the initial URL, so an empty list throws on indexing and the exception
    /// is logged by the catch below.
    /// </summary>
    internal void Connect(List<string> endPoints, IEnumerable<ISocketRequest> subscriptionRequests,
        ExchangeProxy proxy, ExchangeWebSocket.OnMessageReceivedEventHandler action, int sendDelayMs = 0,
        IDictionary<string, string>? headers = null)
    {
        try
        {
            InitializeWebsocket(null, proxy, endPoints[0], sendDelayMs, headers);
            if (WebSocket is null) return;

            WebSocket.AttachSubscriptionArgs(_getLoginRequest, _periodicSubscription);
            // The subscription requests are passed to the socket before the connection is started.
            Subscribe(subscriptionRequests);
            // Stored so DisconnectWebsocketAsync can detach this same delegate.
            MessageReceivedAction = action;
            WebSocket.OnMessageReceived += action;
            // Not awaited; connection failures are logged inside ConnectWebsocketAsync.
            _ = ConnectWebsocketAsync(endPoints);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
        }
    }

    internal void Disconnect()
    {
        // Not awaited; errors are logged inside DisconnectWebsocketAsync.
        _ = DisconnectWebsocketAsync();
    }

    internal bool ReSubscribe(ISocketRequest unsubscriptionRequest, ISocketRequest subscriptionRequest)
    {
        try
        {
            using var scope = _lock.EnterScope();
            // With no counted subscribers or no socket, the counts are cleared and no request is
            // sent.
            if (_subscribers.Count is 0 || WebSocket == null)
            {
                _subscribers.Clear();
                return false;
            }

            // Both requests are sent while holding _lock, so the counts cannot change between the
            // unsubscribe and the subscribe.
            WebSocket.Unsubscribe(unsubscriptionRequest);
            WebSocket.Subscribe(subscriptionRequest);
            return true;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
            return false;
        }
    }
}
