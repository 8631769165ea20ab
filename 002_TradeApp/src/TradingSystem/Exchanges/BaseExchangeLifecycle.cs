/*
 * Keeps an exchange's listen keys and REST endpoints alive in the background for as long as the
 * object lives. The constructor starts a long-running loop that wakes every LifeCycleInterval and
 * starts two rounds: keep-alive calls for valid listen keys, and pings for attached REST
 * providers. Either round is restarted only after its previous run has completed. Attach and
 * Detach edit two dictionaries, each guarded by its own lock. The rounds copy or read those
 * dictionaries under the same locks. Dispose cancels the loop, then calls the SubDispose hook for
 * subclasses.
 */
using System.Collections.Immutable;

using Braroro.Enums;

using TradeApp.TradingSystem.Interfaces;

using TradeApp.TradingSystem.Interfaces.Data;

using TradeApp.Core;

using TradeApp.Models.Notification;

namespace TradeApp.TradingSystem.Exchanges;

internal abstract class BaseExchangeLifecycle : IDisposable
{
    private readonly Lock __Locker_listenKeys;
    private readonly Lock __Locker_restProviders;
    /// <summary>
    /// Listen keys indexed by their Key string, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, IListenKey> __base_listenKeys;
    /// <summary>
    /// Maps each REST provider to the UTC time of its last successful ping; DateTime.MinValue means
    /// no success since it was attached.
    /// </summary>
    private readonly Dictionary<IRestProvider, DateTime> __base_restProviders;
    private readonly CancellationTokenSource __base_cts;
    private bool __base_disposed;

    /// <summary>
    /// How long the background loop waits between ticks; set it before or during the run, because
    /// each delay reads it afresh.
    /// </summary>
    private TimeSpan __lifeCycleInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// A provider with no successful ping for longer than this counts as lost and is marked rotten
    /// on its next failed ping.
    /// </summary>
    private TimeSpan __PingableAliveInterval = TimeSpan.FromSeconds(120);

    private IExchange __innerExchange;

    protected IExchange Owner
    {
        get => this.__innerExchange;

        private set => this.__innerExchange = value;
    }
    
    public TimeSpan LifeCycleInterval
    {
        get => this.__lifeCycleInterval;
        set => __lifeCycleInterval = value;
    }
    
    public TimeSpan PingableAliveInterval
    {
        get => this.__PingableAliveInterval;
        set => __PingableAliveInterval = value;
    }

    protected BaseExchangeLifecycle(IExchange owner)
    {
        this.__Locker_listenKeys = new();
        this.__Locker_restProviders = new();

        this.__base_listenKeys = new(StringComparer.Ordinal);
        this.__base_restProviders = new();

        this.Owner = owner;
        this.__base_cts = new();
        // The loop is fire-and-forget; it runs on a dedicated long-running thread and stops only
        // through the token cancelled in Dispose.
        _ = Task.Factory.StartNew(() => this.__base_lifeCycle(this.__base_cts), this.__base_cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        ProgramCore.LogManager.Logging(AppNotification.LifecycleLaunched, owner.Title);
    }

    /// <summary>
    /// Returns null when no listen key is stored under the given key.
    /// </summary>
    public IListenKey? this[string key]
    {
        get
        {
            if (!this.__base_listenKeys.TryGetValue(key, out var result))
                return default;

            return result;
        }
    }

    public void Attach(IListenKey key)
    {
        // A key whose Key is already present is ignored, so the first attached instance stays in
        // place.
        if (this.__base_disposed || this.__base_listenKeys.ContainsKey(key.Key))
            return;

        using (this.__Locker_listenKeys.EnterScope())
            this.__base_listenKeys.TryAdd(key.Key, key);

        ProgramCore.LogManager.Logging(AppNotification.LifecycleAttachListenKey, new object[] { key.Key, Owner.Title });
    }

    public void Detach(IListenKey key)
    {
        // The key is removed only when it has exactly one owner; with zero or several owners it
        // stays attached.
        if (key.Owners.Count != 1)
            return;

        using (this.__Locker_listenKeys.EnterScope())
            this.__base_listenKeys.Remove(key.Key);

        ProgramCore.LogManager.Logging(AppNotification.LifecycleDetachListenKey, new object[] { key.Key, Owner.Title });
    }

    public void Attach(IRestProvider client)
    {
        if (this.__base_disposed)
            return;

        using (this.__Locker_restProviders.EnterScope())
        {
            if (this.__base_restProviders.ContainsKey(client))
            {
                // Re-attaching resets the last-success time to MinValue, so the provider's next
                // failed ping counts as past the alive window.
                this.__base_restProviders[client] = DateTime.MinValue;
            }
            else
                this.__base_restProviders.TryAdd(client, DateTime.MinValue);
        }
    }

    public void Detach(IRestProvider client)
    {
        using (this.__Locker_restProviders.EnterScope())
            this.__base_restProviders.Remove(client);
    }

    public void Dispose()
    {
        if (this.__base_disposed)
            return;

        this.__base_disposed = true;

        ProgramCore.LogManager.Logging(AppNotification.LifecycleDisposing, Owner.Title);

        // Cancelling first makes the loop's pending Task.Delay throw, which ends the loop.
        this.__base_cts.Cancel();
        this.__base_cts.Dispose();

        // Subclasses release their own resources here, after the background loop has been told to
        // stop.
        this.SubDispose();

        ProgramCore.LogManager.Logging(AppNotification.LifecycleDisposed, Owner.Title);
    }

    public void RefreshExpiredListenKey(string key)
    {
        ProgramCore.LogManager.Logging(AppNotification.ExpiredKeyRecreating, new object[] { key, Owner.Title });

        if (!this.__base_listenKeys.TryGetValue(key, out var listenKey))
        {
            ProgramCore.LogManager.Logging(AppNotification.ExpiredKeyMissing, new object[] { key, Owner.Title });
            return;
        }
        
        // Disconnect and connect are awaited synchronously, in that order, before each owner's
        // listen key is fetched again.
        this.Owner.UserConnections.DisconnectAsync().Wait();
        this.Owner.UserConnections.ConnectAsync().Wait();

        var owners = listenKey.Owners;

        foreach (var owner in owners)
        {
            // Logs the stored key with the key the Authorizer returns for each owner; the
            // dictionary entry itself is not replaced.
            ProgramCore.LogManager.Logging(AppNotification.ExpiredKeyRecreated, new object[] { listenKey, Owner.Authorizer.GetListenKey(owner), Owner.Title });
        }
    }

    protected virtual void SubDispose() { }

    private async void __base_lifeCycle(CancellationTokenSource cancellation)
    {
        Task? taskLifeCycleKeys = null;
        Task? taskLifeCycleCheckPingable = null;
        var token = cancellation.Token;

        while (!token.IsCancellationRequested)
        {
            try
            {
                // A round still running from an earlier tick is left alone, so slow keep-alives
                // never overlap.
                if (taskLifeCycleKeys is null || taskLifeCycleKeys.IsCompleted)
                    taskLifeCycleKeys = this.__baseLifeCycle_keys();

                if (taskLifeCycleCheckPingable is null || taskLifeCycleCheckPingable.IsCompleted)
                    taskLifeCycleCheckPingable = this.__baseLifeCycle_pingable();

                await Task.Delay(this.LifeCycleInterval, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        // The loop disposes the token source when it exits, because Dispose has already cancelled
        // it.
        cancellation?.Dispose();
    }

    private async Task __baseLifeCycle_keys()
    {
        var tasks = new List<Task>();

        using (this.__Locker_listenKeys.EnterScope())
        {
            var values = this.__base_listenKeys.Values;

            foreach (var value in values)
            {
                // Only keys in the Valid state are kept alive; Expired keys and any other state
                // are skipped.
                switch (value.State)
                {
                    case ListenKeyState.Valid:
                        tasks.Add(value.KeepAliveAsync());
                        continue;

                    case ListenKeyState.Expired:   
                    default:
                        continue;
                }
            }
        }
        
        // The lock has been released by this point. The keep-alive calls finish outside it, so
        // Attach and Detach are not blocked while they run.
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    private async Task __baseLifeCycle_pingable()
    {
        try
        {
            ImmutableList<IRestProvider> keys;

            // The provider set is copied under the lock, and the pings then run on the copy
            // without holding the lock.
            using (this.__Locker_restProviders.EnterScope())
            {
                if (this.__base_restProviders.Count == 0)
                    return;

                var newKeys = new IRestProvider[this.__base_restProviders.Count];

                this.__base_restProviders.Keys.CopyTo(newKeys, 0);

                keys = ImmutableList.Create(newKeys);
            }

            var tasks = new Task[keys.Count];

            for (int i = 0; i < keys.Count; i++)
            {
                tasks[i] = this.__lifeCycle_pinging(keys[i]);
            }

            // An exception in this round ends it without reaching the loop, and the next tick
            // starts a new round.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            
        }
    }

    private async Task __lifeCycle_pinging(IRestProvider client)
    {
        try
        {
            var banned = client.BannedUntil;

            //if banned - skip check
            if (banned != null && banned > DateTime.UtcNow)
                return;

            // isLoggable is the inverse of IsRotten: a healthy endpoint is pinged with logging and
            // a rotten one without, so the flag's effect lives in PingAsync.
            var responseMs = await client.PingAsync(isLoggable: !client.IsRotten).ConfigureAwait(false);

            // Takes the same lock as Attach and Detach before it reads and writes the provider's
            // state.
            lock (this.__Locker_restProviders)
            {
                // The provider may have been detached while the ping ran; if it was, its result is
                // discarded.
                if (!this.__base_restProviders.TryGetValue(client, out var prevState))
                    return;

                // BannedUntil is read again because the ping may have set a ban; a banned provider
                // never raises the critical state.
                banned = client.BannedUntil;

                // Example: last success 10:00:00, interval 120 s, now 10:02:05. Then 10:02:00 <
                // 10:02:05, so needCritical is true.
                var needCritical = banned == null && prevState.AddMilliseconds(this.PingableAliveInterval.TotalMilliseconds) < DateTime.UtcNow;

                //success
                if (responseMs is not null)
                {
                    this.__base_restProviders[client] = DateTime.UtcNow;

                    client.IsRotten = false;

                    // Reports recovery only when the gap since the last success had exceeded the
                    // alive interval.
                    if (needCritical)
                        ProgramCore.LogManager.CriticalErrorResolved(AppNotification.PingableNoConnection);
                }
                else if (needCritical && !client.IsRotten)
                {
                    // The IsRotten check makes sure the lost-connection notice is logged once per
                    // outage and not on every failed tick.
                    client.IsRotten = true;

                    ProgramCore.LogManager.Logging(AppNotification.PingableNoConnection, client.BaseURL);
                }
            }
        }
        catch (Exception ex)
        {

        }
    }
}
