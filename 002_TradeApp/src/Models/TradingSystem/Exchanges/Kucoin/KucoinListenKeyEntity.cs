/*
 * Holds a listen key for its owners and keeps it alive: KeepAliveAsync pings through the first
 * owner at most once per 30-minute interval, and Expired passes a replacement key to OnExpired
 * subscribers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin
{
    internal sealed class KucoinListenKeyEntity : IListenKey
    {
        private readonly TimeSpan? keyKeepAliveTime = TimeSpan.FromMinutes(30);

        #region EVENTS

        public event IListenKey.ExpiredHandler OnExpired;

        #endregion

        #region PROPS

        public ListenKeyState State { get; set; }

        public string Key { get; }

        public List<IAuthorizable> Owners { get; init; }

        private DateTime LastKeepAliveTime { get; set; }

        private TimeSpan? KeyKeepAliveTime => keyKeepAliveTime;

        #endregion

        public KucoinListenKeyEntity(IAuthorizable owner, string key)
        {
            Owners = new(5)
            {
                owner
            };

            Key = key;

            // Starting the clock at creation means the first ping comes no sooner than one
            // interval later.
            LastKeepAliveTime = DateTime.UtcNow;
        }

        public void Expired(IListenKey newListenKey)
        {
            OnExpired?.Invoke(this, newListenKey);
        }

        public async Task<bool> KeepAliveAsync()
        {
            if (KeyKeepAliveTime == null)
                return false;

            if(!Owners[0].IsActive)
                return false;

            // Example: 20 minutes after the last ping the deadline lies ahead, so nothing is sent;
            // after 31 minutes the ping goes out.
            if (LastKeepAliveTime.AddMilliseconds(KeyKeepAliveTime.Value.TotalMilliseconds) >= DateTime.UtcNow)
                return false;

            // A failed ping leaves LastKeepAliveTime unchanged, so the next call retries at once.
            if (!await Owners[0].PingListenKeyAsync(Key).ConfigureAwait(false))
                return false;

            LastKeepAliveTime = DateTime.UtcNow;

            return true;
        }
    }
}
