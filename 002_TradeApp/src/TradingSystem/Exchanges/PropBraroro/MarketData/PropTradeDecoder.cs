using System.Globalization;
using System.IO;
using System.Text;
using EnumsNET;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure.Protocol;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData;

/// <summary>Decodes Prop trade frames for one exchange symbol.</summary>
internal sealed class PropTradeDecoder
{
    /// <summary>Header data type of an incremental trade frame.</summary>
    private const byte TradeDeltaDataType = 3;

    /// <summary>Header data type of a trade snapshot frame.</summary>
    private const byte TradeSnapshotDataType = 6;

    /// <summary>Field presence bit marking a buyer-maker trade.</summary>
    private const byte IsBuyerMakerFlag = 1;

    /// <summary>Field presence bit for the time delta.</summary>
    private const byte TimeFlag = 2;

    /// <summary>Field presence bit for the price delta.</summary>
    private const byte PriceFlag = 4;

    /// <summary>Field presence bit for the absolute quantity.</summary>
    private const byte QuantityFlag = 8;

    /// <summary>Field presence bit for the trade identifier delta.</summary>
    private const byte TradeIdFlag = 16;

    /// <summary>Field presence bits that the protocol does not define.</summary>
    private const byte UnsupportedFlagsMask = 0xE0;

    /// <summary>Exchange symbol identifier accepted by this decoder.</summary>
    private readonly int _symbolId;

    /// <summary>Current absolute time state.</summary>
    private long _timeMilliseconds;

    /// <summary>Current absolute price state.</summary>
    private long _priceMicros;

    /// <summary>Current absolute quantity state.</summary>
    private long _quantityMicros;

    /// <summary>Current trade identifier state; this field is independent from the symbol header sequence.</summary>
    private long _tradeId;

    /// <summary>Last symbol-stream sequence accepted into the trade state.</summary>
    private long _lastSequence;

    /// <summary>Whether the current symbol stream must begin with a snapshot frame.</summary>
    private bool _waitingForSnapshot = true;

    internal PropTradeDecoder(int symbolId)
    {
        _symbolId = symbolId;
    }

    /// <summary>Decodes and applies one complete trade frame.</summary>
    internal PropTickDecodeResult Decode(byte[] payload)
    {
        var header = PropMarketDataProtocol.ReadHeader(payload);

        ValidateHeader(header);

        // A snapshot is accepted at any sequence and rebuilds state from zero, so it both starts a
        // stream and recovers from a gap.
        var snapshot = header.DataType == TradeSnapshotDataType;

        if (!snapshot && _waitingForSnapshot)
            return PropTickDecodeResult.Empty(
                PropTickDecodeStatus.WaitingForSnapshot,
                header.SymbolId,
                header.Sequence);

        // The check runs only after the snapshot wait, so a delta is compared against a sequence
        // that a snapshot actually set; any step other than exactly one, including a repeat or a
        // backward step, resets and forces a new snapshot.
        if (!snapshot && header.Sequence - _lastSequence != 1)
        {
            ResetState();

            return PropTickDecodeResult.Empty(
                PropTickDecodeStatus.SequenceGap,
                header.SymbolId,
                header.Sequence);
        }

        using MemoryStream stream = new(payload, writable: false) { Position = header.PayloadOffset };

        using BinaryReader reader = new(stream, Encoding.UTF8, leaveOpen: false);

        var fieldPresenceMask = reader.ReadByte();

        if ((fieldPresenceMask & UnsupportedFlagsMask) != 0)
            throw new InvalidDataException(
                $"Prop tick message contains unsupported flags '0x{fieldPresenceMask:X2}'.");

        // Snapshot fields start from zero, so an absent field in a snapshot means zero rather than
        // the previous value.
        var absoluteTimeMilliseconds = snapshot ? 0 : _timeMilliseconds;
        var absolutePriceMicros = snapshot ? 0 : _priceMicros;
        var absoluteQuantityMicros = snapshot ? 0 : _quantityMicros;
        var absoluteTradeId = snapshot ? 0 : _tradeId;

        // Fields are read in flag-bit order (time, price, quantity, trade identifier); the wire
        // order must match. Example: state price 1000000 with a delta of -250 gives 999750.
        if ((fieldPresenceMask & TimeFlag) != 0)
            absoluteTimeMilliseconds = checked(
                absoluteTimeMilliseconds + PropSignedLeb128.Read(reader));

        if ((fieldPresenceMask & PriceFlag) != 0)
            absolutePriceMicros = checked(
                absolutePriceMicros + PropSignedLeb128.Read(reader));

        // Quantity is sent as an absolute value, not a delta, unlike time, price and trade
        // identifier.
        if ((fieldPresenceMask & QuantityFlag) != 0)
            absoluteQuantityMicros = PropSignedLeb128.Read(reader);

        if ((fieldPresenceMask & TradeIdFlag) != 0)
            absoluteTradeId = checked(
                absoluteTradeId + PropSignedLeb128.Read(reader));

        // Validation runs before any field is stored, so a rejected frame leaves the previous
        // state and sequence untouched.
        if (absoluteQuantityMicros < 0)
            throw new InvalidDataException(string.Create(
                CultureInfo.InvariantCulture,
                $"Prop tick size '{absoluteQuantityMicros}' is invalid."));

        // Every byte must be consumed; leftover bytes mean the mask and payload disagree, and the
        // frame is rejected.
        if (stream.Position != stream.Length)
            throw new InvalidDataException(string.Create(
                CultureInfo.InvariantCulture,
                $"Prop tick message contains {stream.Length - stream.Position} unexpected trailing bytes."));

        // The DateTime constructor takes ticks, so this value is read as ticks here.
        var time = new DateTime(absoluteTimeMilliseconds);
        var isBuyerMaker = (fieldPresenceMask & IsBuyerMakerFlag) != 0;

        // State is committed only after every check has passed; an exception above leaves the
        // decoder as it was.
        _timeMilliseconds = absoluteTimeMilliseconds;
        _priceMicros = absolutePriceMicros;
        _quantityMicros = absoluteQuantityMicros;
        _tradeId = absoluteTradeId;

        _lastSequence = header.Sequence;
        // Cleared only by an applied frame, so a stream that starts with deltas keeps returning
        // WaitingForSnapshot.
        _waitingForSnapshot = false;

        return new PropTickDecodeResult(
            PropTickDecodeStatus.Applied,
            header.SymbolId,
            header.Sequence,
            snapshot,
            time,
            absolutePriceMicros,
            absoluteQuantityMicros,
            absoluteTradeId,
            isBuyerMaker);
    }

    internal void Reset()
    {
        ResetState();
    }

    private void ValidateHeader(PropMarketDataMessageHeader header)
    {
        // A frame for another symbol is an error rather than a skip, since mixing streams would
        // corrupt the delta state.
        if (header.SymbolId != _symbolId)
            throw new InvalidDataException(string.Create(
                CultureInfo.InvariantCulture,
                $"Tick decoder for symbol '{_symbolId}' cannot process symbol '{header.SymbolId}'."));

        switch (header.DataType)
        {
            case TradeDeltaDataType:
            case TradeSnapshotDataType:
                return;
            default:
                throw new InvalidDataException(
                    $"Unexpected Prop tick data type '{header.DataType.ToString(CultureInfo.InvariantCulture)}'.");
        }
    }

    /// <summary>
    /// Zeroing the sequence and waiting for a snapshot means the next delta is ignored until a
    /// snapshot arrives.
    /// </summary>
    private void ResetState()
    {
        _timeMilliseconds = 0;
        _priceMicros = 0;
        _quantityMicros = 0;
        _tradeId = 0;
        _lastSequence = 0;
        _waitingForSnapshot = true;
    }
}
