/*
 * Holds a listen key with its owning accounts and renews it through the first owner at most once
 * per 30-minute period. KeepAliveAsync is meant to be polled: it pings only when the period has
 * passed and that owner is active. It records the refresh time only on success, so a failed ping
 * is retried on the next call. Expired passes a replacement key to OnExpired subscribers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster
{
    internal sealed class AsterListenKeyEntity : IListenKey
    {
        public AsterListenKeyEntity(IAuthorizable owner, string key)
        {
            RefreshPeriod = TimeSpan.FromMinutes(30);
            // KeepAliveAsync always uses index 0, so this list must not be emptied.
            Owners = [owner];
            Key = key;
            LastRefreshedAt = DateTime.UtcNow;
        }


        public event IListenKey.ExpiredHandler OnExpired;
        public ListenKeyState State { get; set; }
        public string Key { get; }
        public List<IAuthorizable> Owners { get; init; }
        private DateTime LastRefreshedAt { get; set; }
        private TimeSpan? RefreshPeriod { get; }


        public void Expired(IListenKey newListenKey)
        {
            OnExpired?.Invoke(this, newListenKey);
        }

        public async Task<bool> KeepAliveAsync()
        {
            if (RefreshPeriod is null)
            {
                // Listen key doesn't expire
                return false;
            }

            if (Owners[0].IsActive is false)
            {
                // Long-lived Client Listen key, can't refresh it
                return false;
            }

            // Example: last refreshed at T, a call at T+20 min returns false without pinging, and
            // a call at T+31 min pings.
            if (LastRefreshedAt.AddMilliseconds(RefreshPeriod.Value.TotalMilliseconds) >= DateTime.UtcNow)
            {
                // too early to make another refresh
                return false;
            }

            bool result = await Owners[0].PingListenKeyAsync(Key).ConfigureAwait(false);
            if (result)
            {
                LastRefreshedAt = DateTime.UtcNow;
            }
            return result;
        }
    }
}
