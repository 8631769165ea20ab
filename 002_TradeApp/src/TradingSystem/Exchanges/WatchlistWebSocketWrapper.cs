/*
 * Wraps a watchlist websocket and keeps a reference count per symbol hash, so several users of one
 * symbol share a single exchange subscription. Callers ask IsSubscribed or IsUnsubscribed whether
 * a request must actually be sent, then call Subscribe or Unsubscribe, which pass the request to
 * the socket. Connect seeds the counts for the initial symbols, queues their requests and starts
 * the connection. All counter access goes through one lock.
 */
using TradeApp.Core;
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Exchanges;

internal sealed class WatchlistWebSocketWrapper(Func<Task<string>>? getLoginRequest = null, PeriodicSocketSubscriptionArgs? periodicSubscription = null) : BaseWebSocketWrapper
{
    private readonly Lock _lock = new();
    private readonly Dictionary<int, int> _usageCounterPerSymbol = new();

    private readonly Func<Task<string>>? _getLoginRequest = getLoginRequest;
    private readonly PeriodicSocketSubscriptionArgs? _periodicSubscription = periodicSubscription;

    internal int SubscriptionsCount
    {
        get
        {
            using var _ = _lock.EnterScope();
            return _usageCounterPerSymbol.Count;
        }
    }

    internal bool Contains(int symbolHash)
    {
        using var _ = _lock.EnterScope();
        return _usageCounterPerSymbol.ContainsKey(symbolHash);
    }

    /// <summary>
    /// Returns a copy of the keys, so callers can iterate while the counts change.
    /// </summary>
    internal List<int> GetSubscriptionSymbolHash()
    {
        using var _ = _lock.EnterScope();
        return [.._usageCounterPerSymbol.Keys];
    }

    /// <summary>
    /// Increments the count and returns true if the hash was already present; otherwise adds it
    /// with count 1 and returns false, meaning the caller must send the subscription. For example,
    /// two calls for hash 7 return false, then true.
    /// </summary>
    internal bool IsSubscribed(int symbolHash)
    {
        using var _ = _lock.EnterScope();
        if (_usageCounterPerSymbol.ContainsKey(symbolHash))
        {
            _usageCounterPerSymbol[symbolHash] += 1;
            return true;
        }

        _usageCounterPerSymbol.Add(symbolHash, 1);
        return false;
    }

    internal void Subscribe(ISocketRequest subscribeRequest)
    {
        WebSocket?.Subscribe(subscribeRequest);
    }

    internal void Subscribe(IEnumerable<ISocketRequest> subscribeRequests)
    {
        foreach (var subscribeRequest in subscribeRequests)
        {
            Subscribe(subscribeRequest);
        }
    }

    /// <summary>
    /// Mirror of IsSubscribed: returns true only when the count falls to zero and the hash is
    /// removed, and an unknown hash gives false. Starting from count 2, the first call gives false
    /// and the second gives true.
    /// </summary>
    internal bool IsUnsubscribed(int symbolHash)
    {
        using var _ = _lock.EnterScope();

        if (!_usageCounterPerSymbol.ContainsKey(symbolHash))
        {
            return false;
        }

        _usageCounterPerSymbol[symbolHash] -= 1;
        if (_usageCounterPerSymbol[symbolHash] == 0)
        {
            _usageCounterPerSymbol.Remove(symbolHash);
            return true;
        }

        return false;
    }

    internal void Unsubscribe(ISocketRequest unsubscribeRequest)
    {
        WebSocket?.Unsubscribe(unsubscribeRequest);
    }

    internal void Connect(string endPoint, IEnumerable<ISocketRequest> subscriptionRequests,
        IEnumerable<int> symbolsHashes, ExchangeProxy proxy, ExchangeWebSocket.OnMessageReceivedEventHandler action,
        int sendDelayMs = 0, IDictionary<string, string>? headers = null)
    {
        Connect([endPoint], subscriptionRequests, symbolsHashes, proxy, action, sendDelayMs, headers);
    }

    internal void Connect(List<string> endPoints, IEnumerable<ISocketRequest> subscriptionRequests,
        IEnumerable<int> symbolsHashes, ExchangeProxy proxy, ExchangeWebSocket.OnMessageReceivedEventHandler action,
        int sendDelayMs = 0, IDictionary<string, string>? headers = null)
    {
        try
        {
            // Only the first endpoint initializes the socket, and an empty list throws and is
            // logged by the catch below. The whole list is later passed to ConnectWebsocketAsync.
            base.InitializeWebsocket(null, proxy, endPoints[0], sendDelayMs, headers);

            if (WebSocket == null)
                return;

            WebSocket.AttachSubscriptionArgs(_getLoginRequest, _periodicSubscription);

            // Every listed hash is counted, so a duplicate hash raises that symbol's count to 2.
            foreach (var hash in symbolsHashes)
            {
                IsSubscribed(hash);
            }

            Subscribe(subscriptionRequests);

            MessageReceivedAction = action;
            WebSocket!.OnMessageReceived += action;
            ConnectWebsocketAsync(endPoints);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(Models.Notification.AppNotification.UnhandledException, exception);
        }
    }

    internal void Disconnect()
    {
        DisconnectWebsocketAsync();
    }
}
