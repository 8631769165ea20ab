/*
 * Keeps a Binance Alpha spot order book in which quotes count only on the visible side of the last
 * trade price: bids at or below it and asks at or above it. Trade ticks and REST tickers feed a
 * versioned visibility price under visibilityLock, and installing a snapshot or applying a diff
 * copies it into LastTickPrice before best prices are recomputed. A generation counter, bumped by
 * each snapshot install and each Clear, lets stale snapshots be refused. An invalid or early diff
 * leads to a forced clear and a single pending snapshot request. Locks in this class are taken
 * visibilityLock first, then asks, then bids.
 */
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.Exceptions;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.BinanceAlpha.MarketData;

sealed class BinanceAlphaSpotOrderBook : OrderBook
{
    readonly Lock visibilityLock = new();
    /// <summary>
    /// Bumped on each snapshot install and each Clear. A snapshot update carrying a different
    /// generation is refused.
    /// </summary>
    long snapshotGeneration;
    /// <summary>
    /// The latest accepted trade or ticker price. Clear keeps it, so the next snapshot can restore
    /// visibility without waiting for a new trade.
    /// </summary>
    long? visibilityPrice;
    /// <summary>
    /// Increments on every accepted price change, so captured prices can be compared with
    /// snapshotVisibilityVersion.
    /// </summary>
    long visibilityVersion;
    /// <summary>
    /// The visibilityVersion that LastTickPrice currently reflects. A diff carrying an older
    /// version does not overwrite LastTickPrice.
    /// </summary>
    long snapshotVisibilityVersion;
    DateTime? lastVisibilityTradeTime;
    long? lastVisibilityAggregateTradeId;
    long? lastVisibilityTradeId;
    /// <summary>
    /// Set while a snapshot request from DiffProcessAsync is outstanding, so further failing diffs
    /// do not start another one.
    /// </summary>
    bool rateLimiterRestorePending;

    public BinanceAlphaSpotOrderBook(Symbol symbol) : base(symbol)
    {
    }

    public override bool IsAllowCrossed => true;

    internal long Generation
    {
        get
        {
            lock (visibilityLock)
            {
                return snapshotGeneration;
            }
        }
    }

    public override OrderBookUpdate GetCurrentSnapshot()
    {
        lock (visibilityLock)
        {
            AsksLock.EnterReadLock();
            try
            {
                BidsLock.EnterReadLock();
                try
                {
                    var askEntries = new OrderBookEntry[asks.Count];
                    var bidEntries = new OrderBookEntry[bids.Count];
                    asks.Values.CopyTo(askEntries, 0);
                    bids.Values.CopyTo(bidEntries, 0);

                    return new BinanceAlphaSpotOrderBookUpdate
                    {
                        LastUpdateId = LastSequenceNumber,
                        Asks = askEntries,
                        Bids = bidEntries,
                        IsSnapshot = true,
                        VisibilityPrice = LastTickPrice <= 0 ? (long?)null : LastTickPrice,
                        VisibilityVersion = snapshotVisibilityVersion,
                        SnapshotGeneration = snapshotGeneration
                    };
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
    }

    public override long GetAsksBalances(bool inUsd) => GetVisibleBalance(false, inUsd);

    public override long GetBidsBalances(bool inUsd) => GetVisibleBalance(true, inUsd);

    /// <summary>
    /// Example with lastTickPrice 100: a bid at 99 or 100 is visible and a bid at 101 is not; an
    /// ask at 100 or 101 is visible and an ask at 99 is not.
    /// </summary>
    internal static bool IsVisibleAlphaQuote(bool isBid, long price, long lastTickPrice) =>
        isBid ? price <= lastTickPrice : price >= lastTickPrice;

    internal void CaptureVisibility(BinanceAlphaSpotOrderBookUpdate update)
    {
        lock (visibilityLock)
        {
            update.VisibilityPrice = visibilityPrice;
            update.VisibilityVersion = visibilityVersion;
        }
    }

    internal bool TryAcceptVisibilityTrade(Tick tick, long? aggregateTradeId, long? lastTradeId = null)
    {
        lock (visibilityLock)
        {
            // Negative ids count as absent.
            lastTradeId = lastTradeId >= 0 ? lastTradeId : null;
            aggregateTradeId = aggregateTradeId >= 0 ? aggregateTradeId : null;

            if (tick.Price <= 0 || tick.TradeTime == default)
                return false;

            // Once a trade id has been recorded, a tick that has no trade id, or one not above the
            // recorded id, is refused.
            if (lastVisibilityTradeId.HasValue &&
                (!lastTradeId.HasValue || lastTradeId.Value <= lastVisibilityTradeId.Value))
                return false;

            if (lastVisibilityTradeTime.HasValue)
            {
                // Example: the last tick was accepted at time T with aggregate id 10. A tick at T
                // with id 11 passes, while one at T with id 10, or one at an earlier time, fails.
                // At the same time with no comparable id pair the order cannot be told, so that
                // tick is refused.
                if (tick.TradeTime < lastVisibilityTradeTime.Value ||
                    lastVisibilityAggregateTradeId.HasValue && aggregateTradeId.HasValue &&
                    aggregateTradeId.Value <= lastVisibilityAggregateTradeId.Value)
                    return false;

                if (tick.TradeTime == lastVisibilityTradeTime.Value &&
                    (!lastVisibilityAggregateTradeId.HasValue || !aggregateTradeId.HasValue) &&
                    (!lastVisibilityTradeId.HasValue || !lastTradeId.HasValue))
                    return false;
            }

            lastVisibilityTradeTime = tick.TradeTime;
            lastVisibilityAggregateTradeId = aggregateTradeId;
            // A tick without a trade id keeps the earlier trade id, so the ordering check above
            // still applies.
            lastVisibilityTradeId = lastTradeId ?? lastVisibilityTradeId;
            visibilityPrice = tick.Price;
            visibilityVersion++;
            return true;
        }
    }

    internal bool IsDuplicateVisibilityTrade(DateTime tradeTime, long? aggregateTradeId)
    {
        lock (visibilityLock)
        {
            // Only an equal aggregate id at an equal time counts as a duplicate. With no aggregate
            // id, nothing is a duplicate.
            return aggregateTradeId.HasValue &&
                   lastVisibilityAggregateTradeId == aggregateTradeId &&
                   lastVisibilityTradeTime == tradeTime;
        }
    }

    internal bool TryAcceptRestVisibility(long? tickerPrice, long? lastTradeId)
    {
        lock (visibilityLock)
        {
            lastTradeId = lastTradeId >= 0 ? lastTradeId : null;

            // Returns false only when the ticker has no usable trade id and no visibility price
            // exists yet. Every other path returns true, whether or not the price was taken.
            if (tickerPrice is null or <= 0L)
                return true;

            if (!lastTradeId.HasValue)
                return visibilityPrice.HasValue;

            // The ticker is ignored when its trade id is not newer than the last one. It is also
            // ignored when trades were accepted by time without any trade id, since the two cannot
            // be ordered.
            if (lastVisibilityTradeId.HasValue && lastTradeId.Value <= lastVisibilityTradeId.Value ||
                lastVisibilityTradeTime.HasValue && !lastVisibilityTradeId.HasValue)
                return true;

            visibilityPrice = tickerPrice;
            lastVisibilityTradeId = lastTradeId;
            visibilityVersion++;
            return true;
        }
    }

    internal bool TryInstallSnapshot(OrderBookUpdate snapshotData)
    {
        lock (visibilityLock)
        {
            var update = snapshotData as BinanceAlphaSpotOrderBookUpdate;

            // A snapshot is refused if it is not marked as a snapshot, if it comes from another
            // generation, or if it is older than the current sequence once a snapshot is set. An
            // update with no generation skips the generation check.
            if (!snapshotData.IsSnapshot ||
                update?.SnapshotGeneration is { } generation && generation != snapshotGeneration ||
                SnapshotSet && snapshotData.LastUpdateId < LastSequenceNumber)
                return false;

            LockBalanceWriter();
            try
            {
                // The snapshot's price is taken only when no trade or ticker has set one.
                if (!visibilityPrice.HasValue && update?.VisibilityPrice > 0)
                {
                    visibilityPrice = update.VisibilityPrice;
                    visibilityVersion++;
                }

                // This must run before BalanceProcess, which reads LastTickPrice to pick the best
                // prices. With no visibility price it is 0, and both best prices become 0.
                LastTickPrice = visibilityPrice.GetValueOrDefault();
                snapshotVisibilityVersion = visibilityVersion;

                // Writes the effective price and version back, so the caller sees what was
                // installed.
                if (update != null)
                {
                    update.VisibilityPrice = visibilityPrice;
                    update.VisibilityVersion = snapshotVisibilityVersion;
                }

                asks.Clear();
                bids.Clear();
                BalanceProcess(asks, snapshotData.Asks, false, ref _bestAsk);
                BalanceProcess(bids, snapshotData.Bids, true, ref _bestBid);
                LastSequenceNumber = snapshotData.LastUpdateId;
                FirstIncrementSet = false;
                SnapshotSet = true;
                // Any other snapshot captured under the old generation is refused from here on.
                snapshotGeneration++;
                UpdateTime = DateTime.UtcNow;
            }
            finally
            {
                UnlockBalanceWriter();
            }

            return true;
        }
    }

    protected override async Task DiffProcessAsync(OrderBookUpdate updateData)
    {
        OrderBookRestoreReasons? restoreReason = null;

        lock (visibilityLock)
        {
            if (IsRateLimiterBan)
                return;

            if (SnapshotSet)
            {
                // Stale updates, and a repeat of the last applied id after the first increment,
                // are dropped without a restore.
                if (updateData.ShouldBeDropped(LastSequenceNumber) ||
                    FirstIncrementSet && updateData.LastUpdateId == LastSequenceNumber)
                    return;

                if (!FirstIncrementSet && !updateData.IsFirstProcessedIncrementUpdateValid(LastSequenceNumber))
                {
                    restoreReason = OrderBookRestoreReasons.InvalidFirstIncrement;
                }
                else if (FirstIncrementSet && !updateData.IsIncrementUpdateValid(LastSequenceNumber))
                {
                    restoreReason = OrderBookRestoreReasons.InvalidIncrement;
                }
                else
                {
                    LockBalanceWriter();
                    try
                    {
                        // The update's price replaces LastTickPrice only if it was captured at or
                        // after the version already applied. This keeps an update captured before
                        // a newer snapshot from rolling the price back.
                        if (updateData is BinanceAlphaSpotOrderBookUpdate update &&
                            update.VisibilityPrice > 0 &&
                            update.VisibilityVersion >= snapshotVisibilityVersion)
                        {
                            LastTickPrice = update.VisibilityPrice.Value;
                            snapshotVisibilityVersion = update.VisibilityVersion;
                        }

                        BalanceProcess(asks, updateData.Asks, false, ref _bestAsk);
                        BalanceProcess(bids, updateData.Bids, true, ref _bestBid);
                        LastSequenceNumber = updateData.LastUpdateId;
                        FirstIncrementSet = true;
                        UpdateTime = DateTime.UtcNow;
                    }
                    finally
                    {
                        UnlockBalanceWriter();
                    }

                    return;
                }
            }

            // Reached when no snapshot is set or when the sequence is invalid. Only one restore
            // runs at a time, and only if RateLimiterProcess allows it; the forced Clear empties
            // the book before the new snapshot is requested.
            if (rateLimiterRestorePending || !RateLimiterProcess())
                return;

            rateLimiterRestorePending = true;
            Clear(true);
        }

        // The request is awaited outside visibilityLock, because await is not allowed inside a
        // lock statement. The pending flag is cleared in finally, so a failed request does not
        // block later restores.
        try
        {
            // Only sequence failures are logged. A diff that arrives before any snapshot restores
            // without a log entry.
            if (restoreReason.HasValue)
                ProgramCore.LogManager.Logging(
                    AppNotification.OrderBookResotre,
                    new object[] { Symbol.ToString(), EnumExtension.GetDescription(restoreReason.Value) },
                    null);

            await Symbol.RequestOrderbookSnapshot().ConfigureAwait(false);
        }
        finally
        {
            lock (visibilityLock)
            {
                rateLimiterRestorePending = false;
            }
        }
    }

    protected override void SnapshotProcess(OrderBookUpdate snapshotData) => TryInstallSnapshot(snapshotData);

    // Shared writer lock order for any cross-book update: Ask partition, then Bid partition.
    protected override void Clear(bool isForced = false)
    {
        lock (visibilityLock)
        {
            // Without isForced, Clear does nothing unless the book is processing.
            if (!IsProcessing && !isForced)
                return;

            LockBalanceWriter();
            try
            {
                asks.Clear();
                bids.Clear();
                _bestAsk = 0;
                _bestBid = 0;
                LastSequenceNumber = 0;
                SnapshotSet = false;
                FirstIncrementSet = false;
                LastTickPrice = 0;
                // visibilityPrice and visibilityVersion survive. Only the book and its applied
                // tick price are reset.
                snapshotVisibilityVersion = visibilityVersion;
                // Snapshots carrying the generation from before the clear are refused afterwards.
                snapshotGeneration++;
            }
            finally
            {
                UnlockBalanceWriter();
            }
        }
    }

    long GetVisibleBalance(bool isBid, bool inUsd)
    {
        long lastTickPrice;
        OrderBookEntry[] entries;

        lock (visibilityLock)
        {
            // The price and the side array are taken under visibilityLock and summed outside it.
            // With no tick price nothing is visible, and the balance is 0.
            lastTickPrice = LastTickPrice;
            if (lastTickPrice <= 0)
                return 0;

            entries = isBid ? Bids : Asks;
        }

        decimal balance = 0;
        foreach (var entry in entries)
        {
            if (IsVisibleAlphaQuote(isBid, entry.Price, lastTickPrice))
                balance += inUsd ? (decimal)entry.Quantity * Symbol.GetRealPrice(entry.Price) : entry.Quantity;
        }

        return (long)balance;
    }

    void LockBalanceWriter()
    {
        AsksLock.EnterWriteLock();
        try
        {
            BidsLock.EnterWriteLock();
        }
        catch
        {
            AsksLock.ExitWriteLock();
            throw;
        }
    }

    void UnlockBalanceWriter()
    {
        // The locks are released in the reverse order of acquisition.
        BidsLock.ExitWriteLock();
        AsksLock.ExitWriteLock();
    }

    void BalanceProcess(SortedDictionary<long, OrderBookEntry> side, OrderBookEntry[] entries, bool isBid, ref long bestPrice)
    {
        foreach (var entry in entries)
        {
            // A zero quantity removes the price level, and any other quantity replaces it.
            if (entry.Quantity == 0)
                side.Remove(entry.Price);
            else
                side[entry.Price] = entry;
        }

        long best = 0;
        var lastTickPrice = LastTickPrice;
        if (lastTickPrice <= 0)
        {
            Volatile.Write(ref bestPrice, 0);
            return;
        }

        // The best price is the first visible key in the dictionary's own order, or 0 when none is
        // visible. It is published with Volatile.Write.
        foreach (var pair in side)
        {
            if (IsVisibleAlphaQuote(isBid, pair.Key, lastTickPrice))
            {
                best = pair.Key;
                break;
            }
        }

        Volatile.Write(ref bestPrice, best);
    }
}
