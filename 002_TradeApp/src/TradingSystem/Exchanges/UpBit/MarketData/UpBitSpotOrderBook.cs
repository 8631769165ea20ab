/*
 * Keeps an UpBit spot order book and turns each full book it receives into a diff against the last
 * levels seen. Per-side caches map price to quantity. OptimizeArray compares an incoming side with
 * its cache, emits only new or changed levels plus zero-quantity entries for prices that have
 * disappeared, and updates the cache to match. Snapshots prime the caches through SnapshotProcess,
 * and Clear empties them so the next book is passed through whole.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.UpBit;

namespace TradeApp.TradingSystem.Exchanges.UpBit.MarketData;

internal sealed class UpBitSpotOrderBook : OrderBook
{
    private readonly Dictionary<long, long> _bidCache = new Dictionary<long, long>(128);
    private readonly Dictionary<long, long> _askCache = new Dictionary<long, long>(128);
    private readonly HashSet<long> _processedLevels = new HashSet<long>(128);
    private readonly ArrayPool<OrderBookEntry> _entryPool = ArrayPool<OrderBookEntry>.Shared;
    private readonly ArrayPool<long> _priceBuffer = ArrayPool<long>.Shared;

    /************************************************************************************************************************/

    public UpBitSpotOrderBook(Symbol symbol) : base(symbol)
    {

    }

    /************************************************************************************************************************/

    public override OrderBookUpdate GetCurrentSnapshot()
    {
        return new UpBitSpotOrderBookUpdate()
        {
            PreviousUpdateID = -1,
            LastUpdateId = LastSequenceNumber,
            Asks = Asks,
            Bids = Bids,
            IsSnapshot = true
        };
    }

    /************************************************************************************************************************/

    public void ConvertToIncrement(ref UpBitSpotOrderBookUpdate orderBookUpdate)
    {
        // Until IsProcessing is true, the update is left as a full snapshot and the caches are not
        // touched.
        if (!IsProcessing) return;

        orderBookUpdate.Bids = OptimizeArray(orderBookUpdate.Bids, _bidCache);
        orderBookUpdate.Asks = OptimizeArray(orderBookUpdate.Asks, _askCache);
        orderBookUpdate.IsSnapshot = false;
    }

    /************************************************************************************************************************/

    protected override void SnapshotProcess(OrderBookUpdate snapshotData)
    {
        // The caches take the snapshot's levels, so the next full book removes the ones it lacks.
        OptimizeArray(snapshotData.Bids, _bidCache);
        OptimizeArray(snapshotData.Asks, _askCache);
        base.SnapshotProcess(snapshotData);
    }

    protected override void Clear(bool isForced = false)
    {
        _bidCache.Clear();
        _askCache.Clear();
        _processedLevels.Clear();
        base.Clear(isForced);
    }

    /************************************************************************************************************************/

    private OrderBookEntry[] OptimizeArray(OrderBookEntry[] incoming, Dictionary<long, long> cache)
    {
        // Example: a cache of {100:5, 101:3} and incoming [(100,5), (102,2)] give [(102,2),
        // (101,0)] and leave the cache as {100:5, 102:2}. Changed levels come first in input
        // order; removals follow in cache enumeration order.
        _processedLevels.Clear();
        // The incoming levels plus every cached price that could vanish bound the output size, so
        // writes into the rented array cannot overflow it.
        var maxPossibleLength = incoming.Length + cache.Count;
        var tempResult = _entryPool.Rent(maxPossibleLength);
        var toRemoveBuffer = _priceBuffer.Rent(cache.Count);

        var resultCount = 0;
        var removeCount = 0;

        try
        {
            foreach (var item in incoming)
            {
                _processedLevels.Add(item.Price);
                if (!cache.TryGetValue(item.Price, out var existing) || existing != item.Quantity)
                {
                    tempResult[resultCount++] = item;
                    cache[item.Price] = item.Quantity;
                }
            }

            foreach (var price in cache.Keys)
            {
                if (!_processedLevels.Contains(price))
                {
                    tempResult[resultCount++] = new OrderBookEntry(price, 0);
                    // Removals are collected here and applied after the loop, because the cache
                    // cannot be modified while its keys are being enumerated.
                    toRemoveBuffer[removeCount++] = price;
                }
            }

            for (int i = 0; i < removeCount; i++)
            {
                cache.Remove(toRemoveBuffer[i]);
            }

            // Rented arrays can be longer than requested and are returned without clearing, so
            // only the first resultCount entries are copied into a result of exact size.
            var finalResult = new OrderBookEntry[resultCount];
            Array.Copy(tempResult, 0, finalResult, 0, resultCount);
            return finalResult;
        }
        finally
        {
            _entryPool.Return(tempResult, clearArray: false);
            _priceBuffer.Return(toRemoveBuffer, clearArray: false);
        }
    }
}
