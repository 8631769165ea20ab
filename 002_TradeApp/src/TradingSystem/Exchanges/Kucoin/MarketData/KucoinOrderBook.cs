/*
 * Keeps a per-symbol order book for this exchange, built from snapshots and sequence-checked
 * increments under separate asks and bids reader-writer locks, always taken asks first.
 * DiffProcessAsync applies increments and restores once on a gap. TryInstallSnapshot and Clear
 * reset state and bump a generation counter, so a snapshot fetched before a reset can be rejected.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core.Extensions;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.MarketData;

internal sealed class KucoinOrderBook : OrderBook
{
    private long _generation;
    public KucoinOrderBook(Symbol symbol) :
        base(symbol)
    {
    }

    public override bool IsAllowCrossed => true;
    internal long Generation
    {
        get
        {
            AsksLock.EnterReadLock();
            try
            {
                return _generation;
            }
            finally
            {
                AsksLock.ExitReadLock();
            }
        }
    }

    
    public override OrderBookUpdate GetCurrentSnapshot()
    {
        AsksLock.EnterReadLock();
        try
        {
            BidsLock.EnterReadLock();
            try
            {
                // Non-spot symbols get the futures update type. Both lists are copied under read
                // locks, so they match LastSequenceNumber.
                var current = Symbol.Type != SymbolType.Spot ? (OrderBookUpdate)new KucoinFuturesOrderBookUpdate() : new KucoinSpotOrderBookUpdate();
                current.Asks = new OrderBookEntry[asks.Count];
                current.Bids = new OrderBookEntry[bids.Count];
                asks.Values.CopyTo(current.Asks, 0);
                bids.Values.CopyTo(current.Bids, 0);
                current.LastUpdateId = LastSequenceNumber;
                current.IsSnapshot = true;
                return current;
            }
            finally
            {
                BidsLock.ExitReadLock();
            }

        }
        finally
        {
            AsksLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Rejects non-snapshots and a stale generation token. Once a snapshot is set, it also rejects
    /// any snapshot not newer than the book: at LastSequenceNumber 100, LastUpdateId 100 fails and
    /// 101 installs. On success it resets FirstIncrementSet, so the next increment is checked as a
    /// first one.
    /// </summary>
    internal bool TryInstallSnapshot(OrderBookUpdate snapshotData, long? generation = null)
    {
        EnterBothWriteLocks();
        try
        {
            if (!snapshotData.IsSnapshot
                || generation.HasValue && generation.Value != _generation
                || (SnapshotSet && snapshotData.LastUpdateId <= LastSequenceNumber))
            {
                return false;
            }

            asks.Clear();
            bids.Clear();
            Volatile.Write(ref _bestAsk, ApplyQuotesUpdate(asks, snapshotData.Asks, 0));
            Volatile.Write(ref _bestBid, ApplyQuotesUpdate(bids, snapshotData.Bids, 0));
            LastSequenceNumber = snapshotData.LastUpdateId;
            FirstIncrementSet = false;
            SnapshotSet = true;
            _generation++;
            UpdateTime = DateTime.UtcNow;
            return true;
        }
        finally
        {
            BidsLock.ExitWriteLock();
            AsksLock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Returns null for snapshots, for updates the consumer should drop, and for updates that
    /// follow lastDomSequence. On a gap it returns the book's snapshot only if the book has reached
    /// the update's id: a book at 65 covers update 60, a book at 55 does not.
    /// </summary>
    internal OrderBookUpdate? GetDomRecoverySnapshot(OrderBookUpdate update, long lastDomSequence)
    {
        if (update.IsSnapshot
            || update.ShouldBeDroppedByDOM(lastDomSequence)
            || update.IsIncrementUpdateValid(lastDomSequence))
        {
            return null;
        }

        var snapshot = GetCurrentSnapshot();
        return snapshot.LastUpdateId >= update.LastUpdateId ? snapshot : null;
    }

    /// <summary>
    /// Each pass checks and applies the update under both write locks; a failed check triggers at
    /// most one restore before the update is retried.
    /// </summary>
    protected override async Task DiffProcessAsync(OrderBookUpdate updateData)
    {
        var restored = false;
        while (!IsRateLimiterBan)
        {
            OrderBookRestoreReasons? restoreReason = OrderBookRestoreReasons.SnapshotMissed;
            var processed = false;
            EnterBothWriteLocks();
            try
            {
                if (SnapshotSet && updateData.ShouldBeDropped(LastSequenceNumber))
                    break;

                if (!SnapshotSet)
                    restoreReason = OrderBookRestoreReasons.SnapshotMissed;
                else if (!FirstIncrementSet && !updateData.IsFirstProcessedIncrementUpdateValid(LastSequenceNumber))
                    restoreReason = OrderBookRestoreReasons.InvalidFirstIncrement;
                else if (FirstIncrementSet && !updateData.IsIncrementUpdateValid(LastSequenceNumber))
                    restoreReason = OrderBookRestoreReasons.InvalidIncrement;
                else
                {
                    var applied = updateData.WithoutAppliedChanges(LastSequenceNumber);
                    Volatile.Write(ref _bestAsk, ApplyQuotesUpdate(asks, applied.Asks, _bestAsk));
                    Volatile.Write(ref _bestBid, ApplyQuotesUpdate(bids, applied.Bids, _bestBid));
                    LastSequenceNumber = updateData.LastUpdateId;
                    FirstIncrementSet = true;
                    UpdateTime = DateTime.UtcNow;
                    processed = true;
                }
            }
            finally
            {
                ExitBothWriteLocks();
            }

            if (processed)
            {
                // Publishing happens after the locks are released, so handlers do not run while
                // the book is locked.
                Symbol.PublishOrderBookUpdate(updateData);
                break;
            }

            // A missing snapshot is passed as a null reason. A restore that returns false, or a
            // second failure after a restore, ends processing of this update.
            if (restored || !await RestoreOrderBookAsync(restoreReason == OrderBookRestoreReasons.SnapshotMissed ? null : restoreReason).ConfigureAwait(false))
                break;

            restored = true;
        }
    }
    protected override void SnapshotProcess(OrderBookUpdate snapshotData)
    {
        TryInstallSnapshot(snapshotData);
    }

    protected override void Clear(bool isForced = false)
    {
        EnterBothWriteLocks();
        try
        {
            // Does nothing unless the book is processing or the call is forced; the generation
            // bump makes any install still carrying the old token fail.
            if (!IsProcessing && !isForced)
                return;
            asks.Clear();
            bids.Clear();
            Volatile.Write(ref _bestAsk, 0);
            Volatile.Write(ref _bestBid, 0);
            LastSequenceNumber = 0;
            SnapshotSet = false;
            FirstIncrementSet = false;
            _generation++;
        }
        finally
        {
            ExitBothWriteLocks();
        }
    }

    private void EnterBothWriteLocks()
    {
        AsksLock.EnterWriteLock();
        try
        {
            // If taking the bids lock throws, the asks lock is released so the caller is not left
            // holding one lock.
            BidsLock.EnterWriteLock();
        }
        catch
        {
            AsksLock.ExitWriteLock();
            throw;
        }
    }

    private void ExitBothWriteLocks()
    {
        BidsLock.ExitWriteLock();
        AsksLock.ExitWriteLock();
    }
}
