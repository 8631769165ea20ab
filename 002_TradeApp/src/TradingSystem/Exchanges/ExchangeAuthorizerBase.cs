/*
 * Caches one listen key per authorizable connection for one exchange type, and asks the exchange
 * through the subclass's ExchangeAuthorizeAsync only when the cache has no key for that
 * connection. Subclasses supply the exchange type and the Init and Detach hooks. Init runs when a
 * key is first stored, and Detach runs when a connection's key is removed. A key keeps a list of
 * owners. Refreshing an expired key drops every owner from the cache, reauthorizes through the
 * first owner and maps all owners to the new key.
 */
using System.Collections.Concurrent;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges;

internal abstract class ExchangeAuthorizerBase : IExchangeAuthorizer
{
    public ConcurrentDictionary<IAuthorizable, IListenKey> ListenKeys { get; }

    protected abstract ExchangeType Type { get; }
    protected IExchange Exchange => TradingCore.ExchangeStorage[Type];

    protected ExchangeAuthorizerBase() => ListenKeys = [];

    #region CallExchange

    protected abstract Task<IListenKey?> ExchangeAuthorizeAsync(IAuthorizable authorizableConnection);

    #endregion

    #region IExchangeAuthorizer

    public async Task<IListenKey?> AuthorizeAsync(IAuthorizable authorizableConnection)
    {
        // Returning the cached key means the exchange is called at most once per connection until
        // that connection's entry is removed.
        if (ListenKeys.TryGetValue(authorizableConnection, out var v))
        {
            ProgramCore.LogManager.Logging(AppNotification.ConnectionAlreadyAuthorized, authorizableConnection, Type);
            return v;
        }

        var listenKey = await ExchangeAuthorizeAsync(authorizableConnection).ConfigureAwait(false);
        // A failed authorization caches nothing, so a later call tries the exchange again.
        if (listenKey is null)
            return null;
        
        ListenKeys[authorizableConnection] = listenKey;
        // Init runs only for newly obtained keys, never for cache hits.
        Init(listenKey);
        return listenKey;
    }

    public IListenKey GetListenKey(IAuthorizable authorizableConnection)
    {
        if (!ListenKeys.ContainsKey(authorizableConnection))
            ProgramCore.LogManager.Logging(AppNotification.ConnectionNotAuthorized, authorizableConnection, Type);

        // The log entry does not stop the lookup: a connection that is not cached still makes the
        // indexer throw KeyNotFoundException.
        return ListenKeys[authorizableConnection];
    }

    public void RemoveListenKey(IAuthorizable authorizableConnection)
    {
        if (!ListenKeys.ContainsKey(authorizableConnection))
        {
            ProgramCore.LogManager.Logging(AppNotification.ConnectionNotAuthorized, authorizableConnection, Type);
            return;
        }

        // TryRemove can still fail if another thread removed the entry after the check, and in
        // that case Detach is skipped.
        if (!ListenKeys.TryRemove(authorizableConnection, out var listenKey))
            return;
        
        Detach(listenKey);
        listenKey.Owners.Remove(authorizableConnection);
    }

    /// <summary>
    /// refresh expired <see cref="IListenKey"/> and transfer it to its owners
    /// </summary>
    /// <param name="expiredKey">expired listenKey</param>
    /// <returns><see cref="IListenKey"/>, if the new key was obtained on the exchange, or NULL if it was not</returns>
    public async Task<IListenKey?> RefreshExpiredAsync(IListenKey expiredKey)
    {
        var owners = expiredKey.Owners;
        // Owners are evicted first so that AuthorizeAsync below misses the cache and asks the
        // exchange instead of returning the expired key; owners[0] requires at least one owner.
        foreach (var authorizableConnection in owners)
            ListenKeys.TryRemove(authorizableConnection, out _);
        
        var newListenKey = await AuthorizeAsync(owners[0]).ConfigureAwait(false);
        
        if (newListenKey != null)
        {
            newListenKey.Owners.AddRange(owners);
            
            foreach (var authorizableConnection in owners)
                ListenKeys.TryAdd(authorizableConnection, newListenKey);
        }

        return newListenKey;
    }

    #endregion
    
    protected abstract void Init(IListenKey listenKey);
    protected abstract void Detach(IListenKey listenKey);
}
