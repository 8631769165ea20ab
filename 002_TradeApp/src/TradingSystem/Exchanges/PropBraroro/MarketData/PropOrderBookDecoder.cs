using System.Globalization;
using System.IO;
using System.Text;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure.Protocol;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData;

/// <summary>
/// Decodes and validates Prop market-depth row batches for one requested symbol.
/// </summary>
internal sealed class PropOrderBookDecoder
{
    /// <summary>
    /// The decoder is tied to one symbol, and ValidateHeader rejects payloads that carry any other
    /// identifier.
    /// </summary>
    private readonly int symbolId;
    /// <summary>
    /// Side state maps raw price to size. A price is present only while its size is nonzero.
    /// </summary>
    private readonly Dictionary<long, long> bidPriceLevels = new();
    private readonly Dictionary<long, long> askPriceLevels = new();
    /// <summary>
    /// The last decoded price on each side is the base for the first delta of the next increment. A
    /// snapshot restarts the base at zero.
    /// </summary>
    private long lastBidRawPrice;
    private long lastAskRawPrice;
    /// <summary>
    /// The next increment must carry exactly this value plus one. After Reset it is zero and
    /// hasSnapshot is false.
    /// </summary>
    private long lastAppliedSequence;
    private bool hasSnapshot;

    /// <summary>
    /// Initializes a decoder for a numeric Prop symbol identifier.
    /// </summary>
    /// <param name="symbolId">Prop-native symbol identifier carried by each depth row.</param>
    internal PropOrderBookDecoder(int symbolId)
    {
        this.symbolId = symbolId;
    }

    /// <summary>
    /// Decodes one raw Prop market-depth message.
    /// </summary>
    /// <param name="payload">Decompressed Prop market-depth payload.</param>
    /// <returns>
    /// A result containing the changed side or a required resynchronization marker.
    /// </returns>
    internal PropMarketDepthDecodeResult Decode(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        PropMarketDataMessageHeader header = PropMarketDataProtocol.ReadHeader(payload);
        ValidateHeader(header);
        // Data type 5 is treated as a snapshot and 2 as an increment. ValidateHeader has already
        // rejected every other value.
        bool isSnapshot = header.DataType == 5;
        // Increments that arrive before any snapshot are dropped without touching state, because
        // they have no base to apply to.
        if (!isSnapshot && !hasSnapshot)
        {
            return PropMarketDepthDecodeResult.Empty(
                PropMarketDepthDecodeStatus.WaitingForSnapshot,
                header.SymbolId,
                header.Sequence);
        }

        // Any gap, duplicate or backward sequence drops the whole book, so the caller has to fetch
        // a new snapshot. Example: last applied 41, incoming 43 gives SequenceGap. A snapshot
        // skips this check and may carry any sequence.
        if (!isSnapshot && header.Sequence - lastAppliedSequence != 1)
        {
            // Reset runs before anything is read, so the increment that exposed the gap is never
            // applied.
            Reset();
            return PropMarketDepthDecodeResult.Empty(
                PropMarketDepthDecodeStatus.SequenceGap,
                header.SymbolId,
                header.Sequence);
        }

        // Disposing the reader also disposes this stream, because leaveOpen is false.
        MemoryStream stream = new(payload, writable: false);
        stream.Position = header.PayloadOffset;
        using BinaryReader reader = new(stream, Encoding.UTF8, leaveOpen: false);
        // Candidates are kept in locals so that a parse failure part-way through leaves the stored
        // prices, levels and sequence unchanged. State is committed only after the whole payload
        // has validated.
        long candidateBidRawPrice = isSnapshot ? 0 : lastBidRawPrice;
        long candidateAskRawPrice = isSnapshot ? 0 : lastAskRawPrice;
        // Bids are read before asks, matching their order on the wire. Each side continues from
        // its own running price.
        PropMarketDepthLevel[] bids = ReadSide(reader, ref candidateBidRawPrice, "bid");
        PropMarketDepthLevel[] asks = ReadSide(reader, ref candidateAskRawPrice, "ask");
        // Leftover bytes reject the message before any state changes.
        if (stream.Position != stream.Length)
        {
            throw new InvalidDataException(
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"Prop market-depth message contains {stream.Length - stream.Position} unexpected trailing bytes."));
        }

        // A snapshot replaces both sides completely. It is not merged into the existing book.
        if (isSnapshot)
        {
            bidPriceLevels.Clear();
            askPriceLevels.Clear();
        }

        ApplyLevels(bidPriceLevels, bids);
        ApplyLevels(askPriceLevels, asks);
        lastBidRawPrice = candidateBidRawPrice;
        lastAskRawPrice = candidateAskRawPrice;
        lastAppliedSequence = header.Sequence;
        hasSnapshot = true;
        // A snapshot returns the full sorted book. An increment returns only the rows it changed,
        // in wire order, including zero-size removals.
        return new PropMarketDepthDecodeResult(
            PropMarketDepthDecodeStatus.Applied,
            header.SymbolId,
            header.Sequence,
            isSnapshot,
            isSnapshot ? SnapshotLevels(bidPriceLevels, descending: true) : bids,
            isSnapshot ? SnapshotLevels(askPriceLevels, descending: false) : asks);
    }

    /// <summary>
    /// Clears retained order-book state and requires a new snapshot.
    /// </summary>
    internal void Reset()
    {
        bidPriceLevels.Clear();
        askPriceLevels.Clear();
        lastBidRawPrice = 0;
        lastAskRawPrice = 0;
        lastAppliedSequence = 0;
        hasSnapshot = false;
    }

    /// <summary>
    /// Decodes one side of cumulative price deltas and signed-zero size values.
    /// </summary>
    /// <param name="reader">Reader positioned at a side count.</param>
    /// <param name="lastRawPrice">Previous accepted price, updated with decoded deltas.</param>
    /// <param name="side">Diagnostic side name.</param>
    /// <returns>Decoded bid or ask levels.</returns>
    private static PropMarketDepthLevel[] ReadSide(
        BinaryReader reader,
        ref long lastRawPrice,
        string side)
    {
        // Each side starts with a signed LEB128 count, followed by that many pairs of price delta
        // and size.
        long rawCount = PropSignedLeb128.Read(reader);
        // A negative count or one beyond int range rejects the message. The loop index is an int.
        if (rawCount is < 0 or > int.MaxValue)
        {
            throw new InvalidDataException(
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"Prop market-depth {side} count '{rawCount}' is invalid."));
        }

        if (rawCount == 0)
        {
            return Array.Empty<PropMarketDepthLevel>();
        }

        List<PropMarketDepthLevel> levels = new();
        for (int index = 0; index < rawCount; index++)
        {
            // Prices are cumulative deltas from the previous row. Example: a base of 1000 followed
            // by deltas +5 and -2 gives 1005, then 1003. Overflow throws instead of wrapping.
            lastRawPrice = checked(lastRawPrice + PropSignedLeb128.Read(reader));
            long rawSize = PropSignedLeb128.Read(reader);
            // Zero is allowed and means removal. Only negative sizes are rejected.
            if (rawSize < 0)
            {
                throw new InvalidDataException(
                    string.Create(
                        CultureInfo.InvariantCulture,
                        $"Prop market-depth {side} size '{rawSize}' is invalid."));
            }

            levels.Add(new PropMarketDepthLevel(lastRawPrice, rawSize));
        }

        return levels.ToArray();
    }

    /// <summary>
    /// Applies distinct side rows, where zero removes a visible price level.
    /// </summary>
    /// <param name="sideLevels">Mutable side dictionary keyed by raw price.</param>
    /// <param name="levels">Levels from one decoded wire row.</param>
    private static void ApplyLevels(
        Dictionary<long, long> sideLevels,
        PropMarketDepthLevel[] levels)
    {
        foreach (PropMarketDepthLevel level in levels)
        {
            // A zero-size row for a price that is not in the book changes nothing, because Remove
            // on a missing key is a no-op.
            if (level.Size == 0)
            {
                sideLevels.Remove(level.RawPrice);
            }
            else
            {
                // A repeated price within one batch is allowed, and the later row overwrites the
                // earlier one.
                sideLevels[level.RawPrice] = level.Size;
            }
        }
    }

    /// <summary>
    /// Converts mutable side state to an immutable DOM snapshot ordering.
    /// </summary>
    /// <param name="sideLevels">Mutable side dictionary.</param>
    /// <param name="descending">
    /// True for bids. False for asks.
    /// </param>
    /// <returns>Side levels ordered for the DOM consumer.</returns>
    private static PropMarketDepthLevel[] SnapshotLevels(
        Dictionary<long, long> sideLevels,
        bool descending)
    {
        if (sideLevels.Count == 0)
        {
            return Array.Empty<PropMarketDepthLevel>();
        }

        PropMarketDepthLevel[] levels = new PropMarketDepthLevel[sideLevels.Count];
        int index = 0;
        foreach (KeyValuePair<long, long> pair in sideLevels)
        {
            levels[index++] = new PropMarketDepthLevel(pair.Key, pair.Value);
        }

        // Dictionary enumeration order is not defined, so snapshot sides are sorted explicitly.
        // Bids go from highest to lowest price and asks from lowest to highest.
        Array.Sort(levels, (left, right) => descending
            ? right.RawPrice.CompareTo(left.RawPrice)
            : left.RawPrice.CompareTo(right.RawPrice));
        return levels;
    }

    /// <summary>
    /// Validates that the payload belongs to this decoder's symbol.
    /// </summary>
    /// <param name="header">Prop message header.</param>
    private void ValidateHeader(PropMarketDataMessageHeader header)
    {
        if (header.SymbolId != symbolId)
        {
            throw new InvalidDataException(
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"Market-depth decoder for symbol '{symbolId}' cannot process symbol '{header.SymbolId}'."));
        }

        // Only types 2 and 5 are accepted, and each is given its own meaning in Decode.
        if (header.DataType is not 2 and not 5)
        {
            throw new InvalidDataException(
                "Unexpected Prop market-depth data type '" +
                header.DataType.ToString(CultureInfo.InvariantCulture) +
                "'.");
        }
    }
}
