using System.Globalization;
using System.IO;
using System.Text;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure.Protocol;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData;

/// <summary>Decodes Prop Security frames for one exchange symbol.</summary>
internal sealed class PropTickersDecoder
{
    /// <summary>Header data type of an incremental Security frame.</summary>
    private const byte SecurityDeltaDataType = 1;

    /// <summary>Header data type of a Security snapshot frame.</summary>
    private const byte SecuritySnapshotDataType = 4;

    /// <summary>Exchange symbol identifier accepted by this decoder.</summary>
    private readonly int _symbolId;

    /// <summary>Current security identifier state (field 0, delta-encoded).</summary>
    private long _securityId;

    /// <summary>Current trader-flags state (field 1).</summary>
    private long _traderFlags;

    /// <summary>Current price tick size state (field 2, delta-encoded).</summary>
    private long _priceTickSizeMicros;

    /// <summary>Current state of field 3.</summary>
    private long _field3;

    /// <summary>Current quantity tick size state (field 4, delta-encoded).</summary>
    private long _quantityTickSizeTenMicros;

    /// <summary>Current initial-margin minimum state (field 5).</summary>
    private long _initialMarginMinimumPriceMicros;

    /// <summary>Current quantity lot state (field 6).</summary>
    private long _quantityLotMicros;

    /// <summary>Current notional lot state (field 7).</summary>
    private long _notionalLotMicros;

    /// <summary>Current minimum price state (field 8).</summary>
    private long _minimumPriceMicros;

    /// <summary>Current initial-margin maximum state (field 9).</summary>
    private long _initialMarginMaximumPriceMicros;

    /// <summary>Current group-discount rate state (field 10).</summary>
    private long _groupDiscountRateMicros;

    /// <summary>Current state of field 11.</summary>
    private long _field11;

    /// <summary>Current state of field 12.</summary>
    private long _field12;

    /// <summary>Current mark price state (field 13).</summary>
    private long _markPriceMicros;

    /// <summary>Current state of field 14 (delta-encoded).</summary>
    private long _field14;

    /// <summary>Current maximum price state (field 15).</summary>
    private long _maximumPriceMicros;

    /// <summary>Current state of field 16.</summary>
    private long _field16;

    /// <summary>Last symbol-stream sequence accepted into state.</summary>
    private long _lastSequence;

    /// <summary>Whether the current symbol stream must begin with a snapshot frame.</summary>
    private bool _waitingForSnapshot = true;

    internal PropTickersDecoder(int symbolId)
    {
        _symbolId = symbolId;
    }

    /// <summary>Decodes and applies one complete Security frame.</summary>
    internal PropSecurityDecodeResult Decode(byte[] payload)
    {
        var header = PropMarketDataProtocol.ReadHeader(payload);

        ValidateHeader(header);

        var snapshot = header.DataType == SecuritySnapshotDataType;

        if (!snapshot && _waitingForSnapshot)
            return PropSecurityDecodeResult.Empty(
                PropSecurityDecodeStatus.WaitingForSnapshot,
                header.SymbolId,
                header.Sequence);

        // Any sequence step other than exactly one after the last applied frame resets all fields
        // and requires a new snapshot; snapshots bypass this check.
        if (!snapshot && header.Sequence - _lastSequence != 1)
        {
            ResetState();

            return PropSecurityDecodeResult.Empty(
                PropSecurityDecodeStatus.SequenceGap,
                header.SymbolId,
                header.Sequence);
        }

        // Snapshot frames rebuild from zero before reading, so fields absent from a snapshot
        // become zero instead of keeping stale values; deltas keep the prior values for absent
        // fields.
        if (snapshot)
            ClearFields();

        using MemoryStream stream = new(payload, writable: false) { Position = header.PayloadOffset };

        using BinaryReader reader = new(stream, Encoding.UTF8, leaveOpen: false);

        // The mask is a fixed four-byte little-endian integer, unlike the one-byte mask of trade
        // frames.
        var fieldPresenceMask = reader.ReadInt32();

        // Only bits 0 through 21 are defined; any of bits 22 through 31 rejects the frame before
        // any field is read. Example: mask 0x0040_0000 sets bit 22 and is rejected.
        if ((fieldPresenceMask & 0xFFC0_0000) != 0)
            throw new InvalidDataException(
                $"Prop Security message contains unsupported flags '0x{fieldPresenceMask:X8}'.");

        // Fields are written into state as they are read, so an exception partway through leaves a
        // partly updated state while the sequence stays unchanged.
        ReadFields(reader, fieldPresenceMask);

        // Leftover bytes show the mask and payload disagree; the frame is rejected before the
        // sequence is advanced.
        if (stream.Position != stream.Length)
            throw new InvalidDataException(string.Create(
                CultureInfo.InvariantCulture,
                $"Prop Security message contains {stream.Length - stream.Position} unexpected trailing bytes."));

        // The sequence and the snapshot wait change only after the whole frame has been read and
        // checked.
        _lastSequence = header.Sequence;
        _waitingForSnapshot = false;

        // The result copies current state, so fields absent from a delta carry their last applied
        // values.
        return new PropSecurityDecodeResult(
            PropSecurityDecodeStatus.Applied,
            header.SymbolId,
            header.Sequence,
            snapshot,
            _securityId,
            _priceTickSizeMicros,
            _quantityTickSizeTenMicros,
            _quantityLotMicros,
            _notionalLotMicros,
            _minimumPriceMicros,
            _maximumPriceMicros,
            _markPriceMicros,
            _initialMarginMinimumPriceMicros,
            _initialMarginMaximumPriceMicros,
            _groupDiscountRateMicros);
    }

    internal void Reset()
    {
        ResetState();
    }

    /// <summary>Returns whether <paramref name="fieldPresenceMask"/> contains one low-to-high indexed field flag.</summary>
    private static bool ContainsField(int fieldPresenceMask, int fieldIndex)
    {
        // Bit 0 is field 0. Example: mask 0b101 marks fields 0 and 2 as present.
        return (fieldPresenceMask & (1 << fieldIndex)) != 0;
    }

    /// <summary>Reads all field payloads in protocol index order and applies them to the state.</summary>
    private void ReadFields(BinaryReader reader, int fieldPresenceMask)
    {
        // Fields 0, 2, 4 and 14 are deltas added to current state and checked for overflow; the
        // other fields replace state with the value read.
        if (ContainsField(fieldPresenceMask, 0))
            _securityId = checked(_securityId + PropSignedLeb128.Read(reader));

        if (ContainsField(fieldPresenceMask, 1))
            _traderFlags = PropSignedLeb128.Read(reader);

        if (ContainsField(fieldPresenceMask, 2))
            _priceTickSizeMicros = checked(_priceTickSizeMicros + PropSignedLeb128.Read(reader));

        if (ContainsField(fieldPresenceMask, 3))
            _field3 = PropSignedLeb128.Read(reader);

        if (ContainsField(fieldPresenceMask, 4))
            _quantityTickSizeTenMicros = checked(_quantityTickSizeTenMicros + PropSignedLeb128.Read(reader));

        if (ContainsField(fieldPresenceMask, 5))
            _initialMarginMinimumPriceMicros = PropSignedLeb128.Read(reader);

        if (ContainsField(fieldPresenceMask, 6))
            _quantityLotMicros = PropSignedLeb128.Read(reader);

        if (ContainsField(fieldPresenceMask, 7))
            _notionalLotMicros = PropSignedLeb128.Read(reader);

        if (ContainsField(fieldPresenceMask, 8))
            _minimumPriceMicros = PropSignedLeb128.Read(reader);

        if (ContainsField(fieldPresenceMask, 9))
            _initialMarginMaximumPriceMicros = PropSignedLeb128.Read(reader);

        if (ContainsField(fieldPresenceMask, 10))
            _groupDiscountRateMicros = PropSignedLeb128.Read(reader);

        if (ContainsField(fieldPresenceMask, 11))
            _field11 = PropSignedLeb128.Read(reader);

        if (ContainsField(fieldPresenceMask, 12))
            _field12 = PropSignedLeb128.Read(reader);

        if (ContainsField(fieldPresenceMask, 13))
            _markPriceMicros = PropSignedLeb128.Read(reader);

        if (ContainsField(fieldPresenceMask, 14))
            _field14 = checked(_field14 + PropSignedLeb128.Read(reader));

        if (ContainsField(fieldPresenceMask, 15))
            _maximumPriceMicros = PropSignedLeb128.Read(reader);

        if (ContainsField(fieldPresenceMask, 16))
            _field16 = PropSignedLeb128.Read(reader);

        // Fields 17 through 21 are read and discarded so that the stream stays aligned for the
        // trailing-byte check; their values are not kept.
        for (var fieldIndex = 17; fieldIndex <= 21; fieldIndex++)
            if (ContainsField(fieldPresenceMask, fieldIndex))
                _ = PropSignedLeb128.Read(reader);
    }

    private void ValidateHeader(PropMarketDataMessageHeader header)
    {
        // A frame for another symbol throws rather than being skipped, so no foreign values reach
        // this symbol's state.
        if (header.SymbolId != _symbolId)
            throw new InvalidDataException(string.Create(
                CultureInfo.InvariantCulture,
                $"Security decoder for symbol '{_symbolId}' cannot process symbol '{header.SymbolId}'."));

        switch (header.DataType)
        {
            case SecurityDeltaDataType:
            case SecuritySnapshotDataType:
                return;
            default:
                throw new InvalidDataException(
                    $"Unexpected Prop Security data type '{header.DataType.ToString(CultureInfo.InvariantCulture)}'.");
        }
    }

    /// <summary>
    /// Unlike ClearFields alone, this also clears the sequence and restores the snapshot wait, so
    /// deltas are ignored until the next snapshot.
    /// </summary>
    private void ResetState()
    {
        ClearFields();
        _lastSequence = 0;
        _waitingForSnapshot = true;
    }

    private void ClearFields()
    {
        _securityId = 0;
        _traderFlags = 0;
        _priceTickSizeMicros = 0;
        _field3 = 0;
        _quantityTickSizeTenMicros = 0;
        _initialMarginMinimumPriceMicros = 0;
        _quantityLotMicros = 0;
        _notionalLotMicros = 0;
        _minimumPriceMicros = 0;
        _initialMarginMaximumPriceMicros = 0;
        _groupDiscountRateMicros = 0;
        _field11 = 0;
        _field12 = 0;
        _markPriceMicros = 0;
        _field14 = 0;
        _maximumPriceMicros = 0;
        _field16 = 0;
    }
}
