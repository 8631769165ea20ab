/*
 * Holds a listen key together with the accounts that own it, a 30-minute keep-alive interval and
 * the time of the last successful ping. KeepAliveAsync pings through the first owner only after
 * that interval has passed. Expired raises OnExpired and passes on the replacement key.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance;

internal sealed class BinanceListenKeyEntity : IListenKey
{
	private readonly string _key;

	private DateTime _lastPing;

	private readonly TimeSpan? _keepAlive;

	public ListenKeyState State { get; set; }

	public string Key => _key;

	public List<IAuthorizable> Owners { get; init; }

	public event IListenKey.ExpiredHandler OnExpired;	// on key expired
	public BinanceListenKeyEntity(IAuthorizable owner, string key)
	{
		_keepAlive = TimeSpan.FromMinutes(30);
		Owners = new List<IAuthorizable>(5) { owner };
		_key = key;
		_lastPing = DateTime.UtcNow;
	}

	public void Expired(IListenKey newListenKey)
	{
		this.OnExpired?.Invoke(this, newListenKey);
	}

	public async Task<bool> KeepAliveAsync()
	{
		// No ping is sent if no interval is set, if the first owner is inactive, or if 30 minutes
		// have not passed yet. For example, after a ping at 10:00, no ping is sent until just
		// after 10:30.
		if (!_keepAlive.HasValue || !Owners[0].IsActive || _lastPing.AddMilliseconds(_keepAlive.Value.TotalMilliseconds) >= DateTime.UtcNow)
		{
			return false;
		}
		if (!(await Owners[0].PingListenKeyAsync(Key).ConfigureAwait(continueOnCapturedContext: false)))
		{
			return false;
		}
		// Only a successful ping resets the timer, so a failed ping is tried again on the next
		// call.
		_lastPing = DateTime.UtcNow;
		return true;
	}
}
