/*
 * Fetches candle bars for the owning symbol over a time window. GetKlines rejects inactive symbols
 * and stale or invalid ranges, snaps the window to interval boundaries, then either asks the
 * symbol for bars or, for crypto sub-minute intervals, calls GetCryptoKlines. GetCryptoKlines
 * tries the history server through FetchHistoryKlines and otherwise builds bars from ticks with
 * BuildKlines. When an update callback is passed, results reach the caller only through it and the
 * returned array is empty. Any failure, including cancellation, ends as an empty array.
 */
using System.Globalization;

using TradeApp.Core.Enums;
using TradeApp.Core.Product;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.History;
using TradeApp.TradingSystem.Braroro;

using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges;

/// <summary>
/// Manage K-lines
/// </summary>
internal sealed class KlineStorage
{
	/// <summary>
	/// Symbol that owns this storage
	/// </summary>
	private readonly Symbol ownerSymbol;

	/// <summary>
	/// Default date time
	/// </summary>
	private static readonly long DefaultTime = DateTimeUtility.ConvertToMilliseconds(new DateTime(1980, 1, 1)).Value!;

	private int syncIndex;

	/// <summary>
	/// Constructor
	/// </summary>
	public KlineStorage(Symbol symbolOwner)
	{
		ownerSymbol = symbolOwner;
	}
	/// <summary>
	/// Get K-lines from kline server
	/// </summary>
	public async Task<Kline[]> GetKlines(KlineIntervalType interval,
		long start, long end,
		CancellationToken? cancellationToken = null,
		Action<Kline[], bool>? asyncUpdateKlines = null)
	{
		// Windows ending before the 1980 default time, or calls made while the core is disposing,
		// yield nothing.
		if (end < DefaultTime ||
			TradingCore.IsDisposing)
			return Array.Empty<Kline>();

		if (ProductContext.Current.IsCrypto &&
			interval < KlineIntervalType.OneMinute)
		{
			// Crypto sub-minute bars are served only when the window ends less than four hours
			// before the current UTC time.
			if (DateTimeUtility.ConvertFromMilliseconds(end) <= DateTime.UtcNow.AddHours(-4))
				return Array.Empty<Kline>();
		}

		// Only symbols whose status is Trading or CloseOnly are queried.
		switch (ownerSymbol.Status)
		{
			case TradeStatus.Trading:
			case TradeStatus.CloseOnly:
				break;
			default:
				return Array.Empty<Kline>();
		}

		try
		{
			long milliseconds;

			// The interval's numeric value is taken as seconds, so a value of 5 gives a 5000 ms
			// step.
			milliseconds = (int)interval * 1000L;

			// Both bounds are floored to the step, e.g. start 12345 with step 5000 becomes 10000.
			start = (start / milliseconds) * milliseconds;
			end = (end / milliseconds) * milliseconds;

			// This holds the span in milliseconds; the check below divides it by the step to get
			// the bar count.
			var countCandles = end - start;

			// The exception is caught by the handler below and turned into an empty result.
			if (milliseconds <= 0 ||
				countCandles <= 0 ||
				(countCandles / milliseconds) > int.MaxValue - 1)
				throw new ArgumentOutOfRangeException(string.Create(CultureInfo.InvariantCulture,
					$"KLINES internal call: start={start}, end={end}, interval={interval}, step={milliseconds}, expected count={((end - start) / milliseconds)}"));

			if (ProductContext.Current.IsCrypto &&
				interval < KlineIntervalType.OneMinute)
			{
				return await
					GetCryptoKlines(interval, start, end, cancellationToken, asyncUpdateKlines)
					.ConfigureAwait(false);
			}

			var klines = await ownerSymbol
				.RequestKlines(interval, start, end, cancellationToken ?? CancellationToken.None, asyncUpdateKlines)
				.ConfigureAwait(false);

			var result = klines.Klines.Count > 0
				? klines.Klines.ToArray()
				: Array.Empty<Kline>();

			// With a callback, the caller receives bars through it, so the direct result is
			// dropped.
			if (asyncUpdateKlines != null)
				return Array.Empty<Kline>();

			return result;
		}
		catch
		{
			return Array.Empty<Kline>();
		}
	}
	/// <summary>
	/// Fetch klines from history server by time window.
	/// </summary>
	private static async Task<(bool IsCompleted, Kline[] Klines)> FetchHistoryKlines(Symbol symbol, KlineIntervalType intervalType,
		long startTimeCondition, long? endTimeCondition,
		CancellationToken? token,
		Action<Kline[], bool>? asyncUpdate)
	{
		// Success maps to completed bars, Canceled becomes an OperationCanceledException, and
		// anything else, including null, reports not completed.
		var result = await TradingCore.HistoryClient
			.GetKlinesRequest(symbol, intervalType, startTimeCondition, endTimeCondition, asyncUpdate, token ?? CancellationToken.None)
			.ConfigureAwait(false);

		if (result != null &&
			result.Status == BraroroHistoryFetchStatus.Success)
			return (true, result.ConvertToKlines(intervalType));

		if (result != null &&
			result.Status == BraroroHistoryFetchStatus.Canceled)
			throw new OperationCanceledException();

		return (false, Array.Empty<Kline>());
	}
	/// <summary>
	/// Get crypto K-lines from a history server when it serves the exchange, otherwise build them from ticks.
	/// Crypto only.
	/// </summary>
	private async Task<Kline[]> GetCryptoKlines(KlineIntervalType interval,
		long start, long end,
		CancellationToken? cancellationToken,
		Action<Kline[], bool>? asyncUpdateKlines)
	{
		/// <summary>
		/// Base exchange type of the symbol
		/// </summary>
		var ExchangeType = ExchangeTypeUtility.GetBaseExchangeType(ownerSymbol.Exchange);

		/// <summary>
		/// Filter function for klines
		/// </summary>
		bool IsInRange(Kline x) =>
			x.StartTime >= start &&
			x.StartTime <= end;

		var servers = await TradingCore.HistoryClient.GetServerAddressesAsync()
			.ConfigureAwait(false);

		/// <summary>
		/// Indicator exist our exchange
		/// </summary>
		var isExist = servers.Any(x => x.Value.Contains(ExchangeType));
		// This is true when any history server lists the symbol's base exchange type.
		if (isExist)
		{
			// Before the slower history request, the callback gets provisional tick-built bars
			// with the final flag false.
			if (asyncUpdateKlines != null)
			{
				var tickKlines = BuildKlines(
					await ownerSymbol.RequestTicks(cancellationToken ?? CancellationToken.None)
						.ConfigureAwait(false),
					interval);

				asyncUpdateKlines(tickKlines.ToArray(), false);
			}

			// Get K-lines from history server
			var (isKlinesCompleted, klines) = await FetchHistoryKlines(ownerSymbol, interval, start, end,
				cancellationToken ?? CancellationToken.None, asyncUpdateKlines)
				.ConfigureAwait(false);

			if (isKlinesCompleted)
				return asyncUpdateKlines == null
					? klines.ToArray()
					: Array.Empty<Kline>();

			// If the history server fails while a callback is set, the callback is told the stream
			// is finished with an empty batch, and no tick fallback runs.
			if (asyncUpdateKlines != null)
			{
				asyncUpdateKlines(Array.Empty<Kline>(), true);
				return Array.Empty<Kline>();
			}
		}

		// Get all trades from contract exchange
		var ticks = await ownerSymbol.RequestTicks(cancellationToken ?? CancellationToken.None)
			.ConfigureAwait(false);

		// Convert trades to K-lines
		var allKlines = BuildKlines(ticks, interval);

		// Filter out values that don't fit the K-line request
		var filteredKlines = allKlines.Where(IsInRange).ToArray();
		// When fewer than two bars fall inside the window, every built bar is used instead.
		if (filteredKlines.Length < 2)
			filteredKlines = allKlines.ToArray();

		if (asyncUpdateKlines != null)
		{
			// The callback receives all built bars, not the window-filtered ones.
			asyncUpdateKlines(allKlines.ToArray(), true);
			return Array.Empty<Kline>();
		}
		return filteredKlines.Length > 1
			? filteredKlines
			: allKlines.ToArray();
	}
	/// <summary>
	/// Condense the trades into various K-line time frames.
	/// </summary>
	private List<Kline> BuildKlines(IEnumerable<Tick> ticks, KlineIntervalType interval)
	{
		// All five second-based frames are built in one pass; the requested interval must be one
		// of these keys, or the lookup at the end throws.
		Dictionary<KlineIntervalType, List<Kline>> result = new()
		{
			{ KlineIntervalType.OneSecond, [] },
			{ KlineIntervalType.FiveSeconds, [] },
			{ KlineIntervalType.TenSeconds, [] },
			{ KlineIntervalType.FifteenSeconds, [] },
			{ KlineIntervalType.ThirtySeconds, [] }
		};

		if (ticks.Any())
		{
			// Ticks are put in ascending time order when the last one is older than the first.
			if (ticks.Last().TradeTime < ticks.First().TradeTime)
			{
				ticks = ticks.Reverse();
			}
		}

		foreach (Tick tick in ticks)
		{
			foreach (KlineIntervalType tInterval in result.Keys)
			{
				// The bucket start is the trade time floored to the frame, e.g. 1000007 s with a 5
				// s frame becomes 1000005 s, then 1000005000 ms.
				long iTradeTime = DateTimeUtility.ConvertToSeconds(tick.TradeTime)!.Value;
				iTradeTime = iTradeTime / (int)tInterval;
				iTradeTime = iTradeTime * (int)tInterval;
				iTradeTime = iTradeTime * 1000;

				// The first bar of each frame opens at the first tick's real price.
				if (result[tInterval].Count == 0)
				{
					var tPrice = ownerSymbol.GetRealPrice(tick.Price);

					result[tInterval].Add(new Kline
					{
						OpenPrice = tPrice,
						LowPrice = tPrice,
						HighPrice = tPrice,
						ClosePrice = tPrice,
						StartTime = iTradeTime,
						IntervalType = tInterval,
						IsClosed = false
					});
				}

				if (result[tInterval][result[tInterval].Count - 1].StartTime != iTradeTime)
				{
					var fromPrice = result[tInterval][result[tInterval].Count - 1].ClosePrice;
					var toPrice = ownerSymbol.GetRealPrice(tick.Price);

					// Gaps are filled bar by bar: with a 5 s frame, a last bar at 10000 ms and a
					// tick at 20000 ms, a flat bar at 15000 ms takes the previous close and the
					// 20000 ms bar opens at the tick price.
					while (iTradeTime > result[tInterval][result[tInterval].Count - 1].StartTime)
					{
						result[tInterval][result[tInterval].Count - 1].IsClosed = true;

						var nextStartTime = result[tInterval][result[tInterval].Count - 1].StartTime + (int)tInterval * 1000L;

						result[tInterval].Add(new Kline
						{
							OpenPrice = nextStartTime == iTradeTime ? toPrice : fromPrice,
							LowPrice = nextStartTime == iTradeTime ? toPrice : fromPrice,
							HighPrice = nextStartTime == iTradeTime ? toPrice : fromPrice,
							ClosePrice = nextStartTime == iTradeTime ? toPrice : fromPrice,
							StartTime = nextStartTime,
							IntervalType = tInterval,
							IsClosed = false
						});
					}
				}

				// The tick is then applied to the newest bar of this frame.
				result[tInterval][result[tInterval].Count - 1].UpdateFromTick(tick);
			}
		}

		return result[interval];
	}
}
