/*
 * Keeps one symbol's full depth book from a stream of binary messages. Each message carries a
 * sequence number, and each price is sent as a difference from the previous price on the same
 * side. Decode reads the header and refuses any message that comes before the first snapshot or
 * after a break in the sequence. It decodes bid and then ask levels into local copies, and only
 * then writes them into the two price-to-size dictionaries. Snapshots replace the book and return
 * it sorted, while incremental messages return only the changed levels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using TradeApp.TradingSystem.Prop.Infrastructure.Protocol;

namespace TradeApp.TradingSystem.Prop.MarketData;

/// <summary>
/// Decodes market-depth messages and applies their relative
/// price-level changes to complete book state.
/// </summary>
internal sealed class PropMarketDepthDecoder
{
    private readonly int _symbolId;
    /// <summary>
    /// Raw price to size for each live level; a level with size 0 is never stored.
    /// </summary>
    private readonly Dictionary<long, long> _bids = new();
    private readonly Dictionary<long, long> _asks = new();
    /// <summary>
    /// Last absolute price reached by the delta decoding on each side; an incremental message
    /// continues from here, while a snapshot starts again from zero.
    /// </summary>
    private long _bidPrice;
    private long _askPrice;
    private long _sequence;
    private bool _hasState;

    internal PropMarketDepthDecoder(int symbolId)
    {
        _symbolId = symbolId;
    }

    internal PropMarketDepthDecodeResult Decode(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        var header = PropMarketDataProtocol.ReadHeader(payload);
        ValidateHeader(header);
        // Data type 5 is the snapshot; ValidateHeader has already limited the type to 2 or 5, so
        // anything else is incremental.
        var isSnapshot = header.DataType == 5;

        if (!isSnapshot)
        {
            if (!_hasState)
            {
                return PropMarketDepthDecodeResult.Empty(
                    PropMarketDepthDecodeStatus.WaitingForSnapshot,
                    header.SymbolId,
                    header.Sequence);
            }

            // The difference is unchecked, so extreme values wrap instead of throwing. Any result
            // other than 1 drops the book, including a repeat. Example: last applied 41 and
            // incoming 43 give 2, so the book is cleared and SequenceGap is returned.
            if (unchecked(header.Sequence - _sequence) != 1)
            {
                Reset();
                return PropMarketDepthDecodeResult.Empty(
                    PropMarketDepthDecodeStatus.SequenceGap,
                    header.SymbolId,
                    header.Sequence);
            }
        }

        using var stream = new MemoryStream(payload, writable: false);
        stream.Position = header.PayloadOffset;
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);

        // Decoding works on local copies, so a message that throws part way leaves the stored
        // prices and book unchanged.
        var bidPrice = isSnapshot ? 0L : _bidPrice;
        var askPrice = isSnapshot ? 0L : _askPrice;
        // Bids are read before asks because the body holds the two sides back to back in one
        // stream.
        var bids = ReadLevels(reader, ref bidPrice, "bid");
        var asks = ReadLevels(reader, ref askPrice, "ask");
        // Leftover bytes after both sides make the whole message invalid, so nothing is applied.
        if (stream.Position != stream.Length)
        {
            throw new InvalidDataException(string.Create(
                CultureInfo.InvariantCulture,
                $"Prop market-depth message contains {stream.Length - stream.Position} unexpected trailing bytes."));
        }

        if (isSnapshot)
        {
            _bids.Clear();
            _asks.Clear();
        }

        ApplyLevels(_bids, bids);
        ApplyLevels(_asks, asks);
        _bidPrice = bidPrice;
        _askPrice = askPrice;
        _sequence = header.Sequence;
        _hasState = true;

        // Snapshot callers get the full book sorted with the best bid and best ask first.
        // Incremental callers get the decoded changes in message order, including size-0 removals.
        return new PropMarketDepthDecodeResult(
            PropMarketDepthDecodeStatus.Applied,
            header.SymbolId,
            header.Sequence,
            isSnapshot,
            isSnapshot ? OrderedLevels(_bids, descending: true) : bids,
            isSnapshot ? OrderedLevels(_asks, descending: false) : asks);
    }

    internal void Reset()
    {
        _bids.Clear();
        _asks.Clear();
        _bidPrice = 0;
        _askPrice = 0;
        _sequence = 0;
        _hasState = false;
    }

    /// <summary>
    /// Reads a count, then that many price-delta and size pairs, adding each delta to the running
    /// price. For example, a start of 0 and deltas 100, -1, -1 give levels 100, 99 and 98. The
    /// final price is handed back through priceAccumulator, and the checked sum throws on overflow.
    /// </summary>
    private static PropMarketDepthLevel[] ReadLevels(
        BinaryReader reader,
        ref long priceAccumulator,
        string sideName)
    {
        var count = PropSignedLeb128.Read(reader);
        if (count < 0 || count > int.MaxValue)
        {
            throw new InvalidDataException(string.Create(
                CultureInfo.InvariantCulture,
                $"Prop market-depth {sideName} count '{count}' is invalid."));
        }

        if (count == 0)
        {
            return Array.Empty<PropMarketDepthLevel>();
        }

        var result = new List<PropMarketDepthLevel>();
        for (var index = 0; index < count; index++)
        {
            priceAccumulator = checked(priceAccumulator + PropSignedLeb128.Read(reader));
            var size = PropSignedLeb128.Read(reader);
            // Size 0 is accepted because ApplyLevels treats it as a removal; only negative sizes
            // are rejected.
            if (size < 0)
            {
                throw new InvalidDataException(string.Create(
                    CultureInfo.InvariantCulture,
                    $"Prop market-depth {sideName} size '{size}' is invalid."));
            }

            result.Add(new PropMarketDepthLevel(priceAccumulator, size));
        }

        return result.ToArray();
    }

    /// <summary>
    /// Size 0 removes the price, doing nothing if it is absent; any other size inserts or
    /// overwrites, so a price repeated in one message keeps its last size.
    /// </summary>
    private static void ApplyLevels(
        Dictionary<long, long> book,
        PropMarketDepthLevel[] levels)
    {
        foreach (var level in levels)
        {
            if (level.Size == 0)
            {
                book.Remove(level.RawPrice);
            }
            else
            {
                book[level.RawPrice] = level.Size;
            }
        }
    }

    private static PropMarketDepthLevel[] OrderedLevels(
        Dictionary<long, long> book,
        bool descending)
    {
        if (book.Count == 0)
        {
            return Array.Empty<PropMarketDepthLevel>();
        }

        var result = new PropMarketDepthLevel[book.Count];
        var index = 0;
        foreach (var entry in book)
        {
            result[index++] = new PropMarketDepthLevel(entry.Key, entry.Value);
        }

        // Dictionary order is unspecified, so the levels are sorted here: descending for bids,
        // ascending for asks.
        Array.Sort(result, (left, right) => descending
            ? right.RawPrice.CompareTo(left.RawPrice)
            : left.RawPrice.CompareTo(right.RawPrice));
        return result;
    }

    private void ValidateHeader(PropMarketDataMessageHeader header)
    {
        if (header.SymbolId != _symbolId)
        {
            throw new InvalidDataException(string.Create(
                CultureInfo.InvariantCulture,
                $"Market-depth decoder for symbol '{_symbolId}' cannot process symbol '{header.SymbolId}'."));
        }

        if (header.DataType is not 2
            and not 5)
        {
            throw new InvalidDataException(
                $"Unexpected Prop market-depth data type '{header.DataType.ToString(System.Globalization.CultureInfo.InvariantCulture)}'.");
        }
    }
}

/// <summary>
/// Outcome of one Decode call; the level arrays are empty unless Status is Applied.
/// </summary>
internal readonly struct PropMarketDepthDecodeResult
{
    internal PropMarketDepthDecodeResult(
        PropMarketDepthDecodeStatus status,
        int symbolId,
        long sequence,
        bool isSnapshot,
        PropMarketDepthLevel[] bids,
        PropMarketDepthLevel[] asks)
    {
        Status = status;
        SymbolId = symbolId;
        Sequence = sequence;
        IsSnapshot = isSnapshot;
        Bids = bids;
        Asks = asks;
    }

    internal PropMarketDepthDecodeStatus Status { get; }
    internal int SymbolId { get; }
    internal long Sequence { get; }
    internal bool IsSnapshot { get; }
    internal PropMarketDepthLevel[] Bids { get; }
    internal PropMarketDepthLevel[] Asks { get; }
    internal bool IsApplied => Status == PropMarketDepthDecodeStatus.Applied;
    /// <summary>
    /// SequenceGap means the decoder has already reset itself and will accept only a snapshot next.
    /// </summary>
    internal bool RequiresResynchronization => Status == PropMarketDepthDecodeStatus.SequenceGap;

    internal static PropMarketDepthDecodeResult Empty(
        PropMarketDepthDecodeStatus status,
        int symbolId,
        long sequence)
    {
        return new PropMarketDepthDecodeResult(
            status,
            symbolId,
            sequence,
            isSnapshot: false,
            Array.Empty<PropMarketDepthLevel>(),
            Array.Empty<PropMarketDepthLevel>());
    }
}

[StructLayout(LayoutKind.Auto)]
internal readonly struct PropMarketDepthLevel
{
    internal PropMarketDepthLevel(long rawPrice, long size)
    {
        RawPrice = rawPrice;
        Size = size;
    }

    internal long RawPrice { get; }
    internal long Size { get; }
}
