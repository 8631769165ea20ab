using TradeApp.Models.TradingSystem;

namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>The order book's updates as the tick loop hands them in: sequencing, catch-up and resync.</summary>
internal sealed partial class DomViewModel
{
    /// <summary>Increments that came before the symbol's book was ready, applied after its first snapshot.</summary>
    private readonly Queue<OrderBookUpdate> _pendingOrderBookUpdates = new();

    /// <summary>
    /// On a combined book, the edges of its regular part (deepest bid and ask) that the deeper extra
    /// levels are cut against; null on other books.
    /// </summary>
    private OrderBookPriceSet? _visibleBestPrices;

    /// <summary>True once a snapshot has been merged (the last applied update id is set).</summary>
    private bool OrderBookInitialized => _lastUpdateId != 0;

    /// <summary>
    /// Merges one update of the symbol's book. Before the first snapshot, increments wait until the
    /// symbol's book is ready and the DOM starts from its current snapshot. After that, increments
    /// that are already covered are dropped, chained ones are merged, and a gap resyncs from the
    /// symbol's current book once it has reached the update.
    /// </summary>
    private void OrderBookUpdated(OrderBookUpdate update)
    {
        var symbol = Symbol;
        if (symbol == null)
            return;

        if (update.IsSnapshot)
        {
            _pendingOrderBookUpdates.Clear();
            UpdateOrderBookBySnapshot(update);
            return;
        }

        if (!OrderBookInitialized)
        {
            if (!update.IsExtraUpdate)
                _pendingOrderBookUpdates.Enqueue(update);

            if (!symbol.OrderBook.IsReady || !ApplyCurrentOrderBookSnapshot())
                return;

            // The snapshot already holds what the queued increments up to its id changed.
            var first = true;
            while (_pendingOrderBookUpdates.TryDequeue(out var pending))
            {
                if (pending.LastUpdateId <= _lastUpdateId)
                    continue;

                if (first ? pending.IsFirstProcessedIncrementUpdateValid(_lastUpdateId) : pending.IsIncrementUpdateValid(_lastUpdateId))
                {
                    first = false;
                    UpdateOrderBookBySnapshot(pending);
                }
            }

            return;
        }

        if (update.IsExtraUpdate)
        {
            UpdateOrderBookBySnapshot(update);
            return;
        }

        if (update.ShouldBeDroppedByDOM(_lastUpdateId))
            return;

        if (update.IsIncrementUpdateValid(_lastUpdateId))
        {
            UpdateOrderBookBySnapshot(update.WithoutAppliedChanges(_lastUpdateId));
            return;
        }

        // A gap: the symbol's own book is the source of truth. Until it has reached this update,
        // the DOM waits as before its first snapshot.
        var snapshot = symbol.OrderBook.GetCurrentSnapshot();
        if (snapshot.LastUpdateId >= update.LastUpdateId)
        {
            UpdateOrderBookBySnapshot(snapshot);
        }
        else
        {
            _lastUpdateId = 0;
            _pendingOrderBookUpdates.Enqueue(update);
        }
    }

    /// <summary>
    /// Catches up on the updates skipped while no control was attached: the book is rebuilt from the
    /// symbol's current snapshot, which raises the big-volume notifications of its levels again.
    /// </summary>
    private void RefreshBigVolumes()
    {
        BigVolumeNeedToUpdate = false;
        _pendingOrderBookUpdates.Clear();
        _lastUpdateId = 0;
        ApplyCurrentOrderBookSnapshot();
    }
    /// <summary>
    /// The best and worst prices are read again from the merged book's rows (after a snapshot or an
    /// update that may have emptied a side); an empty side gets its sentinels.
    /// </summary>
    private void SetBestPrice()
    {
        lock (OrderBookSyncRoot)
        {
            BestBid = Bids.Count > 0 ? Bids.Keys.Max() : long.MinValue;
            WorstBid = Bids.Count > 0 ? Bids.Keys.Min() : long.MaxValue;
            BestAsk = Asks.Count > 0 ? Asks.Keys.Min() : long.MaxValue;
            WorstAsk = Asks.Count > 0 ? Asks.Keys.Max() : long.MinValue;
        }
    }

    /// <summary>
    /// The centre of the book on rows of the given scale (the best prices' midpoint, or the one side
    /// present); null when the book is crossed or empty.
    /// </summary>
    private long? ToOptionalPrice(long scalePrice) =>
        DomAutoCentering.TryGetCenterPrice(BestBid, BestAsk, scalePrice, out var price) ? price : null;
}
