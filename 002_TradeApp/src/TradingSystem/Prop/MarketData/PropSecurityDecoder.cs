/*
 * Keeps one symbol's running quote and trading statistics from binary messages that send only the
 * fields that changed. Each body starts with a 32-bit presence mask, and ApplyFields walks bits 0
 * to 21 in order, reading one value for each set bit. The order of reads must therefore match the
 * bit order exactly. Some fields are sent as differences and added to the stored value, while
 * others replace it. A snapshot zeroes every field first, and an incremental message is accepted
 * only after a snapshot and with a sequence exactly one higher.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using TradeApp.TradingSystem.Prop.Infrastructure.Protocol;

namespace TradeApp.TradingSystem.Prop.MarketData;

/// <summary>
/// Decodes security messages and maintains the
/// relative snapshot/incremental state.
/// </summary>
internal sealed class PropSecurityDecoder
{
    /// <summary>
    /// Covers bits 22 to 31; ApplyFields consumes only bits 0 to 21, so any higher bit causes the
    /// message to be rejected.
    /// </summary>
    private const int UnsupportedFlagsMask = unchecked((int)0xFFC00000);

    private readonly int _symbolId;
    /// <summary>
    /// Values persist between messages because a field absent from the mask keeps its last value.
    /// </summary>
    private long _bidPrice;
    private long _unknown2;
    private long _askPrice;
    private long _unknown4;
    private long _lastPrice;
    private long _unknown6;
    private long _volume;
    private long _trades;
    private long _value;
    private long _unknown10;
    private long _unknown11;
    private long _unknown12;
    private long _unknown13;
    private long _unknown14;
    private long _unknown15;
    private long _change;
    private long _unknown17;
    private long _sequence;
    private bool _hasState;

    internal PropSecurityDecoder(int symbolId)
    {
        _symbolId = symbolId;
    }

    internal PropSecurityDecodeResult Decode(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        var header = PropMarketDataProtocol.ReadHeader(payload);
        // A header for another symbol or with another data type throws before any state is
        // touched.
        ValidateHeader(header);

        // Data type 4 is the snapshot; ValidateHeader allows only 1 or 4.
        var isSnapshot = header.DataType == 4;
        if (!isSnapshot)
        {
            if (!_hasState)
            {
                return PropSecurityDecodeResult.Empty(
                    PropSecurityDecodeStatus.WaitingForSnapshot,
                    header.SymbolId,
                    header.Sequence);
            }

            // Unchecked difference; anything other than 1, such as 43 after 41 or a repeat of 41,
            // resets the decoder and returns SequenceGap.
            if (unchecked(header.Sequence - _sequence) != 1)
            {
                Reset();
                return PropSecurityDecodeResult.Empty(
                    PropSecurityDecodeStatus.SequenceGap,
                    header.SymbolId,
                    header.Sequence);
            }
        }
        else
        {
            // A snapshot rebuilds from zero, so the delta fields start at 0 and any field absent
            // from the snapshot reads as 0.
            ResetAccumulators();
        }

        using var stream = new MemoryStream(payload, writable: false);
        stream.Position = header.PayloadOffset;
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);

        // BinaryReader reads the mask as four little-endian bytes directly after the header.
        var presenceMask = reader.ReadInt32();
        if ((presenceMask & UnsupportedFlagsMask) != 0)
        {
            throw new InvalidDataException(
                $"Prop Security message contains unsupported flags '0x{presenceMask:X8}'.");
        }

        ApplyFields(reader, presenceMask);
        if (stream.Position != stream.Length)
        {
            throw new InvalidDataException(string.Create(
                CultureInfo.InvariantCulture,
                $"Prop Security message contains {stream.Length - stream.Position} unexpected trailing bytes."));
        }

        // The sequence and _hasState are stored only after the whole body has been read and its
        // length checked.
        _sequence = header.Sequence;
        _hasState = true;
        // Only seven of the stored values are returned; the remaining fields are kept for decoding
        // but not exposed.
        return new PropSecurityDecodeResult(
            PropSecurityDecodeStatus.Applied,
            header.SymbolId,
            header.Sequence,
            isSnapshot,
            _bidPrice,
            _askPrice,
            _lastPrice,
            _volume,
            _trades,
            _value,
            _change);
    }

    internal void Reset()
    {
        ResetAccumulators();
        _sequence = 0;
        _hasState = false;
    }

    /// <summary>
    /// Bit n of the mask marks field n as present; fieldIndex stays within 0 to 21 here.
    /// </summary>
    private static bool IsFieldPresent(int presenceMask, int fieldIndex)
    {
        return (presenceMask & (1 << fieldIndex)) != 0;
    }

    /// <summary>
    /// Bits 0, 2, 4 and 14 carry differences added to the stored value with overflow checking. For
    /// example, a stored bid of 1000 and a delta of -3 give 997. The other fields replace their
    /// stored value.
    /// </summary>
    private void ApplyFields(BinaryReader reader, int presenceMask)
    {
        if (IsFieldPresent(presenceMask, 0))
        {
            _bidPrice = checked(_bidPrice + PropSignedLeb128.Read(reader));
        }

        if (IsFieldPresent(presenceMask, 1))
        {
            _unknown2 = PropSignedLeb128.Read(reader);
        }

        if (IsFieldPresent(presenceMask, 2))
        {
            _askPrice = checked(_askPrice + PropSignedLeb128.Read(reader));
        }

        if (IsFieldPresent(presenceMask, 3))
        {
            _unknown4 = PropSignedLeb128.Read(reader);
        }

        if (IsFieldPresent(presenceMask, 4))
        {
            _lastPrice = checked(_lastPrice + PropSignedLeb128.Read(reader));
        }

        if (IsFieldPresent(presenceMask, 5))
        {
            _unknown6 = PropSignedLeb128.Read(reader);
        }

        if (IsFieldPresent(presenceMask, 6))
        {
            _volume = PropSignedLeb128.Read(reader);
        }

        if (IsFieldPresent(presenceMask, 7))
        {
            _trades = PropSignedLeb128.Read(reader);
        }

        if (IsFieldPresent(presenceMask, 8))
        {
            _value = PropSignedLeb128.Read(reader);
        }

        if (IsFieldPresent(presenceMask, 9))
        {
            _unknown10 = PropSignedLeb128.Read(reader);
        }

        if (IsFieldPresent(presenceMask, 10))
        {
            _unknown11 = PropSignedLeb128.Read(reader);
        }

        if (IsFieldPresent(presenceMask, 11))
        {
            _unknown12 = PropSignedLeb128.Read(reader);
        }

        if (IsFieldPresent(presenceMask, 12))
        {
            _unknown13 = PropSignedLeb128.Read(reader);
        }

        if (IsFieldPresent(presenceMask, 13))
        {
            _unknown14 = PropSignedLeb128.Read(reader);
        }

        if (IsFieldPresent(presenceMask, 14))
        {
            _unknown15 = checked(_unknown15 + PropSignedLeb128.Read(reader));
        }

        if (IsFieldPresent(presenceMask, 15))
        {
            _change = PropSignedLeb128.Read(reader);
        }

        if (IsFieldPresent(presenceMask, 16))
        {
            _unknown17 = PropSignedLeb128.Read(reader);
        }

        // Bits 17 to 21 are read and discarded so the stream stays aligned for the trailing-bytes
        // check.
        for (var field = 17; field <= 21; field++)
        {
            if (IsFieldPresent(presenceMask, field))
            {
                PropSignedLeb128.Read(reader);
            }
        }
    }

    private void ValidateHeader(PropMarketDataMessageHeader header)
    {
        if (header.SymbolId != _symbolId)
        {
            throw new InvalidDataException(string.Create(
                CultureInfo.InvariantCulture,
                $"Security decoder for symbol '{_symbolId}' cannot process symbol '{header.SymbolId}'."));
        }

        if (header.DataType is not 1
            and not 4)
        {
            throw new InvalidDataException(
                $"Unexpected Prop Security data type '{header.DataType.ToString(CultureInfo.InvariantCulture)}'.");
        }
    }

    /// <summary>
    /// Leaves the sequence and _hasState alone, so a snapshot can call this before its own sequence
    /// is stored.
    /// </summary>
    private void ResetAccumulators()
    {
        _bidPrice = 0;
        _unknown2 = 0;
        _askPrice = 0;
        _unknown4 = 0;
        _lastPrice = 0;
        _unknown6 = 0;
        _volume = 0;
        _trades = 0;
        _value = 0;
        _unknown10 = 0;
        _unknown11 = 0;
        _unknown12 = 0;
        _unknown13 = 0;
        _unknown14 = 0;
        _unknown15 = 0;
        _change = 0;
        _unknown17 = 0;
    }
}

/// <summary>
/// Outcome of one Decode call; Empty results report zero for every value rather than real prices.
/// </summary>
internal readonly struct PropSecurityDecodeResult
{
    internal PropSecurityDecodeResult(
        PropSecurityDecodeStatus status,
        int symbolId,
        long sequence,
        bool isSnapshot,
        long bidPrice,
        long askPrice,
        long lastPrice,
        long volume,
        long trades,
        long value,
        long change)
    {
        Status = status;
        SymbolId = symbolId;
        Sequence = sequence;
        IsSnapshot = isSnapshot;
        BidPrice = bidPrice;
        AskPrice = askPrice;
        LastPrice = lastPrice;
        Volume = volume;
        Trades = trades;
        Value = value;
        Change = change;
    }

    internal PropSecurityDecodeStatus Status { get; }
    internal int SymbolId { get; }
    internal long Sequence { get; }
    internal bool IsSnapshot { get; }
    internal long BidPrice { get; }
    internal long AskPrice { get; }
    internal long LastPrice { get; }
    internal long Volume { get; }
    internal long Trades { get; }
    internal long Value { get; }
    internal long Change { get; }
    internal bool IsApplied => Status == PropSecurityDecodeStatus.Applied;
    /// <summary>
    /// SequenceGap means the decoder has already reset and will accept only a snapshot next.
    /// </summary>
    internal bool RequiresResynchronization => Status == PropSecurityDecodeStatus.SequenceGap;

    internal static PropSecurityDecodeResult Empty(
        PropSecurityDecodeStatus status,
        int symbolId,
        long sequence)
    {
        return new PropSecurityDecodeResult(
            status,
            symbolId,
            sequence,
            isSnapshot: false,
            bidPrice: 0,
            askPrice: 0,
            lastPrice: 0,
            volume: 0,
            trades: 0,
            value: 0,
            change: 0);
    }
}
