/*
 * Keeps the user's exchange connections as a lock-guarded set, a dictionary whose byte values are
 * unused, and finds a connection by ID with a linear scan. Adding, modifying and removing raise
 * OnCollectionChanged after the lock is released. Removing the last connection re-enables spot,
 * futures and user market data on that connection's exchange. Bulk connect, disconnect and dispose
 * run on every connection at once, while GetStatus and GetDefaultName summarise or search the
 * current set.
 */
using System.Globalization;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges;

internal sealed class ExchangeConnectionStorage : IExchangeUserConnectionStorage
{
    private readonly Lock _lock;
    private readonly Dictionary<IExchangeUserConnection, byte> _list;

    /// <summary>
    /// Scans all connections under the lock and returns the first whose ID matches, or null when
    /// none does.
    /// </summary>
    public IExchangeUserConnection? this[Guid exchangeId]
    {
        get
        {
            using (_lock.EnterScope())
            {
                foreach (var (key, _) in _list)
                    if (key.ID == exchangeId)
                        return key;
            }

            return null;
        }
    }

    public event EventHandler<UserConnectionsUpdatedEventArgs>? OnCollectionChanged;

    public bool HasActiveConnections
    {
        get
        {
            foreach (var exchangeConnection in this)
                if (exchangeConnection.Status != ExchangeStatus.Disconnected)
                    return true;

            return false;
        }
    }

    public bool HasConnections =>  _list.Count > 0;

    public ExchangeConnectionStorage()
    {
        _lock = new Lock();
        _list = [];
    }
    
    #region Collections
    
    public Guid Add(IExchangeUserConnection connection)
    {
        // The ID check and the insert take the lock separately, and the event fires only when the
        // ID was new; the ID is returned in either case.
        if (this[connection.ID] == null)
        {
            using (_lock.EnterScope())
            {
                _list.TryAdd(connection, 0);
            }

            OnCollectionChanged?.Invoke(this, new UserConnectionsUpdatedEventArgs(CollectionChangesType.Added, connection));
        }
        return connection.ID;
    }

    public void OnModify(IExchangeUserConnection connection)
    {
        OnCollectionChanged?.Invoke(this, new UserConnectionsUpdatedEventArgs(CollectionChangesType.Modified, connection));
    }

    public bool Remove(Guid id)
    {
        var c = this[id];
        if (c != null)
        {
            // сначала вырубим
            c.DisposeAsync().ConfigureAwait(false);

            using (_lock.EnterScope())
            {
                _list.Remove(c, out _);
            }
            
            // Once the set is empty, the exchange of the removed connection goes back to having
            // spot, futures and market data all enabled.
            if (_list.Count == 0)
            {
                var e = TradingCore.ExchangeStorage[c.Type]; 
                e.IsConnectSpot        = true;
                e.IsConnectFutures     = true;
                e.MarketDataProvider.IsUserEnabled = true;
            }

            OnCollectionChanged?.Invoke(this, new UserConnectionsUpdatedEventArgs(CollectionChangesType.Removed, c));
            return true;
        }
        return false;
    }

    #endregion

    #region Action

    public async Task<bool> ConnectAsync()
    {
        // All connects run concurrently, and the result is true only when every connection reports
        // success; an empty set gives true.
        var results = await Task.WhenAll(_list.Select(x => x.Key.ConnectAsync())).ConfigureAwait(false);
        return results.Aggregate(true, (current, item) => current & item);
    }

    public Task DisconnectAsync()
    {
        return Task.WhenAll(_list.Select(x => x.Key.DisconnectAsync()));
    }

    public async ValueTask DisposeAsync()
    {
        await Task.WhenAll(_list.Select(x => x.Key.DisposeAsync().AsTask())).ConfigureAwait(false);
    }

    #endregion

    #region Enumeration

    public IEnumerator<IExchangeUserConnection> GetEnumerator() => _list.Keys.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public string GetDefaultName(string defaultName)
    {
        if (!Contain(defaultName)) return defaultName;
        // Appends the first free numeric suffix: with "Main" and "Main_1" taken, "Main_2" is
        // returned, and an unused name comes back unchanged.
        var i = 1;

        while (Contain(string.Create(CultureInfo.InvariantCulture, $"{defaultName}_{i}")))
            i++;
        return string.Create(CultureInfo.InvariantCulture, $"{defaultName}_{i}");
    }

    public ExchangeStatus GetStatus()
    {
        var set = new HashSet<ExchangeStatus>();
        foreach (var exchangeConnection in this)
        {
            set.Add(exchangeConnection.Status);
        }

        // No connections count as Disconnected, a single shared status is returned as it is, and
        // any mix of statuses reads as InProgress.
        return set.Count switch
        {
            0    => ExchangeStatus.Disconnected,
            1    => set.First(),
            _    => ExchangeStatus.InProgress
        };
    }

    public void Clear()
    {
        _list.Clear();
    }


    private bool Contain(string nameToCheck)
    {
        // Titles are compared ordinally, so names that differ only in case count as different.
        foreach (var exchangeConnection in this)
            if (exchangeConnection.Settings.Title.Equals(nameToCheck, StringComparison.Ordinal))
                return true;

        return false;
    }
    
    #endregion
}
