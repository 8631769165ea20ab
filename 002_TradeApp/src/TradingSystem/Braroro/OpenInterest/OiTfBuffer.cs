/*
 * Keeps a time-ordered series of open-interest candles for one symbol and timeframe, in coin and
 * USDT terms. Candles come from raw readings, from server candles one at a time, or from a history
 * batch merged by start time. Both Update paths work under one lock. Each closes the last candle
 * when a newer period arrives and pads skipped periods with flat closed candles. Every path that
 * changes the list trims it to the newest entries and republishes an array snapshot, which
 * GetSnapshot returns as-is.
 */
using System;
using System.Collections.Generic;
using Braroro.Enums;
using Braroro.OpenInterest.Protos;

namespace TradeApp.TradingSystem.Braroro.OpenInterest;

/// <summary>
/// Thread-safe buffer for OI candles for a single (symbol, timeframe).
/// Manages period boundaries and candle aggregation from raw OI ticks.
/// </summary>
internal sealed class OiTfBuffer {
	/// <summary>
	/// Cap on stored candles; TrimIfNeeded discards the oldest ones beyond it.
	/// </summary>
	private const int MaxCandleCount = 100000;

	private readonly Lock _lock = new();
	/// <summary>
	/// Kept ascending by StartTime, because the BinarySearch in LoadHistory depends on that order.
	/// </summary>
	private List<OiCandle> _candles = [];
	/// <summary>
	/// Replaced by a new array after each change, so a reader holding an older snapshot never sees
	/// it change.
	/// </summary>
	private OiCandle[] _cachedSnapshot = Array.Empty<OiCandle>();

	/// <summary>
	/// Updates coin OI + derived USDT OI. Caller is responsible for caching
	/// Bybit mark price separately and passing the resolved USDT value.
	/// </summary>
	public IReadOnlyList<OiCandle> Update(OpenInterestData data, KlineIntervalType tf) {
		long openTime = new DateTimeOffset(data.Timestamp).ToUnixTimeMilliseconds();
		// Current time, shifted by the owner's time-sync offset when a syncer exists, otherwise by
		// zero.
		long currentTime = TradingCore.GetFastUnixTimeMs() + (data.Symbol.Owner.TimeSyncer?.OffsetMs ?? 0);

		// A reading stamped more than 20 s before the adjusted clock counts as history. Only such
		// readings trigger gap filling up to the reading's own period.
		bool isHistoryTick = openTime < currentTime && (currentTime - openTime) > 20000;

		// Both times snap to their period start; with a tf value of 60, a time of 125000 ms
		// becomes 120000.
		currentTime = GetPeriodStart(currentTime, tf);
		openTime = GetPeriodStart(openTime, tf);

		lock(_lock) {
			OiCandle? currentCandle = _candles.Count > 0 ? _candles[^1] : null;

			if(isHistoryTick && currentCandle != null) {
				// This fills every missing period between the last candle and the reading's one with
				// a closed, flat candle at the last close. That keeps the series contiguous with
				// no time holes.
				while(GetNextPeriodStart(currentCandle.Value.StartTime, tf) < openTime) {
					// The candle being left behind is marked closed before the filler after it is
					// appended.
					_candles[^1] = currentCandle.Value with { IsClosed = true };
					long nextStart = GetNextPeriodStart(currentCandle.Value.StartTime, tf);
					double flat = currentCandle.Value.CloseCoin;
					double flatUsdt = currentCandle.Value.CloseUsdt;
					var closedCandle = new OiCandle(nextStart, flat, flat, flat, flat, flatUsdt, flatUsdt, flatUsdt, flatUsdt, true);
					_candles.Add(closedCandle);
					currentCandle = closedCandle;
				}
			}

			// A reading from a newer period opens a candle whose four values all equal the
			// reading. A reading older than the last candle matches neither branch and changes
			// nothing.
			if(currentCandle == null || currentCandle.Value.StartTime < openTime) {
				if(currentCandle != null) _candles[^1] = currentCandle.Value with { IsClosed = true };

				double v = (double)data.OpenInterest;
				double vUsdt = (double)data.OpenInterestUsdt;
				_candles.Add(new OiCandle(openTime, v, v, v, v, vUsdt, vUsdt, vUsdt, vUsdt, false));
			}
			else if(currentCandle.Value.StartTime == openTime) {
				// In the same period, coin high and low widen and close takes the reading, while
				// open stays. USDT values go through ApplyUsdtTick.
				double v = (double)data.OpenInterest;
				currentCandle = currentCandle.Value with {
					HighCoin = Math.Max(currentCandle.Value.HighCoin, v),
					LowCoin = Math.Min(currentCandle.Value.LowCoin, v),
					CloseCoin = v,
				};
				_candles[^1] = ApplyUsdtTick(currentCandle.Value, (double)data.OpenInterestUsdt);
			}

			TrimIfNeeded();
			_cachedSnapshot = _candles.ToArray();
			return _cachedSnapshot;
		}
	}

	/// <summary>Apply a precomputed OI candle from server history.</summary>
	public IReadOnlyList<OiCandle> Update(OiCandleProto protoCandle, KlineIntervalType tf) {
		long openTime = GetPeriodStart(protoCandle.TimeMs, tf);

		lock(_lock) {
			OiCandle? currentCandle = _candles.Count > 0 ? _candles[^1] : null;

			// Unlike raw readings, server candles fill gaps whether or not they are old.
			if(currentCandle != null && GetNextPeriodStart(currentCandle.Value.StartTime, tf) < openTime) {
				while(GetNextPeriodStart(currentCandle.Value.StartTime, tf) < openTime) {
					_candles[^1] = currentCandle.Value with { IsClosed = true };
					long nextStart = GetNextPeriodStart(currentCandle.Value.StartTime, tf);
					var flatCandle = new OiCandle(
						nextStart,
						currentCandle.Value.CloseCoin,
						currentCandle.Value.CloseCoin,
						currentCandle.Value.CloseCoin,
						currentCandle.Value.CloseCoin,
						currentCandle.Value.CloseUsdt,
						currentCandle.Value.CloseUsdt,
						currentCandle.Value.CloseUsdt,
						currentCandle.Value.CloseUsdt,
						true
					);
					_candles.Add(flatCandle);
					currentCandle = flatCandle;
				}
			}

			if(currentCandle == null || currentCandle.Value.StartTime < openTime) {
				if(currentCandle != null) _candles[^1] = currentCandle.Value with { IsClosed = true };

				_candles.Add(new OiCandle(
					openTime,
					protoCandle.OpenCoin,
					protoCandle.HighCoin,
					protoCandle.LowCoin,
					protoCandle.CloseCoin,
					protoCandle.OpenUsdt,
					protoCandle.HighUsdt,
					protoCandle.LowUsdt,
					protoCandle.CloseUsdt,
					false
				));
			}
			else if(currentCandle.Value.StartTime == openTime) {
				// The stored open is kept, highs and lows widen with the server candle, and closes
				// take the server's values.
				currentCandle = currentCandle.Value with {
					HighCoin = Math.Max(currentCandle.Value.HighCoin, protoCandle.HighCoin),
					LowCoin = Math.Min(currentCandle.Value.LowCoin, protoCandle.LowCoin),
					CloseCoin = protoCandle.CloseCoin,
					HighUsdt = Math.Max(currentCandle.Value.HighUsdt, protoCandle.HighUsdt),
					LowUsdt = Math.Min(currentCandle.Value.LowUsdt, protoCandle.LowUsdt),
					CloseUsdt = protoCandle.CloseUsdt,
				};
				_candles[^1] = currentCandle.Value;
			}

			TrimIfNeeded();
			_cachedSnapshot = _candles.ToArray();
			return _cachedSnapshot;
		}
	}

	public void LoadHistory(List<OiCandleProto> protoCandles, KlineIntervalType tf) {
		if(protoCandles == null || protoCandles.Count == 0) return;

		lock(_lock) {
			var incoming = new List<OiCandle>(protoCandles.Count);
			foreach(OiCandleProto c in protoCandles) {
				incoming.Add(new OiCandle(c.TimeMs, c.OpenCoin, c.HighCoin, c.LowCoin, c.CloseCoin,
					c.OpenUsdt, c.HighUsdt, c.LowUsdt, c.CloseUsdt, c.IsClosed));
			}

			// An empty buffer adopts the batch directly, in the order received.
			if(_candles.Count == 0) {
				_candles = incoming;
			}
			else {
				foreach(OiCandle candle in incoming) {
					// On an exact StartTime match, a closed incoming candle replaces the stored
					// one. An open one only updates opens and widens highs and lows. A miss is
					// inserted at the sorted position ~idx.
					int idx = _candles.BinarySearch(candle, OiComparer.Instance);
					if(idx >= 0)
						_candles[idx] = candle.IsClosed ? candle : MergeOpenFields(_candles[idx], candle);
					else
						_candles.Insert(~idx, candle);
				}
			}

			TrimIfNeeded();
			_cachedSnapshot = _candles.ToArray();
		}
	}

	public OiCandle[] GetSnapshot() {
		// The lock only guarantees the latest published reference, and callers share that array.
		lock(_lock) return _cachedSnapshot;
	}

	internal static long GetPeriodStart(long timeMs, KlineIntervalType tf) {
		switch(tf) {
			case KlineIntervalType.OneWeek: {
				const long msPerWeek = 7L * 24 * 60 * 60 * 1000;
				// The Unix epoch falls on a Thursday. Shifting by three days aligns weeks to
				// Monday 00:00 UTC, so time 0 maps to -259200000.
				const long isoMondayOffset = 3L * 24 * 60 * 60 * 1000;
				return (timeMs + isoMondayOffset) / msPerWeek * msPerWeek - isoMondayOffset;
			}
			case KlineIntervalType.OneMonth: {
				var dt = DateTimeOffset.FromUnixTimeMilliseconds(timeMs);
				// Month start is computed in UTC.
				return new DateTimeOffset(dt.Year, dt.Month, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
			}
			default: {
				// The enum value is taken as seconds per period.
				long ms = (int)tf * 1000L;
				return (timeMs / ms) * ms;
			}
		}
	}

	internal static long GetNextPeriodStart(long periodStart, KlineIntervalType tf) {
		// Months are added on the calendar because their lengths vary. Every other timeframe adds
		// a fixed width.
		if(tf == KlineIntervalType.OneMonth)
			return DateTimeOffset.FromUnixTimeMilliseconds(periodStart).AddMonths(1).ToUnixTimeMilliseconds();
		return periodStart + (int)tf * 1000L;
	}

	private static OiCandle ApplyUsdtTick(OiCandle a, double usdtValue) {
		// A non-positive USDT value is ignored, leaving the candle unchanged.
		if(usdtValue <= 0.0) return a;
		// A non-positive open means no USDT value has been seen yet, so the first one seeds all
		// four fields.
		if(a.OpenUsdt <= 0.0) {
			return a with { OpenUsdt = usdtValue, HighUsdt = usdtValue, LowUsdt = usdtValue, CloseUsdt = usdtValue };
		}
		return a with {
			HighUsdt = Math.Max(a.HighUsdt, usdtValue),
			LowUsdt = Math.Min(a.LowUsdt, usdtValue),
			CloseUsdt = usdtValue,
		};
	}

	/// <summary>
	/// Used when an open history candle meets a stored one. Closes and IsClosed come from the
	/// stored candle.
	/// </summary>
	private static OiCandle MergeOpenFields(OiCandle existing, OiCandle incoming) {
		return existing with {
			OpenCoin = incoming.OpenCoin,
			HighCoin = Math.Max(existing.HighCoin, incoming.HighCoin),
			LowCoin = Math.Min(existing.LowCoin, incoming.LowCoin),
			OpenUsdt = incoming.OpenUsdt,
			HighUsdt = Math.Max(existing.HighUsdt, incoming.HighUsdt),
			LowUsdt = Math.Min(existing.LowUsdt, incoming.LowUsdt),
		};
	}

	private sealed class OiComparer : IComparer<OiCandle> {
		public static readonly OiComparer Instance = new();
		public int Compare(OiCandle a, OiCandle b) =>
			a.StartTime.CompareTo(b.StartTime);
	}

	private void TrimIfNeeded() {
		// Keeps the newest MaxCandleCount entries, so at 100001 candles the first one is dropped.
		if(_candles.Count > MaxCandleCount)
			_candles = _candles.GetRange(_candles.Count - MaxCandleCount, MaxCandleCount);
	}
}
