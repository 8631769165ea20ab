/*
 * Holds a set of density levels together with the server time, an optional fetch time and a
 * version number. All four values are read-only once set by the constructor.
 */
using System;
using System.Collections.Generic;

namespace TradeApp.Models.TradingSystem.VolumeDensity;

internal sealed class DensityLifetimeSnapshot
{
	public DensityLifetimeSnapshot(
		DateTimeOffset serverTime,
		DateTimeOffset? fetchedAt,
		ulong version,
		IReadOnlyList<DensityLifetimeLevel> levels)
	{
		ServerTime = serverTime;
		FetchedAt  = fetchedAt;
		Version    = version;
		Levels     = levels;
	}

	public DateTimeOffset                 ServerTime { get; }
	public DateTimeOffset?                FetchedAt  { get; }
	public ulong                          Version    { get; }
	public IReadOnlyList<DensityLifetimeLevel> Levels { get; }
}
