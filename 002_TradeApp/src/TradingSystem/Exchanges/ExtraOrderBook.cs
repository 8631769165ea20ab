/*
 * Keeps a second pair of price-keyed book sides next to the base order book, each guarded by its
 * own reader-writer lock. ExtraDiffProcess merges diff updates into them, and SnapshotProcess and
 * Clear empty both. The cutoff helpers filter an incoming side by a cutoff price. The extend
 * helpers append stored levels that lie between an old and a new cutoff. No method holds both side
 * locks at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Exchanges;

internal abstract class ExtraOrderBook : OrderBook
{
    /// <summary>
    /// NoRecursion means a thread already holding this lock cannot take it again. For example,
    /// calling AsksExtra inside ExtendAskUpdate's read section would throw.
    /// </summary>
    private readonly ReaderWriterLockSlim _asksExtraLock = new (LockRecursionPolicy.NoRecursion);
    private readonly ReaderWriterLockSlim _bidsExtraLock = new (LockRecursionPolicy.NoRecursion);
    protected readonly SortedDictionary<long, OrderBookEntry> asksExtra;
    protected readonly SortedDictionary<long, OrderBookEntry> bidsExtra;

    protected ExtraOrderBook(Symbol symbol) : base(symbol)
    {
        asksExtra = new SortedDictionary<long, OrderBookEntry>();
        // Asks use the default ascending long order. Bids use DescUlongComparer, so the Values
        // enumerations below follow each comparer's order.
        bidsExtra = new SortedDictionary<long, OrderBookEntry>(new DescUlongComparer<long>());
    }

    protected ReaderWriterLockSlim AsksExtraLock
    {
        get => _asksExtraLock;
        // The init accessor lets a derived type supply its own lock during construction, replacing
        // the one created by the field initializer.
        init => _asksExtraLock = value;
    }

    protected ReaderWriterLockSlim BidsExtraLock
    {
        get => _bidsExtraLock;
        init => _bidsExtraLock = value;
    }

    protected OrderBookEntry[] AsksExtra
    {
        get
        {
            AsksExtraLock.EnterReadLock();
            try
            {
                // Values are copied to an array while the read lock is held, so callers can
                // iterate the result after the lock is released.
                return asksExtra.Values.ToArray();
            }
            finally
            {
                AsksExtraLock.ExitReadLock();
            }
        }
    }

    protected OrderBookEntry[] BidsExtra
    {
        get
        {
            BidsExtraLock.EnterReadLock();
            try
            {
                return bidsExtra.Values.ToArray();
            }
            finally
            {
                BidsExtraLock.ExitReadLock();
            }
        }
    }

    /// <summary>
    /// Each side is locked and updated in turn, so a concurrent reader may briefly see new asks
    /// with old bids. UpdateTime is set only after both sides are done.
    /// </summary>
    protected void ExtraDiffProcess(OrderBookUpdate updateData)
    {
        ExtraDiffUpdateApply(asksExtra, updateData.Asks, AsksExtraLock);
        ExtraDiffUpdateApply(bidsExtra, updateData.Bids, BidsExtraLock);

        UpdateTime = DateTime.UtcNow;
    }

    protected override void SnapshotProcess(OrderBookUpdate snapshotData)
    {
        // Both extra sides are emptied before the base snapshot is applied.
        AsksExtraLock.EnterWriteLock();
        try
        {
            asksExtra.Clear();
        }
        finally
        {
            AsksExtraLock.ExitWriteLock();
        }

        BidsExtraLock.EnterWriteLock();
        try
        {
            bidsExtra.Clear();
        }
        finally
        {
            BidsExtraLock.ExitWriteLock();
        }

        base.SnapshotProcess(snapshotData);
    }

    protected override void Clear(bool isForced = false)
    {
        // isForced goes only to the base Clear. The extra sides are always emptied.
        base.Clear(isForced);

        AsksExtraLock.EnterWriteLock();
        try
        {
            asksExtra.Clear();
        }
        finally
        {
            AsksExtraLock.ExitWriteLock();
        }

        BidsExtraLock.EnterWriteLock();
        try
        {
            bidsExtra.Clear();
        }
        finally
        {
            BidsExtraLock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Keeps only asks priced strictly above the cutoff, in input order, and counts first so the
    /// array is sized exactly. With prices 100, 105, 110 and cutoff 105, the result is [110]. A
    /// cutoff of zero or less returns the same array instance.
    /// </summary>
    protected OrderBookEntry[] CutoffExtraAsk(OrderBookEntry[] updateAsk, long cutoffAsk)
    {
        if (cutoffAsk <= 0)
        {
            return updateAsk;
        }

        var asksCount = 0;
        foreach (var item in updateAsk)
        {
            if (item.Price > cutoffAsk)
            {
                asksCount += 1;
            }
        }

        var newAsk = new OrderBookEntry[asksCount];
        var index = 0;
        foreach (var item in updateAsk)
        {
            if (item.Price > cutoffAsk)
            {
                newAsk[index++] = item;
            }
        }

        return newAsk;
    }

    /// <summary>
    /// Mirror of CutoffExtraAsk: keeps bids priced strictly below the cutoff. With prices 100, 95,
    /// 90 and cutoff 95, the result is [90].
    /// </summary>
    protected OrderBookEntry[] CutoffExtraBid(OrderBookEntry[] updateBid, long cutoffBid)
    {
        if (cutoffBid <= 0)
        {
            return updateBid;
        }

        var bidsCount = 0;
        foreach (var item in updateBid)
        {
            if (item.Price < cutoffBid)
            {
                bidsCount += 1;
            }
        }

        var newBid = new OrderBookEntry[bidsCount];
        var index = 0;
        foreach (var item in updateBid)
        {
            if (item.Price < cutoffBid)
            {
                newBid[index++] = item;
            }
        }

        return newBid;
    }

    /// <summary>
    /// Runs only when the old cutoff is above the new one. It then appends stored asks in the range
    /// (cutoffAsk, cutoffOldAsk] after the update's own entries. With cutoffAsk 100, cutoffOldAsk
    /// 110 and extras at 105, 110, 115, it appends 105 and 110.
    /// </summary>
    protected OrderBookEntry[] ExtendAskUpdate(OrderBookEntry[] updateAsk, long cutoffAsk, long cutoffOldAsk)
    {
        if (cutoffOldAsk <= cutoffAsk)
        {
            return updateAsk;
        }

        // Counting and copying happen under one read lock, so the count cannot drift from the
        // number of entries written.
        AsksExtraLock.EnterReadLock();
        try
        {
            var extraCount = 0;

            foreach (var item in asksExtra.Values)
            {
                if (item.Price <= cutoffOldAsk && item.Price > cutoffAsk)
                {
                    extraCount++;
                }
            }

            if (extraCount == 0)
            {
                return updateAsk;
            }

            var baseLength = updateAsk.Length;
            var newAsk = new OrderBookEntry[baseLength + extraCount];
            Array.Copy(updateAsk, 0, newAsk, 0, baseLength);

            var index = baseLength;
            foreach (var item in asksExtra.Values)
            {
                if (item.Price <= cutoffOldAsk && item.Price > cutoffAsk)
                {
                    newAsk[index++] = item;
                }
            }

            return newAsk;
        }
        finally
        {
            AsksExtraLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Runs only when the old cutoff is below the new one. It appends stored bids in the range
    /// [cutoffOldBid, cutoffBid). With cutoffBid 100, cutoffOldBid 90 and extras at 85, 90, 95, it
    /// appends 90 and 95.
    /// </summary>
    protected OrderBookEntry[] ExtendBidUpdate(OrderBookEntry[] updateBid, long cutoffBid, long cutoffOldBid)
    {
        if (cutoffOldBid >= cutoffBid)
        {
            return updateBid;
        }

        BidsExtraLock.EnterReadLock();
        try
        {
            var extraCount = 0;

            foreach (var item in bidsExtra.Values)
            {
                if (item.Price >= cutoffOldBid && item.Price < cutoffBid)
                {
                    extraCount++;
                }
            }

            if (extraCount == 0)
            {
                return updateBid;
            }

            var baseLength = updateBid.Length;
            var newBid = new OrderBookEntry[baseLength + extraCount];
            Array.Copy(updateBid, 0, newBid, 0, baseLength);

            var index = baseLength;
            foreach (var item in bidsExtra.Values)
            {
                if (item.Price >= cutoffOldBid && item.Price < cutoffBid)
                {
                    newBid[index++] = item;
                }
            }

            return newBid;
        }
        finally
        {
            BidsExtraLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Entries are applied in array order, so a later entry for the same price overrides an earlier
    /// one.
    /// </summary>
    private void ExtraDiffUpdateApply(SortedDictionary<long, OrderBookEntry> bookSide, OrderBookEntry[] updateSide,
        ReaderWriterLockSlim rwLock)
    {
        rwLock.EnterWriteLock();
        try
        {
            foreach (var item in updateSide)
            {
                // A zero quantity deletes the level. Removing a price that is not stored does
                // nothing.
                if (item.Quantity == 0)
                {
                    bookSide.Remove(item.Price);
                }
                else
                {
                    bookSide[item.Price] = item;
                }
            }
        }
        finally
        {
            rwLock.ExitWriteLock();
        }
    }
}
