/*
 * Rebuilds absolute tick values for one symbol from a mix of snapshot and incremental messages.
 * Decode reads and checks the header, then either rejects the message or reads a flags byte
 * followed by signed LEB128 fields. An incremental message adds its fields to the previously
 * applied values, while a snapshot adds them to zero. The previous values and the last sequence
 * are instance state, and Decode changes them without locking.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using TradeApp.TradingSystem.Prop.Infrastructure.Protocol;

namespace TradeApp.TradingSystem.Prop.MarketData;

internal sealed class PropTickDecoder
{
    private readonly int _symbolId;
    /// <summary>
    /// These hold the last applied absolute values, which serve as the base that incremental deltas
    /// are added to.
    /// </summary>
    private long _previousUtcTicks;
    private long _previousRawPrice;
    private long _previousSize;
    private long _previousOpenInterest;
    private long _lastSequence;
    /// <summary>
    /// This stays false until the first snapshot is applied, and becomes false again after Reset.
    /// </summary>
    private bool _isInitialized;

    internal PropTickDecoder(int symbolId)
    {
        _symbolId = symbolId;
    }

    internal PropTickDecodeResult Decode(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        var header = PropMarketDataProtocol.ReadHeader(payload);
        ValidateHeader(header);

        var isSnapshot = header.DataType == PropMarketDataProtocol.TickSnapshotDataType;
        // Before any snapshot there is no base for the deltas, so the message is dropped and state
        // is left unchanged.
        if (!isSnapshot && !_isInitialized)
        {
            return PropTickDecodeResult.Empty(
                PropTickDecodeStatus.WaitingForSnapshot,
                header.SymbolId,
                header.Sequence);
        }

        // Example: with a last sequence of 41, sequence 42 proceeds, but 43 (difference 2) or a
        // repeated 41 (difference 0) triggers Reset. Snapshots skip this check.
        if (!isSnapshot && header.Sequence - _lastSequence != 1)
        {
            Reset();
            return PropTickDecodeResult.Empty(
                PropTickDecodeStatus.SequenceGap,
                header.SymbolId,
                header.Sequence);
        }

        using var stream = new MemoryStream(payload, writable: false)
        {
            Position = header.PayloadOffset
        };
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);

        var flags = reader.ReadByte();
        // Any unknown flag bit throws before state is touched.
        if ((flags & ~(PropTickMessageFlags.IsBuy
            | PropTickMessageFlags.DeltaUtcTicks
            | PropTickMessageFlags.DeltaRawPrice
            | PropTickMessageFlags.Size
            | PropTickMessageFlags.DeltaOpenInterest)) != 0)
        {
            throw new InvalidDataException($"Prop tick message contains unsupported flags '0x{flags:X2}'.");
        }

        // For a snapshot the encoded fields become absolute values, and any field whose flag is
        // absent stays 0. For an incremental message, an absent field keeps its previous value.
        var utcTicks = isSnapshot ? 0L : _previousUtcTicks;
        var rawPrice = isSnapshot ? 0L : _previousRawPrice;
        var size = isSnapshot ? 0L : _previousSize;
        var openInterest = isSnapshot ? 0L : _previousOpenInterest;

        if ((flags & PropTickMessageFlags.DeltaUtcTicks) != 0)
        {
            // Checked arithmetic throws OverflowException instead of wrapping around.
            utcTicks = checked(utcTicks + PropSignedLeb128.Read(reader));
        }

        if ((flags & PropTickMessageFlags.DeltaRawPrice) != 0)
        {
            rawPrice = checked(rawPrice + PropSignedLeb128.Read(reader));
        }

        if ((flags & PropTickMessageFlags.Size) != 0)
        {
            // Size replaces the previous value rather than adding to it. Example: with a previous
            // size of 5 and an encoded 3, the size becomes 3, not 8.
            size = PropSignedLeb128.Read(reader);
        }

        if ((flags & PropTickMessageFlags.DeltaOpenInterest) != 0)
        {
            openInterest = checked(openInterest + PropSignedLeb128.Read(reader));
        }

        if (size < 0)
        {
            throw new InvalidDataException(string.Create(
                CultureInfo.InvariantCulture,
                $"Prop tick size '{size}' is invalid."));
        }

        // Every payload byte must be consumed, so one extra byte fails the message.
        if (stream.Position != stream.Length)
        {
            throw new InvalidDataException(string.Create(
                CultureInfo.InvariantCulture,
                $"Prop tick message contains {stream.Length - stream.Position} unexpected trailing bytes."));
        }

        var time = new DateTime(utcTicks);
        // State is committed only after every check has passed, so any exception thrown above
        // leaves the decoder unchanged.
        _previousUtcTicks = utcTicks;
        _previousRawPrice = rawPrice;
        _previousSize = size;
        _previousOpenInterest = openInterest;
        _lastSequence = header.Sequence;
        _isInitialized = true;

        return new PropTickDecodeResult(
            PropTickDecodeStatus.Applied,
            header.SymbolId,
            header.Sequence,
            isSnapshot,
            time,
            rawPrice,
            size,
            openInterest,
            (flags & PropTickMessageFlags.IsBuy) != 0);
    }

    /// <summary>
    /// Returns the decoder to its pre-snapshot state, so it accepts only a snapshot next.
    /// </summary>
    internal void Reset()
    {
        _previousUtcTicks = 0;
        _previousRawPrice = 0;
        _previousSize = 0;
        _previousOpenInterest = 0;
        _lastSequence = 0;
        _isInitialized = false;
    }

    /// <summary>
    /// Runs before any state change, rejecting a message for another symbol or a data type other
    /// than tick or tick snapshot.
    /// </summary>
    private void ValidateHeader(PropMarketDataMessageHeader header)
    {
        if (header.SymbolId != _symbolId)
        {
            throw new InvalidDataException(string.Create(
                CultureInfo.InvariantCulture,
                $"Tick decoder for symbol '{_symbolId}' cannot process symbol '{header.SymbolId}'."));
        }

        if (header.DataType is not (PropMarketDataProtocol.TickSnapshotDataType or PropMarketDataProtocol.TickDataType))
        {
            throw new InvalidDataException("Unexpected Prop tick data type '"
                + header.DataType.ToString(CultureInfo.InvariantCulture) + "'.");
        }
    }
}
