/*
 * Extends the generic order book update with a first update ID and per-entry sequence numbers, so
 * its checks work on the range FirstUpdateID..LastUpdateId. An update fits after a given ID when
 * its range reaches the next ID and extends past it. Updates ending at or before that ID are
 * dropped. WithoutAppliedChanges trims an overlapping update down to entries newer than a previous
 * ID.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;

internal sealed class KucoinSpotOrderBookUpdate : OrderBookUpdate {
    public KucoinSpotOrderBookUpdate() {
        AskSequences = [];
        BidSequences = [];
    }

    public long FirstUpdateID { get; set; }
    
    public long[] AskSequences { get; set; }
    
    public long[] BidSequences { get; set; }

    /// <summary>
    /// With lastSnapshotUpdateID 100, range 95..105 is valid, 102..105 leaves a gap and fails, and
    /// 90..100 fails as already covered.
    /// </summary>
    public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID) {
        return FirstUpdateID <= lastSnapshotUpdateID + 1 && LastUpdateId > lastSnapshotUpdateID;
    }

    public override bool IsIncrementUpdateValid(long lastUpdateID) {
        return FirstUpdateID <= lastUpdateID + 1 && LastUpdateId > lastUpdateID;
    }

    public override bool ShouldBeDropped(long lastUpdateID) {
        return LastUpdateId <= lastUpdateID;
    }

    public override bool ShouldBeDroppedByDOM(long lastUpdateID) {
        return LastUpdateId <= lastUpdateID;
    }

    public override OrderBookUpdate WithoutAppliedChanges(long previousUpdateID) {
        // Returns itself for snapshots, for updates starting after previousUpdateID, or when
        // sequence counts differ from entry counts, since entries can't then be paired with
        // sequences.
        if (IsSnapshot || FirstUpdateID > previousUpdateID || AskSequences.Length != Asks.Length ||
            BidSequences.Length != Bids.Length) {
            return this;
        }

        // The copy begins at previousUpdateID + 1, right after what was already applied.
        return new KucoinSpotOrderBookUpdate {
            FirstUpdateID = previousUpdateID + 1,
            LastUpdateId = LastUpdateId,
            PreviousUpdateID = PreviousUpdateID,
            IsExtraUpdate = IsExtraUpdate,
            Asks = ExtractAppliedEntries(Asks, AskSequences, previousUpdateID),
            Bids = ExtractAppliedEntries(Bids, BidSequences, previousUpdateID)
        };
    }

    private static OrderBookEntry[] ExtractAppliedEntries(OrderBookEntry[] items, long[] sequences,
        long previousUpdateID) {
        // The first pass counts entries whose sequence is above previousUpdateID, to size the
        // result.
        var newArrayCount = 0;

        for (var i = 0; i < sequences.Length; i++) {
            if (sequences[i] <= previousUpdateID) {
                continue;
            }

            newArrayCount++;
        }

        // if none of the entries was applied yet, we don't need to create new arrays and copy the data
        if (newArrayCount == items.Length) {
            return items;
        }

        // If every entry is already applied, for example sequences 98 and 99 with previousUpdateID
        // 100, the result is an empty array.
        if (newArrayCount == 0) {
            return [];
        }

        var itemsProcess = new OrderBookEntry[newArrayCount];

        var j = 0;
        // The second pass copies the survivors in order. With sequences 99, 101, 102 and
        // previousUpdateID 100, entries 1 and 2 are kept.
        for (var i = 0; i < sequences.Length; i++) {
            if (sequences[i] <= previousUpdateID) {
                continue;
            }

            itemsProcess[j++] = items[i];
        }

        return itemsProcess;
    }
}
