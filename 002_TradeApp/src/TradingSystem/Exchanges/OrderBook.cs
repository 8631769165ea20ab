using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges;

/// <summary>
/// OrderBook, represents all active orders in the market place
/// Orders is sorted by price
/// </summary>
internal abstract class OrderBook : IDisposable
{
	/// <summary>
	/// Application book restore reasons.
	/// </summary>
	protected enum OrderBookRestoreReasons
	{
		[Description("BidAsk out of sync")]
		BidAskOutOfSync,

		[Description("Invalid first increment")]
		InvalidFirstIncrement,

		[Description("Invalid increment")]
		InvalidIncrement,

		[Description("Snapshot missed")]
		SnapshotMissed,

		[Description("Invalid checksum")]
		ChecksumMismatch
	}

	/// <summary>
	/// Sealed class representing a descending comparer for long keys
	/// </summary>
	protected sealed class DescUlongComparer<T> : IComparer<long>
	{
		/// <summary>
		/// Reverses the natural order so the bids dictionary enumerates from the highest price
		/// first.
		/// </summary>
		public int Compare(long x, long y) => x.CompareTo(y) * (-1);
	}

	/// <summary>
	/// Long price value of last trade (tick).
	/// </summary>
	internal long LastTickPrice;

	/// <summary>
	/// Asks dictionary, SortedDictionary, represents orders for ask operations
	/// Sorted by price in ascending order
	/// Key is price, Value is order book entry
	/// </summary>
	protected readonly SortedDictionary<long, OrderBookEntry> asks;

	/// <summary>
	/// Bids dictionary, SortedDictionary, represents orders for bid operations
	/// Sorted by price in descending order via the descending comparer
	/// Key is price, Value is order book entry
	/// </summary>
	protected readonly SortedDictionary<long, OrderBookEntry> bids;

	/// <summary>
	/// Cached current highest bid. Maintained alongside the bids dictionary while holding BidsLock.
	/// Volatile access lets other threads read it without taking locks, turning best-bid lookups into an O(1) read after an O(log n) update.
	/// </summary>
	protected long _bestBid;

	/// <summary>
	/// Cached current lowest ask. Maintained alongside the asks dictionary while holding AsksLock.
	/// Volatile access lets other threads read it without taking locks, turning best-ask lookups into an O(1) read after an O(log n) update.
	/// </summary>
	protected long _bestAsk;

	/// <summary>
	/// Channel containing the order book update data
	/// </summary>
	private readonly Channel<OrderBookUpdate> updateChannel = Channel.CreateUnbounded<OrderBookUpdate>(new UnboundedChannelOptions
	{
		AllowSynchronousContinuations = false,
		SingleReader = true
	});

	/// <summary>
	/// Thread synchronization lock for orderbook processing
	/// </summary>
	private readonly Lock processLock = new();

	/// <summary>
	/// Thread synchronization lock for rate limiter timer control
	/// </summary>
	private readonly Lock rateLockTimerLock = new();

	/// <summary>
	/// CancellationTokenSource for processing
	/// </summary>
	private CancellationTokenSource? processCts;

	/// <summary>
	/// Task for the main orderbook processing loop
	/// </summary>
	private Task? processTask;

	/// <summary>
	/// Current count of rate limiter plus one tries
	/// </summary>
	private int _rateLimitLifeCount;

	/// <summary>
	/// Timer for clear rateLimitCount and restore rate limit
	/// </summary>
	private System.Timers.Timer? rateLimitTimer;

	/// <summary>
	/// Trading symbol
	/// </summary>
	private readonly Symbol tradingSymbol;

	/// <summary>
	/// Long sequence number/id of the last processed orderBook atom update
	/// </summary>
	private long lastSequenceNumber;

	/// <summary>
	/// Datetime of the last processed order book increment atom update
	/// </summary>
	private DateTime lastUpdateTime;

	/// <summary>
	/// Bool flag for processing orderbook
	/// </summary>
	private bool _isProcessing;

	/// <summary>
	/// Bool flag set if snapshot is initially and successfully fetched
	/// </summary>
	private bool _snapshotSet;

	/// <summary>
	/// ReaderWriterLockSlim to synchronize asks access
	/// </summary>
	private readonly ReaderWriterLockSlim asksLock = new(LockRecursionPolicy.NoRecursion);

	/// <summary>
	/// ReaderWriterLockSlim to synchronize bids access
	/// </summary>
	private readonly ReaderWriterLockSlim bidsLock = new(LockRecursionPolicy.NoRecursion);

	/// <summary>
	/// Bool flag set if first processed increment is set according exchange order book logic
	/// </summary>
	private bool _firstIncrementSet;

	/// <summary>
	/// Current rate limiter life time period
	/// </summary>
	private int rateLimitLifeTime;

	/// <summary>
	/// Rate limiter restore ban
	/// </summary>
	private int rateLimiterRestoreBan;

	/// <summary>
	/// Total count used of requests rate limiter
	/// </summary>
	private int maxRestoreLimit;

	protected OrderBook(Symbol symbol)
	{
		tradingSymbol = symbol;
		asks = [];
		bids = new SortedDictionary<long, OrderBookEntry>(new DescUlongComparer<long>());

		rateLimitLifeTime = 30000;
		rateLimiterRestoreBan = 10000;
		maxRestoreLimit = 5;
	}

	/// <summary>
	/// Trading symbol
	/// </summary>
	public Symbol Symbol => tradingSymbol;

	/// <summary>
	/// Last processed update sequence number
	/// </summary>
	public long LastSequenceNumber
	{
		get => lastSequenceNumber;
		set => lastSequenceNumber = value;
	}

	/// <summary>
	/// Current local order book update time
	/// </summary>
	public DateTime UpdateTime
	{
		get => lastUpdateTime;
		set => lastUpdateTime = value;
	}

	/// <summary>
	/// Count of asks
	/// </summary>
	public int AskCount
	{
		get
		{
			asksLock.EnterReadLock();

			try
			{
				return asks.Count;
			}
			finally
			{
				asksLock.ExitReadLock();
			}
		}
	}

	/// <summary>
	/// Count of bids
	/// </summary>
	public int BidCount
	{
		get
		{
			bidsLock.EnterReadLock();

			try
			{
				return bids.Count;
			}
			finally
			{
				bidsLock.ExitReadLock();
			}
		}
	}

	/// <summary>
	/// Array of current asks update data
	/// </summary>
	public OrderBookEntry[] Asks
	{
		get
		{
			asksLock.EnterReadLock();

			try
			{
				return asks.Values.ToArray();
			}
			finally
			{
				asksLock.ExitReadLock();
			}
		}
	}

	/// <summary>
	/// Array of current bids update data
	/// </summary>
	public OrderBookEntry[] Bids
	{
		get
		{
			bidsLock.EnterReadLock();

			try
			{
				return bids.Values.ToArray();
			}
			finally
			{
				bidsLock.ExitReadLock();
			}
		}
	}

	/// <summary>
	/// Current Best bid
	/// </summary>
	public virtual long BestBid => Volatile.Read(ref _bestBid);

	/// <summary>
	/// Current Best ask
	/// </summary>
	public virtual long BestAsk => Volatile.Read(ref _bestAsk);

	/// <summary>
	/// Processing flag set
	/// </summary>
	public bool IsProcessing
	{
		get => _isProcessing;
		private set => _isProcessing = value;
	}

	/// <summary>
	/// Ready flag set
	/// </summary>
	public bool IsReady => IsProcessing && (BestAsk > 0 || BestBid > 0);

	/// <summary>
	/// Checks if update channel could be readed
	/// </summary>
	public bool HasUpdates => updateChannel.Reader.Count > 0;

	/// <summary>
	/// Checks that rate limiter should be dropped
	/// </summary>
	public bool IsRateLimiterBan => _rateLimitLifeCount > maxRestoreLimit;

	/// <summary>
	/// Flag called if a startup snapshot has been set up
	/// </summary>
	public bool SnapshotSet
	{
		get => _snapshotSet;
		protected set => _snapshotSet = value;
	}

	/// <summary>
	/// Flag called if an order book is a union of several exchanges
	/// </summary>
	public virtual bool IsCombined => false;

	/// <summary>
	/// Allow crossed orderbooks
	/// </summary>
	public virtual bool IsAllowCrossed => false;

	/// <summary>
	/// Allow auction orders
	/// </summary>
	public virtual bool IsAuctionSupported => false;

	/// <summary>
	/// Asks lock deep access
	/// </summary>
	protected ReaderWriterLockSlim AsksLock
	{
		get => asksLock;
		init => asksLock = value;
	}

	/// <summary>
	/// Bids lock deep access
	/// </summary>
	protected ReaderWriterLockSlim BidsLock
	{
		get => bidsLock;
		init => bidsLock = value;
	}

	/// <summary>
	/// First increment flag deep access
	/// </summary>
	protected bool FirstIncrementSet
	{
		get => _firstIncrementSet;
		set => _firstIncrementSet = value;
	}

	/// <summary>
	/// Rate limit life time deep access
	/// </summary>
	protected int RateLimitLifeTime
	{
		get => rateLimitLifeTime;
		set => rateLimitLifeTime = value;
	}

	/// <summary>
	/// Rate limit ban time deep access
	/// </summary>
	protected int RateLimitBanTime
	{
		get => rateLimiterRestoreBan;
		set => rateLimiterRestoreBan = value;
	}

	/// <summary>
	/// Rate limit max restore tries count deep access
	/// </summary>
	protected int MaxRestoreLimit
	{
		get => maxRestoreLimit;
		set => maxRestoreLimit = value;
	}

	/// <summary>
	/// Marks the order book as shown
	/// </summary>
	public virtual void MarkShown()
	{
	}

	/// <summary>
	/// Starts and processes orderbook
	/// </summary>
	public virtual void StartProcess()
	{
		using var scope = processLock.EnterScope();

		if (IsProcessing)
			return;

		IsProcessing = true;

		var tokenSource = new CancellationTokenSource();
		// The new loop awaits the previous loop before reading, so two loops never consume the
		// single-reader channel at the same time.
		var previousProcessTask = processTask;
		processCts = tokenSource;

		processTask = Task.Factory
			.StartNew(() => StartProcessAsync(tokenSource, previousProcessTask), TaskCreationOptions.LongRunning)
			.Unwrap();
	}

	/// <summary>
	/// Stops processing orderbook
	/// </summary>
	public virtual void StopProcess(bool needClear = true)
	{
		using var scope = processLock.EnterScope();

		if (!IsProcessing)
			return;

		IsProcessing = false;
		processCts?.Cancel();

		if (needClear)
			Clear(true);
	}

	/// <summary>
	/// Restarts processing via stop and start
	/// </summary>
	public void RestartProcess(bool needClear = false)
	{
		using var scope = processLock.EnterScope();

		StopProcess(needClear);

		// Waits for the cancelled loop to exit before starting a new one. StartProcess would also
		// chain onto it, but waiting here makes the restart synchronous for the caller.
		processTask?.Wait();

		StartProcess();
	}

	/// <summary>
	/// Enqueue update
	/// </summary>
	/// <param name="updateData">A single update, which count of IsChanged could be 0</param>
	public bool Update(OrderBookUpdate updateData) => updateChannel.Writer.TryWrite(updateData);

	/// <summary>
	/// Force update
	/// </summary>
	/// <param name="updateData">A single update, which count of IsChanged could be 0</param>
	public void ForceUpdate(OrderBookUpdate updateData)
	{
		if (updateData.IsSnapshot)
			SnapshotProcess(updateData);
	}

	/// <summary>
	/// Converts current order book data to snapshot update data
	/// </summary>
	public abstract OrderBookUpdate GetCurrentSnapshot();

	/// <summary>
	/// Produces a snapshot data for the last frozen tick
	/// Used for extra orders cutting data
	/// </summary>
	public virtual OrderBookUpdate? GetCutoffExtraSnapshot() => null;

	/// <summary>
	/// Disposes all resources and cancels processing
	/// </summary>
	public void Dispose()
	{
		// StopProcess also clears the book. The processing task is then awaited so it does not run
		// against disposed state.
		StopProcess();

		if (processTask != null)
		{
			if (!processTask.IsCompleted)
				processTask.Wait();

			processTask.Dispose();
		}

		rateLimitTimer?.Dispose();
	}

	/// <summary>
	/// Prepares extra update data for DOM control
	/// </summary>
	/// <param name="orderBookUpdate">Synced orderbook update</param>
	/// <param name="cutoffBid">Cutoff bid</param>
	/// <param name="cutoffAsk">Cutoff ask</param>
	/// <returns>Prepared extra update</returns>
	public virtual OrderBookUpdate PrepareExtraUpdateForDOM(OrderBookUpdate orderBookUpdate, long cutoffBid, long cutoffAsk)
		=> orderBookUpdate;

	/// <summary>
	/// Prepares update data for DOM control
	/// </summary>
	/// <param name="orderBookUpdate">Synced orderbook update</param>
	/// <param name="cutoffBid">Current tick cutoff bid</param>
	/// <param name="cutoffAsk">Current tick cutoff ask</param>
	/// <param name="cutoffOldBid">Old tick cutoff bid</param>
	/// <param name="cutoffOldAsk">Old tick cutoff ask</param>
	/// <returns>Prepared update</returns>
	public virtual OrderBookUpdate PrepareUpdateForDOM(OrderBookUpdate orderBookUpdate, long cutoffBid, long cutoffAsk, long cutoffOldBid, long cutoffOldAsk)
		=> orderBookUpdate;

	/// <summary>
	/// Counting ask balances in contracts or dollars
	/// </summary>
	/// <param name="inUsd">Result in usd flag</param>
	public virtual long GetAsksBalances(bool inUsd)
	{
		decimal balances = 0;

		if (inUsd)
			foreach (var ask in Asks)
				balances += ask.Quantity * Symbol.GetRealPrice(ask.Price);
		else
			foreach (var ask in Asks)
				balances += ask.Quantity;

		// The decimal sum is truncated toward zero when cast to long.
		return (long)balances;
	}

	/// <summary>
	/// Counting bid balances in contracts or dollars
	/// </summary>
	/// <param name="inUsd">Result in usd flag</param>
	public virtual long GetBidsBalances(bool inUsd)
	{
		decimal balances = 0;

		if (inUsd)
			foreach (var bid in Bids)
				balances += bid.Quantity * Symbol.GetRealPrice(bid.Price);
		else
			foreach (var bid in Bids)
				balances += bid.Quantity;

		return (long)balances;
	}

	/// <summary>
	/// A bid is visible only strictly below the last tick price, while an ask is visible at or
	/// above it, so a level at exactly the tick price counts as an ask.
	/// </summary>
	internal static bool IsVisibleQuote(bool isBid, long price, long lastTickPrice) => isBid ? price < lastTickPrice : price >= lastTickPrice;

	/// <summary>
	/// Applies one batch of level changes and returns the new best price under the dictionary's own
	/// comparer, so the same code serves asks (lowest first) and bids (highest first). A zero
	/// quantity removes its level and any other quantity replaces it. Returns 0 when the side ends
	/// up empty.
	/// </summary>
	internal static long ApplyQuotesUpdate(SortedDictionary<long, OrderBookEntry> quotes, OrderBookEntry[] updates, long best)
	{
		var comparer = quotes.Comparer;
		// The cached best is only trusted if it is non-zero and still present. Otherwise it is
		// recomputed from the first key after the loop.
		var bestExists = best != 0 && quotes.ContainsKey(best);

		foreach (var quote in updates)
		{
			if (quote.Quantity == 0)
			{
				// Removing the cached best level invalidates it. The true best can then only be
				// found by a scan, so the cheap tracking below stops for the rest of the batch.
				if (quotes.Remove(quote.Price) && quote.Price == best)
					bestExists = false;
			}
			else
			{
				quotes[quote.Price] = quote;

				// Comparer order means "better than best" on either side. For example, bids 100,99
				// with best 100 plus a new 101 gives Compare(101,100) < 0 under the descending
				// comparer, so the best becomes 101.
				if (bestExists && comparer.Compare(quote.Price, best) < 0)
					best = quote.Price;
			}
		}

		if (bestExists)
			return best;

		// Fallback when the cached best was lost or never set. The first key in comparer order is
		// the best level.
		foreach (var kvp in quotes)
			return kvp.Key;

		return 0;
	}

	/// <summary>
	/// Apply updates to a given orderbook part.
	/// Updates the quotes dictionary and maintains the cached best value in a single pass.
	/// A quote with Quantity 0 removes its price level.
	/// </summary>
	/// <param name="quotes">Bids or asks dictionary.</param>
	/// <param name="updates">Array of orderbook updates.</param>
	/// <param name="lockObject">Dictionary lock object.</param>
	/// <param name="cachedBest">Cached best value of the dictionary.</param>
	protected void QuotesUpdate(SortedDictionary<long, OrderBookEntry> quotes, OrderBookEntry[] updates, ReaderWriterLockSlim lockObject, ref long cachedBest)
	{
		lockObject.EnterWriteLock();
		try
		{
			Volatile.Write(ref cachedBest, ApplyQuotesUpdate(quotes, updates, Volatile.Read(ref cachedBest)));
		}
		finally
		{
			lockObject.ExitWriteLock();
		}
	}

	/// <summary>
	/// Checks that diff update correct for applying
	/// </summary>
	protected virtual async Task<bool> DiffValidateAsync(OrderBookUpdate updateData)
	{
		// Without a snapshot, the first increment triggers a snapshot request. It proceeds only if
		// that request succeeded and the snapshot has already been applied, which can happen if
		// ForceUpdate ran meanwhile. Otherwise the increment is discarded.
		if (!SnapshotSet && (!await RestoreOrderBookAsync().ConfigureAwait(false) || !SnapshotSet))
			return false;

		// Updates entirely at or before the last applied sequence are stale and are ignored
		// without a restore.
		if (updateData.ShouldBeDropped(LastSequenceNumber))
			return false;

		// The first increment after a snapshot is checked by a different sequence rule than later
		// ones, because it may overlap the snapshot.
		if (!FirstIncrementSet && !updateData.IsFirstProcessedIncrementUpdateValid(LastSequenceNumber))
		{
			await RestoreOrderBookAsync(OrderBookRestoreReasons.InvalidFirstIncrement).ConfigureAwait(false);

			return false;
		}

		if (FirstIncrementSet && !updateData.IsIncrementUpdateValid(LastSequenceNumber))
		{
			await RestoreOrderBookAsync(OrderBookRestoreReasons.InvalidIncrement).ConfigureAwait(false);

			return false;
		}

		return true;
	}

	/// <summary>
	/// Increment update data processing
	/// </summary>
	/// <param name="updateData">Exchanger incremental update data, used for orderbook modifications only</param>
	protected virtual async Task DiffProcessAsync(OrderBookUpdate updateData)
	{
		if (IsRateLimiterBan)
			return;

		if (await DiffValidateAsync(updateData).ConfigureAwait(false))
		{
			// Changes already covered by LastSequenceNumber are stripped before the sequence
			// number is advanced, so overlapping levels are not applied twice.
			var notAppliedUpdateData = updateData.WithoutAppliedChanges(LastSequenceNumber);

			LastSequenceNumber = updateData.LastUpdateId;
			FirstIncrementSet = true;

			QuotesUpdate(asks, notAppliedUpdateData.Asks, AsksLock, ref _bestAsk);
			QuotesUpdate(bids, notAppliedUpdateData.Bids, BidsLock, ref _bestBid);

			UpdateTime = DateTime.UtcNow;

			// Best ask below best bid means the local book has diverged from the exchange, so a
			// full reload is requested. Books that support auction orders may legitimately cross
			// and are exempt from this check.
			if (BestAsk != 0 && BestAsk < BestBid && !IsAuctionSupported)
				await RestoreOrderBookAsync(OrderBookRestoreReasons.BidAskOutOfSync).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Restores full order book via snapshot
	/// </summary>
	/// <returns>Operation success</returns>
	protected async Task<bool> RestoreOrderBookAsync(OrderBookRestoreReasons? reason = null)
	{
		// Every restore goes through the rate limiter. When it refuses, the book is neither
		// cleared nor reloaded and stays in its current state.
		if (!RateLimiterProcess())
			return false;

		// The book is cleared before the snapshot request. Increments arriving before the new
		// snapshot then fail the SnapshotSet check instead of being applied to stale levels.
		Clear();

		if (reason != null)
		{
			// The counter was already incremented by the limiter, so a value of 0 here means only
			// that a timer reset it in between. Any other value is logged as a repeated attempt
			// with its count.
			if (_rateLimitLifeCount == 0)
			{
				ProgramCore.LogManager.Logging(AppNotification.OrderBookResotre,
					Symbol.ToString(), reason.GetDescription());
			}
			else
			{
				ProgramCore.LogManager.Logging(AppNotification.OrderBookResotreAttempt,
					Symbol.ToString(), reason.GetDescription(), _rateLimitLifeCount);
			}
		}

		return await Symbol.RequestOrderbookSnapshot().ConfigureAwait(false);
	}

	/// <summary>
	/// Restore or drop via rate limiter
	/// </summary>
	protected virtual bool RateLimiterProcess()
	{
		// Try to restore truncated order book
		// Stop processing at max rateLimit limit
		if (IsRateLimiterBan)
			return false;

		// Increment rate limit counter
		Interlocked.Increment(ref _rateLimitLifeCount);

		using var scope = rateLockTimerLock.EnterScope();

		// Drop data processing flow
		if (IsRateLimiterBan)
		{
			ProgramCore.LogManager.Logging(AppNotification.OrderBookStopsUpdating,
				Symbol.ToString(), RateLimitBanTime);

			if (rateLimitTimer != null)
			{
				rateLimitTimer.Dispose();
				rateLimitTimer = null;
			}

			// Ban timer: when it fires, the handler resets the count to 0 and processing resumes.
			// AutoReset is false, so it fires once.
			rateLimitTimer = new System.Timers.Timer(RateLimitBanTime)
			{
				AutoReset = false,
				Enabled = true
			};

			rateLimitTimer.Elapsed += RateLimitTimer_Elapsed;
		}
		else
			// Start new restore try timer
			if (rateLimitTimer == null)
		{
			rateLimitTimer = new System.Timers.Timer(RateLimitLifeTime)
			{
				AutoReset = false,
				Enabled = true
			};

			rateLimitTimer.Elapsed += RateLimitTimer_Elapsed;
		}
		else
			// Restart same rate limit
			rateLimitTimer.Stop();

		rateLimitTimer.Start();

		return !IsRateLimiterBan;
	}

	/// <summary>
	/// Clears orderbook asks and bids
	/// </summary>
	protected virtual void Clear(bool isForced = false)
	{
		// Outside processing, only a forced clear resets state, as done by StopProcess.
		if (!IsProcessing && !isForced)
			return;

		LastSequenceNumber = 0L;
		SnapshotSet = false;
		FirstIncrementSet = false;

		AsksLock.EnterWriteLock();

		try
		{
			asks.Clear();
			Volatile.Write(ref _bestAsk, 0L);
		}
		finally
		{
			AsksLock.ExitWriteLock();
		}

		BidsLock.EnterWriteLock();

		try
		{
			bids.Clear();
			Volatile.Write(ref _bestBid, 0L);
		}
		finally
		{
			BidsLock.ExitWriteLock();
		}
	}

	/// <summary>
	/// Orderbook snapshot update process method
	/// </summary>
	/// <param name="snapshotData">Exchanger snapshot update data, used for orderbook full update</param>
	protected virtual void SnapshotProcess(OrderBookUpdate snapshotData)
	{
		// The sequence number is set first so that the next increment is validated against this
		// snapshot. FirstIncrementSet is reset afterwards so that increment goes through the
		// first-increment rule.
		LastSequenceNumber = snapshotData.LastUpdateId;

		AsksLock.EnterWriteLock();

		try
		{
			asks.Clear();
			Volatile.Write(ref _bestAsk, 0L);
		}
		finally
		{
			AsksLock.ExitWriteLock();
		}

		BidsLock.EnterWriteLock();

		try
		{
			bids.Clear();
			Volatile.Write(ref _bestBid, 0L);
		}
		finally
		{
			BidsLock.ExitWriteLock();
		}

		// Each side is replaced in two separate write-lock sections, so a reader can briefly see
		// an empty side between the clear and the refill.
		QuotesUpdate(asks, snapshotData.Asks, AsksLock, ref _bestAsk);
		QuotesUpdate(bids, snapshotData.Bids, BidsLock, ref _bestBid);

		FirstIncrementSet = false;
		SnapshotSet = true;

		UpdateTime = DateTime.UtcNow;
	}

	private async Task StartProcessAsync(CancellationTokenSource tokenSource, Task? previousProcessTask)
	{
		try
		{
			if (previousProcessTask != null)
				try
				{
					await previousProcessTask.ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
				}

			// Wakes WaitToReadAsync when the token is cancelled, because the wait itself is not
			// given the token.
			using var _ = ChannelUtility.WakeReaderOnCancel(updateChannel.Writer, tokenSource.Token);

			while (!tokenSource.IsCancellationRequested)
			{
				while (!tokenSource.IsCancellationRequested && updateChannel.Reader.TryRead(out var data))
				{
					if (data == null)
						continue;

					if (data.IsSnapshot)
						SnapshotProcess(data);
					else
						await DiffProcessAsync(data).ConfigureAwait(false);
				}

				if (tokenSource.IsCancellationRequested)
					break;

				// False means the writer was completed and no more data can arrive, so the loop
				// ends.
				if (!await updateChannel.Reader.WaitToReadAsync(CancellationToken.None).ConfigureAwait(false))
					break;
			}
		}
		catch (OperationCanceledException)
		{
			// just finish processing
		}
		finally
		{
			// The loop owns its token source and disposes of it on exit. StartProcess creates a
			// new one for every run.
			tokenSource.Dispose();
		}
	}

	/// <summary>
	/// Rate limit timer on elapsed action
	/// </summary>
	private void RateLimitTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
	{
		using (rateLockTimerLock.EnterScope())
			if (rateLimitTimer != null)
			{
				rateLimitTimer.Elapsed -= RateLimitTimer_Elapsed;
				rateLimitTimer?.Dispose();
				rateLimitTimer = null;
			}

		// The ban state is checked before the count is reset, so the "continues updating" notice
		// is logged only when a ban is actually being lifted.
		if (IsRateLimiterBan)
			ProgramCore.LogManager.Logging(AppNotification.OrderBookContinuesUpdating,
				Symbol.ToString());

		Interlocked.Exchange(ref _rateLimitLifeCount, 0);
	}
}
