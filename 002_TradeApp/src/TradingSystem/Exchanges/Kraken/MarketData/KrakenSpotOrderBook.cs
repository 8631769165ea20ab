/*
 * Keeps a Kraken spot order book through the base OrderBook machinery and checks it against
 * Kraken's CRC32 checksum. DiffProcessAsync applies snapshot or diff levels to the shared asks and
 * bids dictionaries under their locks and trims each side to the subscribed depth. For some
 * non-snapshot updates it rebuilds the checksum string from the top ten levels per side and
 * compares it with the update's checksum. A mismatch, or a best ask below the best bid, triggers
 * RestoreOrderBookAsync. ShouldLogChecksumMismatch decides which updates get checked, which limits
 * the cost of building the checksum.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Kraken;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Spot;

namespace TradeApp.TradingSystem.Exchanges.Kraken.MarketData;

internal sealed class KrakenSpotOrderBook : OrderBook
{
    /// <summary>
    /// The maximum number of price levels TrimToDepth keeps on each side.
    /// </summary>
    private readonly int _subscriptionDepth;
    private readonly TimeSpan _checksumLogInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Together with _checksumLogCount, this throttles how often the checksum is verified.
    /// </summary>
    private DateTime _lastChecksumLogTime;
    private int _checksumLogCount;

    /// <summary>
    /// Initialize order book
    /// </summary>
    /// <param name="symbol">Symbol</param>
    /// <param name="subscriptionDepth">Orders count on ask and bid part of book</param>
    public KrakenSpotOrderBook(Symbol symbol, int subscriptionDepth) : base(symbol)
    {
        _subscriptionDepth = subscriptionDepth;
        _lastChecksumLogTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Gets current snapshot of an order book
    /// </summary>
    public override OrderBookUpdate GetCurrentSnapshot()
    {
        return new KrakenSpotOrderBookUpdate
        {
            LastUpdateId = this.LastSequenceNumber,
            Asks = Asks,
            Bids = Bids,
            IsSnapshot = true
        };
    }

    /// <summary>
    /// Normalize raw price/qty string in-place into buffer, skipping '.' chars.
    /// After this, ringBuffer contains digits without dot, with leading zeros removed.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void WriteNormalized(byte[] ringBuffer, ref int pos, string raw)
    {
        // Null or empty input writes nothing and leaves pos unchanged.
        if (string.IsNullOrEmpty(raw))
            return;

        // Write chars skipping '.'
        int start = pos;
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            // Characters are narrowed to bytes, which holds for the ASCII digits produced by
            // invariant number formatting; writes stop silently once the buffer is full.
            if (c != '.' && pos < ringBuffer.Length)
                ringBuffer[pos++] = (byte)c;
        }

        // Strip leading zeros (in range start..pos-2, preserve at least one digit)
        int leading = 0;
        // The last written character is never stripped, so "0" stays "0" while "0.0500" becomes
        // "00500" and then "500".
        for (int i = start; i < pos - 1; i++)
        {
            if (ringBuffer[i] != (byte)'0') break;
            leading++;
        }
        if (leading > 0)
        {
            int len = pos - start - leading;
            // Shifts the remaining characters left over the stripped zeros; pos then shrinks by
            // the same count.
            Buffer.BlockCopy(ringBuffer, start + leading, ringBuffer, start, len);
            pos -= leading;
        }
    }

    private bool ShouldLogChecksumMismatch()
    {
        var now = DateTime.UtcNow;
        // Returns true when 2 seconds have passed since the last true, or after 20 skipped calls
        // within that window. With updates every 10 ms, calls 1 to 20 return false and call 21
        // returns true and resets.
        if (now - _lastChecksumLogTime < _checksumLogInterval && _checksumLogCount < 20)
        {
            _checksumLogCount++;
            return false;
        }
        _lastChecksumLogTime = now;
        _checksumLogCount = 0;
        return true;
    }

    /// <summary>
    /// Kraken CRC32 checksum: top 10 ask levels + top 10 bid levels, normalized without decimal point.
    /// </summary>
    private int ComputeKrakenChecksum()
    {
        // 1024 bytes comfortably holds 20 levels with a price and a quantity each; Rent may return
        // a larger array, so only pos bytes are hashed.
        var buffer = ArrayPool<byte>.Shared.Rent(1024);
        try
        {
            int pos = 0;
            int asksTaken = 0;
            // Depends on the dictionary enumerating best levels first, the same order TrimToDepth
            // relies on.
            foreach (var kvp in asks)
            {
                if (asksTaken >= 10) break;
                // Stored long prices and quantities are converted back with Symbol.GetRealPrice
                // and GetRealQuantity before they are formatted.
                WriteNormalized(buffer, ref pos, Symbol.GetRealPrice(kvp.Value.Price).ToString(CultureInfo.InvariantCulture));
                WriteNormalized(buffer, ref pos, Symbol.GetRealQuantity(kvp.Value.Quantity).ToString(CultureInfo.InvariantCulture));
                asksTaken++;
            }

            int bidsTaken = 0;
            foreach (var kvp in bids)
            {
                if (bidsTaken >= 10) break;
                WriteNormalized(buffer, ref pos, Symbol.GetRealPrice(kvp.Value.Price).ToString(CultureInfo.InvariantCulture));
                WriteNormalized(buffer, ref pos, Symbol.GetRealQuantity(kvp.Value.Quantity).ToString(CultureInfo.InvariantCulture));
                bidsTaken++;
            }

            // The checksum covers asks followed by bids, concatenated with no separators.
            return Crc32.Compute(buffer.AsSpan(0, pos));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    protected override async Task DiffProcessAsync(OrderBookUpdate updateData)
    {
        // The sequence number is recorded before the levels are applied, including when the update
        // later ends in a restore.
        LastSequenceNumber = updateData.LastUpdateId;
        FirstIncrementSet = true;

        QuotesUpdate(asks, updateData.Asks, AsksLock, ref _bestAsk);
        QuotesUpdate(bids, updateData.Bids, BidsLock, ref _bestBid);

        // Trimming comes after the update, because a diff can add levels beyond the subscribed
        // depth.
        TrimToDepth(asks, AsksLock, ref _bestAsk, isAsk: true);
        TrimToDepth(bids, BidsLock, ref _bestBid, isAsk: false);

        UpdateTime = DateTime.UtcNow;

        // Snapshots skip the check; diffs are checked only when the throttle allows it.
        if (!updateData.IsSnapshot
            && updateData is KrakenSpotOrderBookUpdate krakenUpdate
            && ShouldLogChecksumMismatch())
        {
            var checksum = ComputeKrakenChecksum();
            if (checksum != (int)krakenUpdate.Checksum)
            {
                // Returning here stops the crossed-book check below from starting a second
                // restore.
                await RestoreOrderBookAsync(OrderBookRestoreReasons.ChecksumMismatch).ConfigureAwait(false);
                return;
            }
        }

        // A BestAsk of 0 means the ask side is empty, so the crossed-book test is skipped.
        if (BestAsk != 0 && BestAsk < BestBid)
        {
            await RestoreOrderBookAsync(OrderBookRestoreReasons.BidAskOutOfSync).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Trim the given side of the book to at most <see cref="_subscriptionDepth"/> levels.
    /// Best levels: asks = lowest prices first, bids = highest prices first.
    /// </summary>
    private void TrimToDepth(
        SortedDictionary<long, OrderBookEntry> side,
        ReaderWriterLockSlim sideLock,
        ref long bestPrice,
        bool isAsk)
    {
        // The write lock covers both the count check and the removals.
        sideLock.EnterWriteLock();
        try
        {
            // A side already at or below depth is left untouched.
            if (side.Count <= _subscriptionDepth) return;

            var excess = new List<long>(side.Count - _subscriptionDepth);
            int index = 0;
            // Keys past the first _subscriptionDepth are collected first and removed afterwards,
            // because a SortedDictionary cannot change while it is being enumerated. With a depth
            // of 10 and 13 levels, the last 3 keys are removed.
            foreach (var key in side.Keys)
            {
                if (index++ >= _subscriptionDepth) excess.Add(key);
            }
            foreach (var key in excess) side.Remove(key);
        }
        finally
        {
            sideLock.ExitWriteLock();
        }
    }
}
