/*
 * Keeps one symbol's Coinbase book in step by tracking message sequence numbers and a shared
 * synchronization object. TryAcceptMessage drops stale messages and invalidates on a gap.
 * CreateUpdate merges this symbol's events into one update. A snapshot starts a fresh
 * synchronization, and an update that arrives without a valid one invalidates the book and returns
 * null. Invalidate calls invalidateBook once per pending reset, and RequestSnapshotIfNeeded calls
 * requestSnapshot once per pending reset. A snapshot or Reset clears both flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.Socket;

namespace TradeApp.TradingSystem.Exchanges.Coinbase.MarketData;

/// <summary>
/// Coinbase order book stream using Advanced Trade sequence_num for gap detection
/// </summary>
internal sealed class CoinbaseOrderBookStream
{
    private readonly Action invalidateBook;
    private readonly Action requestSnapshot;
    private CoinbaseOrderBookSynchronization synchronization;
    private long? lastSequenceNumber;
    private bool isPendingReset;
    private bool snapshotRequested;

    public CoinbaseOrderBookStream(Symbol symbol, Action invalidateBook, Action requestSnapshot)
    {
        Symbol = symbol;
        this.invalidateBook = invalidateBook;
        this.requestSnapshot = requestSnapshot;
    }

    public Symbol Symbol { get; }

    public bool TryAcceptMessage(long sequence)
    {
        // With last sequence 10, a sequence of 10 or 9 is rejected. A sequence of 12 is accepted,
        // but it first invalidates the book because 11 was skipped. The first message is accepted
        // without a gap check.
        if (sequence < 0 || (lastSequenceNumber.HasValue && sequence <= lastSequenceNumber.Value))
            return false;
        if (lastSequenceNumber.HasValue && sequence - lastSequenceNumber.Value != 1)
            Invalidate();
        lastSequenceNumber = sequence;
        return true;
    }

    public CoinbaseOrderBookUpdate CreateUpdate(CoinbaseSocketMessage<CoinbaseOrderBookEvent[]> message)
    {
        CoinbaseOrderBookEvent rawBook = null;
        foreach (var candidate in message.Events)
        {
            // Events for other symbols are skipped. A match on either the plain name or the
            // websocket name counts.
            if (!string.Equals(candidate.Symbol, Symbol.Name, StringComparison.Ordinal) &&
                !string.Equals(candidate.Symbol, Symbol.WebSocketName, StringComparison.Ordinal)) continue;
            if (candidate.Book is null) throw new InvalidOperationException("Coinbase book event has no updates");
            var isEventSnapshot = string.Equals(candidate.EventType, "snapshot", StringComparison.OrdinalIgnoreCase);
            if (!isEventSnapshot && !string.Equals(candidate.EventType, "update", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Unsupported Coinbase book event: " + candidate.EventType);
            // A snapshot replaces anything merged so far. Later updates are appended after it in
            // event order.
            if (rawBook is null || isEventSnapshot) rawBook = candidate;
            else
            {
                var combined = new List<CoinbaseOrderbookUpdateEntry>(rawBook.Book.Count + candidate.Book.Count);
                combined.AddRange(rawBook.Book);
                combined.AddRange(candidate.Book);
                // The with expression copies the event record with the combined list, so the
                // incoming event is not modified.
                rawBook = rawBook with { Book = combined };
            }
        }

        if (rawBook is null) return null;
        var isSnapshot = string.Equals(rawBook.EventType, "snapshot", StringComparison.OrdinalIgnoreCase);
        // A null synchronization also fails this check, so updates before the first snapshot
        // trigger invalidation.
        if (!isSnapshot && synchronization?.IsValid != true)
        {
            Invalidate();
            return null;
        }

        var update = (CoinbaseOrderBookUpdate)CoinbaseOrderBookMapper.ToOrderBookUpdate(rawBook, Symbol);
        update.IsSnapshot = isSnapshot;
        update.LastUpdateId = message.Sequence;
        // For a snapshot, this is still the old synchronization's last sequence, because the new
        // object is created below.
        update.PreviousUpdateID = synchronization?.LastSequence;
        if (isSnapshot)
        {
            // Updates already handed out share this object, so marking it invalid also marks them
            // stale.
            if (synchronization is not null) synchronization.IsValid = false;
            synchronization = new CoinbaseOrderBookSynchronization();
            isPendingReset = false;
            snapshotRequested = false;
        }
        // The sequence is recorded on the shared object, so the next update's PreviousUpdateID
        // chains from this message.
        synchronization.LastSequence = message.Sequence;
        update.Synchronization = synchronization;
        return update;
    }

    public void Invalidate()
    {
        if (synchronization is not null) synchronization.IsValid = false;
        // Repeated gaps within one reset call invalidateBook only once.
        if (isPendingReset) return;
        isPendingReset = true;
        invalidateBook();
    }

    public void RequestSnapshotIfNeeded()
    {
        if (!isPendingReset || snapshotRequested) return;
        snapshotRequested = true;
        requestSnapshot();
    }

    public void Reset()
    {
        // Invalidate runs first so that the current synchronization and the book are marked
        // invalid before the state is cleared. Clearing isPendingReset afterwards lets the next
        // gap invalidate the book again.
        Invalidate();
        lastSequenceNumber = null;
        synchronization = null;
        isPendingReset = false;
        snapshotRequested = false;
    }
}
