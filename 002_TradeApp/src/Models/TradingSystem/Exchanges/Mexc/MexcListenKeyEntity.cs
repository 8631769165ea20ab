/*
 * Holds a listen key for its owners and keeps it alive. KeepAliveAsync pings through the first
 * owner once 30 minutes have passed since creation or the last successful ping. Expired hands
 * subscribers the replacement key.
 */
using Braroro.Enums;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc;

internal sealed class MexcListenKeyEntity : IListenKey
{
    public event IListenKey.ExpiredHandler? OnExpired;
    public ListenKeyState State { get; set; }
    public string Key { get; }
    public List<IAuthorizable> Owners { get; init; }
    private DateTime LastKeepAliveTime { get; set; }
    private readonly TimeSpan? _keepAliveDelay = TimeSpan.FromMilliseconds(30 * 60 * 1000);

    public MexcListenKeyEntity(IAuthorizable owner, string key)
    {
        Owners = new(5) { owner };
        Key = key;

        LastKeepAliveTime = DateTime.UtcNow;
    }

    public void Expired(IListenKey newListenKey) => OnExpired?.Invoke(this, newListenKey);

    public async Task<bool> KeepAliveAsync()
    {
        if (_keepAliveDelay == null) return false;
        
        if (!Owners[0].IsActive) return false;

        // Returns true only after a successful ping. An early call, an inactive first owner or a
        // failed ping returns false and leaves the timer unchanged.
        if (LastKeepAliveTime.AddMilliseconds(_keepAliveDelay.Value.TotalMilliseconds) < DateTime.UtcNow)
        {
            if (!await Owners[0].PingListenKeyAsync(Key).ConfigureAwait(false))
                return false;

            LastKeepAliveTime = DateTime.UtcNow;
            return true;
        }

        return false;
    }


}
