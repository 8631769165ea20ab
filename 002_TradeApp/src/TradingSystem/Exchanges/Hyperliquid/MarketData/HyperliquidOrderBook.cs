/*
 * Keeps a per-side map from price to quantity and treats each exchange message as the full current
 * set of levels. Each message is converted into the increments the base OrderBook applies: a new
 * or changed level passes through, and a level missing from the message is emitted with quantity
 * zero and dropped from the map. Snapshots seed the maps before the base class applies them, and
 * Clear empties them. Increments are checked against the last sequence number, and a failed check
 * starts a book restore.
 */
using System.Buffers;
using TradeApp.Core;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid.MarketData;

    internal sealed class HyperliquidOrderBook : OrderBook
    {
        /// <summary>
        /// Each side stores the last full level set as a price-to-quantity map, both as long, and
        /// this is the baseline for the next diff.
        /// </summary>
        private readonly Dictionary<long, long> _askLevels;
        private readonly Dictionary<long, long> _bidLevels;
        /// <summary>
        /// A scratch set is reused by every diff call to record which prices the current message
        /// holds, so two diff calls must not overlap.
        /// </summary>
        private readonly HashSet<long> _updatedPrices;
        private readonly ArrayPool<OrderBookEntry> _arrayPool;
        private readonly ArrayPool<long> _priceArrayPool;

        public HyperliquidOrderBook(Symbol symbol) : base(symbol)
        {
            _askLevels = new Dictionary<long, long>(128);
            _bidLevels = new Dictionary<long, long>(128);
            _updatedPrices = new HashSet<long>(128);
            _arrayPool = ArrayPool<OrderBookEntry>.Shared;
            _priceArrayPool = ArrayPool<long>.Shared;
        }

        /// <summary>
        /// The snapshot carries PreviousUpdateID -1 and the Asks and Bids as they currently stand.
        /// </summary>
        public override OrderBookUpdate GetCurrentSnapshot()
        {
            return new HyperliquidOrderBookUpdate
            {
                PreviousUpdateID = -1,
                LastUpdateId = LastSequenceNumber,
                Asks = Asks,
                Bids = Bids,
                IsSnapshot = true
            };
        }

        /// <summary>
        /// Rewrites a message in place, and only while IsProcessing. Until a snapshot is set, the
        /// message is flagged as a snapshot. Example: bids {100:5, 101:3} against stored {100:5,
        /// 99:2} become {101:3, 99:0}.
        /// </summary>
        public void ConvertToIncrement(ref HyperliquidOrderBookUpdate orderBookUpdate)
        {
            if (!IsProcessing)
                return;

            orderBookUpdate.IsSnapshot = !SnapshotSet;
            orderBookUpdate.Bids = GetOrderBookIncrementsByQuantity(orderBookUpdate.Bids, _bidLevels);
            orderBookUpdate.Asks = GetOrderBookIncrementsByQuantity(orderBookUpdate.Asks, _askLevels);
        }

        protected override void SnapshotProcess(OrderBookUpdate snapshotData)
        {
            // The levels take the snapshot's (before SnapshotSet shows), so the next full book
            // removes the ones it lacks.
            GetOrderBookIncrementsByQuantity(snapshotData.Bids, _bidLevels);
            GetOrderBookIncrementsByQuantity(snapshotData.Asks, _askLevels);
            base.SnapshotProcess(snapshotData);
        }

        protected override void Clear(bool isForced = false)
        {
            _askLevels.Clear();
            _bidLevels.Clear();
            _updatedPrices.Clear();
            base.Clear(isForced);
        }

        /// <summary>
        /// An update is rejected before any snapshot exists, or when ShouldBeDropped reports it
        /// stale against LastSequenceNumber. A failed sequence check on the first or a later
        /// increment starts a restore and drops the update.
        /// </summary>
        protected override async Task<bool> DiffValidateAsync(OrderBookUpdate updateData)
        {
            if (!SnapshotSet || updateData.ShouldBeDropped(LastSequenceNumber))
                return false;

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
        /// The rented buffers are sized for the worst case, where every incoming level changes and
        /// every stored level is removed. Removed prices are collected first, because the map
        /// cannot change while its keys are being enumerated.
        /// </summary>
        private OrderBookEntry[] GetOrderBookIncrementsByQuantity(OrderBookEntry[] incomeOrderBookEntries,
            Dictionary<long, long> orderBookLevels)
        {
            _updatedPrices.Clear();

            var maxSize = incomeOrderBookEntries.Length + orderBookLevels.Count;

            var newEntries = _arrayPool.Rent(maxSize);
            var removedPriceArray = _priceArrayPool.Rent(orderBookLevels.Count);

            var newEntriesSize = 0;
            var removedPriceArraySize = 0;
            try
            {
                // Process incoming entries
                foreach (var incomeOrderBookEntry in incomeOrderBookEntries)
                {
                    // Every incoming price is recorded, even an unchanged one, so the loop below
                    // does not treat it as removed.
                    _updatedPrices.Add(incomeOrderBookEntry.Price);
                    if (!orderBookLevels.TryGetValue(incomeOrderBookEntry.Price, out var currentSize) ||
                        currentSize != incomeOrderBookEntry.Quantity)
                    {
                        newEntries[newEntriesSize++] = incomeOrderBookEntry;
                        orderBookLevels[incomeOrderBookEntry.Price] = incomeOrderBookEntry.Quantity;
                    }
                }

                // Remove entries that are in the current dictionary but not in the update
                foreach (var existingPrice in orderBookLevels.Keys)
                {
                    if (!_updatedPrices.Contains(existingPrice))
                    {
                        newEntries[newEntriesSize++] = new OrderBookEntry(existingPrice, 0);
                        removedPriceArray[removedPriceArraySize++] = existingPrice;
                    }
                }

                for (var i = 0; i < removedPriceArraySize; i++)
                {
                    orderBookLevels.Remove(removedPriceArray[i]);
                }

                // Pooled arrays can be longer than requested, so only the counted prefix is copied
                // into a fresh array.
                var result = new OrderBookEntry[newEntriesSize];
                for (var i = 0; i < newEntriesSize; i++)
                {
                    result[i] = newEntries[i];
                }

                return result;
            }
            finally
            {
                // The buffers go back to the shared pools, and callers only ever hold the fresh
                // result array, never pooled memory.
                _arrayPool.Return(newEntries);
                _priceArrayPool.Return(removedPriceArray);
            }
        }
    }
