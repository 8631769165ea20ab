/*
 * Groups trades into five-second price-level chunks held in a fixed-size ring, and a dedicated
 * background thread rolls those chunks up into per-timeframe cluster elements that are published
 * as snapshots for the owning DomViewModel. Live ticks enter through a concurrent queue and are
 * drained under _chunksLock. AddHistoryTicks merges bulk history into the same ring. Three
 * snapshot buffers rotate: one is published, readers pin it through AcquireClusters, and each
 * build writes into a buffer that is neither published nor leased before swapping it in
 * atomically. After a background publish the parent is asked to update.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

using TradeApp.Core.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;

using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Windows.DOM.Elements.Clusters;

internal sealed class AllClusters : IDisposable
{
	public const int MaxVisibleLength = 2880;

	private const int ChunkCapacity = 2930;

	private readonly ConcurrentQueue<Tick> _ticks = new ();
	private readonly AutoResetEvent _signal = new (false);
	/// <summary>
	/// This is a ring buffer. _head is the next slot to write and _count is the number of filled
	/// slots, so the oldest chunk sits at _head once the ring is full and at slot 0 before that.
	/// </summary>
	private readonly ClusterSourceChunk[] _chunks = new ClusterSourceChunk[ChunkCapacity];
	private readonly Lock _chunksLock = new ();
	/// <summary>
	/// The spare buffers let a build usually find one that is neither published nor still leased by
	/// a reader.
	/// </summary>
	private readonly ClusterSnapshot[] _snapshots =
	[
		new (ChunkCapacity),
		new (ChunkCapacity),
		new (ChunkCapacity),
	];

	private ClusterSnapshot _publishedSnapshot;
	private int _head;
	private int _count;
	private int _disposed;
	private TimeFrame _frame;
	private long _scale = 1L;
	/// <summary>
	/// This is the earliest bucket touched by a live tick since the last build. MaxValue means
	/// none, and that disables incremental reuse.
	/// </summary>
	private DateTime _calculatedFrom = DateTime.MaxValue;
	/// <summary>
	/// Set when chunks are dropped, overwritten or cleared, so the next build ignores the published
	/// snapshot.
	/// </summary>
	private bool _fullRebuildRequired = true;
	private TimeFrame _calculatedFrame;
	private long _calculatedScale;
	private volatile bool _isDirty = true;
	private readonly Thread? _clusterThread;
	private readonly DomViewModel _parent;

	internal static readonly TimeSpan HistoryWindow = TimeSpan.FromTicks(146500000000L);

	public AllClusters(DomViewModel parent)
	{
		_parent = parent;
		_publishedSnapshot = _snapshots[0];

		// The thread starts in the constructor, so ticks may be queued as soon as the object
		// exists. Dispose ends it.
		_clusterThread = new Thread(BackgroundLoop)
		{
			IsBackground = true,
			Priority = ThreadPriority.AboveNormal,
		};
		_clusterThread.Start();
	}

	public bool IsInit { get; private set; }

	public void BeginInit()
	{
		Clear();
		IsInit = true;
	}

	// Finish providing data for the initializtion period
	public void EndInit() => IsInit = true;

	public void Clear()
	{
		using (_chunksLock.EnterScope())
		{
			// Pending live ticks are discarded so that none land in the emptied ring.
			while (_ticks.TryDequeue(out _)) { }

			Array.Clear(_chunks, 0, _chunks.Length);
			_head = 0;
			_count = 0;

			// An empty buffer is published only if one is free of readers. Otherwise the old
			// snapshot stays until the next build, which is forced to be full.
			if (GetFreshSnapshot() is { } snapshot)
			{
				snapshot.Clear();
				Interlocked.Exchange(ref _publishedSnapshot, snapshot);
			}

			_fullRebuildRequired = true;
			_isDirty = true;
		}
		RequestUpdate();
	}

	public void AddTick(Tick tick)
	{
		if (Volatile.Read(ref _disposed) != 0)
			return;

		_ticks.Enqueue(tick);

		try
		{
			_signal.Set();
		}
		catch (ObjectDisposedException)
		{
			// Object was disposed between check and Set - safe to ignore
		}
	}

	public void RequestUpdate()
	{
		if (Volatile.Read(ref _disposed) != 0)
			return;

		try
		{
			_signal.Set();
		}
		catch (ObjectDisposedException)
		{
			// Object was disposed between check and Set - safe to ignore
		}
	}

	public void AddHistoryTicks(IEnumerable<(DateTime Time, long Price, long Size, OrderSide Side)>? historyTicks)
	{
		if (historyTicks == null)
			return;

		var historyChunks = new Dictionary<DateTime, ClusterSourceChunk>();
		foreach (var item in historyTicks)
		{
			// Uses the same buckets as ProcessTick, so history and live chunks with an equal Time
			// can be merged below.
			var itemTime = RoundTimeToClusterWindow(item.Time);

			// 1. Find a chunk or create a new one
			if (!historyChunks.TryGetValue(itemTime, out var chunk))
			{
				chunk = new ClusterSourceChunk
				{
					Time = itemTime,
					BasePrice = item.Price,
				};
				historyChunks[itemTime] = chunk;
			}
			else if (item.Price < chunk.BasePrice)
			{
				// If a new trade is lower than the current BasePrice, we need to adjust the offsets, otherwise the prices will be negative
				long diff = chunk.BasePrice - item.Price;
				// Example: a chunk has base 100 with one level at offset 0, and a trade arrives at
				// 98. diff is 2, the level moves to offset 2 and the base becomes 98, so the new
				// trade lands at offset 0.
				for (int k = 0; k < chunk.Levels.Count; k++)
				{
					var level = chunk.Levels[k];
					level.PriceOffset += diff;
					chunk.Levels[k] = level;
				}
				chunk.BasePrice = item.Price;
			}

			// 2. Count the trade
			long priceOffset = item.Price - chunk.BasePrice;

			// Find the level
			bool found = false;
			for (int k = 0; k < chunk.Levels.Count; k++)
			{
				if (chunk.Levels[k].PriceOffset == priceOffset)
				{
					var level = chunk.Levels[k];
					if (item.Side == OrderSide.Buy)
						level.BuyVolume += item.Size;
					else
						level.SellVolume += item.Size;
					chunk.Levels[k] = level;
					found = true;
					break;
				}
			}

			if (!found)
			{
				chunk.Levels.Add(
					new ClusterPriceLevel
					{
						PriceOffset = priceOffset,
						BuyVolume = (item.Side == OrderSide.Buy) ? item.Size : 0,
						SellVolume = (item.Side == OrderSide.Sell) ? item.Size : 0,
					});
			}
		}

		if (historyChunks.Count == 0)
			return;

		using (_chunksLock.EnterScope())
		{
			var mergedChunks = new List<ClusterSourceChunk>(_count + historyChunks.Count);
			int chunkSize = _chunks.Length;
			// A full ring keeps its oldest chunk at _head, otherwise at slot 0, so this walks the
			// chunks from oldest to newest.
			int startIdx = (_count == chunkSize) ? _head : 0;

			// Add existing non-null chunks, merging if needed
			for (int i = 0; i < _count; i++)
			{
				var ch = _chunks[(startIdx + i) % chunkSize];
				if (ch == null) continue;

				// If history has this time, merge it into ch
				if (historyChunks.TryGetValue(ch.Time, out var newChunk))
				{
					MergeChunk(ch, newChunk);
					// Removing the key keeps the merged chunk from being added a second time by
					// AddRange.
					historyChunks.Remove(ch.Time);
				}

				mergedChunks.Add(ch);
			}

			// Add remaining history chunks
			mergedChunks.AddRange(historyChunks.Values);

			// Sort chronological
			mergedChunks.Sort(static (a, b) => a.Time.CompareTo(b.Time));

			// Truncate to the most recent chunks
			if (mergedChunks.Count > chunkSize)
			{
				// Keeps only the newest ChunkCapacity chunks.
				mergedChunks.RemoveRange(0, mergedChunks.Count - chunkSize);
			}

			// Fill back
			_head = 0;
			_count = mergedChunks.Count;
			for (int i = 0; i < _count; i++)
			{
				_chunks[i] = mergedChunks[i];
			}

			// A full ring wraps this to 0, which is where the oldest chunk now lives, so the ring
			// rules still hold.
			_head = _count % chunkSize; // head pointer
			_fullRebuildRequired = true;
			_isDirty = true;
		}

		RequestUpdate();
	}

	public ClusterSnapshotLease AcquireClusters(TimeFrame frame, long scale)
	{
		// This check runs outside the lock. SetFrame records the new frame only after a build with
		// it succeeds, so a call that finds no free buffer is retried on the next acquire.
		if (_frame != frame || _scale != scale)
			SetFrame(frame, scale);

		while (true)
		{
			// The snapshot is pinned first and then confirmed to still be published. If a build
			// swapped it in between, the pin is dropped and the loop retries, so the lease keeps a
			// buffer that GetFreshSnapshot skips.
			var snapshot = Volatile.Read(ref _publishedSnapshot);
			snapshot.AddReader();

			if (snapshot == Volatile.Read(ref _publishedSnapshot))
				return new ClusterSnapshotLease(snapshot);

			snapshot.ReleaseReader();
		}
	}

	public void Dispose()
	{
		// Only the first call gets past the exchange.
		if (Interlocked.Exchange(ref _disposed, 1) != 0)
			return;

		_signal.Set(); // Wake up background thread
		// The wait is bounded to one second, and the event is disposed afterwards either way.
		_clusterThread?.Join(TimeSpan.FromSeconds(1));
		_signal.Dispose();
	}

	/// <summary>
	/// A 50 ms timeout while a window exists and changes are pending lets the loop retry a build
	/// that found no free buffer. Otherwise the loop waits for a signal with no timeout.
	/// </summary>
	internal static int GetWaitTimeout(bool hasWindow, bool isDirty) => hasWindow && isDirty ? 50 : -1;

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static DateTime RoundTimeToClusterWindow(DateTime a)
	{
		// Floors the time to a multiple of 50,000,000 ticks, which is five seconds. For example,
		// 12:00:07.3 becomes 12:00:05.
		return a.AddTicks(-(a.Ticks % 50000000));
	}

	private static int CalculateScaledLevelCapacity(ClusterSourceChunk chunk, long scale)
	{
		long min = long.MaxValue;
		long max = long.MinValue;

		for (int j = 0; j < chunk.Levels.Count; j++)
		{
			long offset = chunk.Levels[j].PriceOffset;
			min = Math.Min(min, offset);
			max = Math.Max(max, offset);
		}

		// The number of distinct scaled prices is at most span/scale + 2, capped by the level
		// count. Example: 10 levels spanning offsets 0..20 at scale 5 give min(10, 4 + 2) = 6.
		return (int)Math.Min(chunk.Levels.Count, (max - min) / Math.Max(1L, scale) + 2L);
	}

	private void MergeChunk(ClusterSourceChunk existing, ClusterSourceChunk incoming)
	{
		// 1. Adjust base price of the existing chunk if the incoming chunk has lower prices
		if (incoming.BasePrice < existing.BasePrice)
		{
			// Rebasing to the lower base keeps every existing offset non-negative.
			long diff = existing.BasePrice - incoming.BasePrice;
			existing.BasePrice = incoming.BasePrice;
			for (int k = 0; k < existing.Levels.Count; k++)
			{
				var level = existing.Levels[k];
				level.PriceOffset += diff;
				existing.Levels[k] = level;
			}
		}

		// 2. Merge levels
		for (int i = 0; i < incoming.Levels.Count; i++)
		{
			var inLevel = incoming.Levels[i];
			// Re-expresses the incoming offset against the existing base. Example: existing base
			// 100, incoming base 98 with a level at 3. After rebasing, the existing base is 98, so
			// the level maps to 98 + 3 − 98 = 3.
			long priceOffset = incoming.BasePrice + inLevel.PriceOffset - existing.BasePrice;
			bool found = false;
			for (int j = 0; j < existing.Levels.Count; j++)
			{
				if (existing.Levels[j].PriceOffset == priceOffset)
				{
					var level = existing.Levels[j];
					level.BuyVolume += inLevel.BuyVolume;
					level.SellVolume += inLevel.SellVolume;
					existing.Levels[j] = level;
					found = true;
					break;
				}
			}
			if (!found)
			{
				existing.Levels.Add(new ClusterPriceLevel
				{
					PriceOffset = priceOffset,
					BuyVolume = inLevel.BuyVolume,
					SellVolume = inLevel.SellVolume,
				});
			}
		}
	}

	private void BackgroundLoop()
	{
		while (Volatile.Read(ref _disposed) == 0)
		{
			// Ticks are drained only when the event is signaled. A timeout goes straight to the
			// rebuild attempt.
			if (_signal.WaitOne(GetWaitTimeout(_parent?.OwnerWindow != null, _isDirty)))
			{
				using (_chunksLock.EnterScope())
				{
					while (_ticks.TryDequeue(out var tick))
					{
						ProcessTick(tick);
						_isDirty = true;
					}
				}
			}

			// Building waits for an owner window. Until then chunks keep accumulating and _isDirty
			// stays set.
			if (_isDirty && _parent?.OwnerWindow != null)
			{
				if (TryBuildSnapshot())
					_parent.UpdateBackground();
			}
		}
	}

	/// <summary>
	/// IsSnapshotStale performs the build and the publish. A false result means no free buffer was
	/// found, which leaves _isDirty set so the timed wait retries.
	/// </summary>
	private bool TryBuildSnapshot()
	{
		using (_chunksLock.EnterScope())
		{
			if (!IsSnapshotStale(_frame, _scale))
				return false;

			_isDirty = false;
			return true;
		}
	}

	private void SetFrame(TimeFrame frame, long scale)
	{
		using (_chunksLock.EnterScope())
		{
			if (!IsSnapshotStale(frame, scale))
				return;

			_frame = frame;
			_scale = scale;
			// The build just published covers every tick drained so far, so no background rebuild
			// is pending.
			_isDirty = false;
		}
	}

	/// <summary>
	/// Returns a buffer that is neither published nor leased, or null when all three are in use.
	/// </summary>
	private ClusterSnapshot? GetFreshSnapshot()
	{
		var published = Volatile.Read(ref _publishedSnapshot);

		foreach (var snapshot in _snapshots)
		{
			if (!ReferenceEquals(snapshot, published) && !snapshot.HasReaders)
				return snapshot;
		}

		return null;
	}

	private bool IsSnapshotStale(TimeFrame frame, long scale)
	{
		var published = Volatile.Read(ref _publishedSnapshot);
		var snapshot = GetFreshSnapshot();
		if (snapshot is null)
			return false;

		// Incremental reuse requires no dropped or replaced chunks, at least one live tick since
		// the last build, and the same frame and scale as the published snapshot.
		bool canIncrement =
			!_fullRebuildRequired &&
			_calculatedFrom != DateTime.MaxValue &&
			_calculatedFrame == frame &&
			_calculatedScale == scale;

		snapshot.Clear();
		CalculateClusters(snapshot, frame, scale, canIncrement ? published : null);
		_calculatedFrame = frame;
		_calculatedScale = scale;
		// Resetting here means the next incremental build revisits only windows touched by later
		// ticks.
		_calculatedFrom = DateTime.MaxValue;
		_fullRebuildRequired = false;
		Interlocked.Exchange(ref _publishedSnapshot, snapshot);
		return true;
	}

	private void CalculateClusters(ClusterSnapshot snapshot, TimeFrame frame, long scale, ClusterSnapshot? previous)
	{
		if (_count == 0)
			return;

		ClusterElements? current = null;

		int chunkSize = _chunks.Length;
		int startIdx = (_count == chunkSize) ? _head : 0;

		int i = 0;
		if (previous != null)
		{
			// Published elements that start before the window holding the earliest new tick are
			// reused as they are. Elements from that window onward are rebuilt.
			var currentWindow = DateTimeUtility.Round(_calculatedFrom, frame);

			while (snapshot.Count < previous.Count)
			{
				var element = previous.Items![snapshot.Count];
				if (element is null || element.StartTime >= currentWindow)
					break;

				snapshot.Items![snapshot.Count++] = element;
			}

			// Scans back from the newest chunk until the one just before index i falls in an
			// earlier window. i then indexes the first chunk to re-aggregate.
			i = _count;
			for (; i > 0; i--)
			{
				var chunkAtIndex = _chunks[(startIdx + i - 1) % chunkSize];
				if (chunkAtIndex is not null && DateTimeUtility.Round(chunkAtIndex.Time, frame) < currentWindow)
					break;
			}
		}

		for (int count = i; count < _count; count++)
		{
			int index = (startIdx + count) % chunkSize;
			var chunk = _chunks[index];
			if (chunk is null || chunk.Levels.Count == 0)
				continue;

			var keyTime = DateTimeUtility.Round(chunk.Time, frame);
			// Chunks are walked in time order, so a change of rounded start time closes the
			// current element.
			if (current is null || current.StartTime != keyTime)
			{
				if (current is not null)
					snapshot.Items![snapshot.Count++] = current;

				current = new ClusterElements
				{
					StartTime = keyTime,
					OpenPrice = chunk.BasePrice,
					ScaledElements = new Dictionary<long, ClusterVisualPriceLevel>(CalculateScaledLevelCapacity(chunk, scale)),
				};
			}

			ProcessChunk(current, chunk, scale);
		}

		if (current is not null)
			snapshot.Items![snapshot.Count++] = current; // Add the current last one
	}

	private void ProcessChunk(ClusterElements element, ClusterSourceChunk chunk, long scale)
	{
		long maxSum = 0;
		// Starting from the element's current maximum keeps MaxVolumePrice right when several
		// chunks feed one element.
		if (element.ScaledElements.TryGetValue(element.MaxVolumePrice, out var currentMaxLevel))
			maxSum = currentMaxLevel.GetSum();

		for (int j = 0; j < chunk.Levels.Count; j++)
		{
			var level = chunk.Levels[j];
			long absPrice = chunk.BasePrice + level.PriceOffset;

			long priceRemainder = absPrice % scale;
			// Rounds up to the next multiple of scale. With scale 5, a price of 103 becomes 105
			// and 100 stays 100.
			long alignedPrice = absPrice + (priceRemainder == 0L ? 0L : (scale - priceRemainder));

			if (!element.ScaledElements.TryGetValue(alignedPrice, out var visualLevel))
			{
				visualLevel = new ClusterVisualPriceLevel { Price = alignedPrice };
				element.ScaledElements[alignedPrice] = visualLevel;
			}

			visualLevel.BuyVolume += level.BuyVolume;
			visualLevel.SellVolume += level.SellVolume;
			element.ScaledElements[alignedPrice] = visualLevel;

			long sum = visualLevel.GetSum();
			// The comparison is strict, so on a tie the price reached first keeps the mark.
			if (sum > maxSum)
			{
				maxSum = sum;
				element.MaxVolumePrice = alignedPrice;
			}
		}
	}

	private void ProcessTick(Tick tick)
	{
		var trade = RoundTimeToClusterWindow(tick.TradeTime);
		var chunk = GetOrCreateChunk(trade);
		// A null result means the tick is older than the tail and its bucket is no longer in the
		// ring, so the tick is dropped.
		if (chunk == null)
			return;

		if (trade < _calculatedFrom)
			_calculatedFrom = trade;

		// The first trade in a new chunk sets its base. A later lower price gets a negative
		// offset, since only history and merged chunks are rebased.
		if (chunk.Levels.Count == 0)
		{
			chunk.BasePrice = tick.Price;
		}

		long priceOffset = tick.Price - chunk.BasePrice;

		// Find the level
		bool found = false;
		for (int j = 0; j < chunk.Levels.Count; j++)
		{
			if (chunk.Levels[j].PriceOffset == priceOffset)
			{
				var level = chunk.Levels[j];
				if (tick.OrderSide == OrderSide.Buy)
					level.BuyVolume += tick.Quantity;
				else
					level.SellVolume += tick.Quantity;
				chunk.Levels[j] = level;
				found = true;
				break;
			}
		}

		if (!found)
		{
			chunk.Levels.Add(
				new ClusterPriceLevel
				{
					PriceOffset = priceOffset,
					BuyVolume = (tick.OrderSide == OrderSide.Buy) ? tick.Quantity : 0,
					SellVolume = (tick.OrderSide == OrderSide.Sell) ? tick.Quantity : 0,
				});
		}
	}

	private ClusterSourceChunk? GetOrCreateChunk(DateTime time)
	{
		int chunkSize = _chunks.Length;
		if (chunkSize <= 0)
			return null;

		if (_count > chunkSize)
			_count = chunkSize;
		if (_head < 0 || _head >= chunkSize)
		{
			_head %= chunkSize;
			if (_head < 0)
				_head += chunkSize;
		}

		if (_count > 0)
		{
			// _head is the next write slot, so the newest chunk sits just before it.
			int tailIndex = (_head - 1 + chunkSize) % chunkSize;
			var tailChunk = _chunks[tailIndex];
			if (tailChunk != null && tailChunk.Time == time)
				return tailChunk;

			// An earlier tick is matched to an existing bucket by searching from newest to oldest.
			// No chunk is inserted mid-ring, so the ring stays in time order.
			if (tailChunk != null && time < tailChunk.Time)
			{
				int searchStart = (_count == chunkSize) ? _head : 0;
				for (int i = _count - 1; i >= 0; i--)
				{
					int idx = (searchStart + i) % chunkSize;
					var ch = _chunks[idx];
					if (ch != null && ch.Time == time)
						return ch;
				}

				return null;
			}
		}

		var chunk = new ClusterSourceChunk { Time = time };
		// Overwriting the oldest chunk removes data the published snapshot still covers, so the
		// next build must start over.
		if (_count == chunkSize)
			_fullRebuildRequired = true;
		_chunks[_head] = chunk;
		_head++;
		if (_head >= chunkSize)
			_head = 0;
		if (_count < chunkSize)
			_count++;
		return chunk;
	}
}
