/*
 * Holds what PropTickDecoder.Decode returns for one tick message: the status, plus the symbol id
 * and sequence taken from the header. For an applied message it also carries the rebuilt time, raw
 * price, size, open interest and buy flag.
 */
using System;

namespace TradeApp.TradingSystem.Prop.MarketData;

internal readonly struct PropTickDecodeResult
{
    private readonly PropTickDecodeStatus _status;
    private readonly int _symbolId;
    private readonly long _sequence;
    private readonly bool _isSnapshot;
    private readonly DateTime _time;
    private readonly long _rawPrice;
    private readonly long _size;
    private readonly long _openInterest;
    private readonly bool _isBuy;

    internal PropTickDecodeResult(
        PropTickDecodeStatus status,
        int symbolId,
        long sequence,
        bool isSnapshot,
        DateTime time,
        long rawPrice,
        long size,
        long openInterest,
        bool isBuy)
    {
        _status = status;
        _symbolId = symbolId;
        _sequence = sequence;
        _isSnapshot = isSnapshot;
        _time = time;
        _rawPrice = rawPrice;
        _size = size;
        _openInterest = openInterest;
        _isBuy = isBuy;
    }

    internal PropTickDecodeStatus Status => _status;
    internal int SymbolId => _symbolId;
    internal long Sequence => _sequence;
    internal bool IsSnapshot => _isSnapshot;
    internal DateTime Time => _time;
    internal long RawPrice => _rawPrice;
    internal long Size => _size;
    internal long OpenInterest => _openInterest;
    internal bool IsBuy => _isBuy;
    /// <summary>
    /// Only Applied results carry meaningful value fields. Every other status is built through
    /// Empty, which leaves them at their defaults.
    /// </summary>
    internal bool IsApplied => Status == PropTickDecodeStatus.Applied;
    /// <summary>
    /// On a gap the decoder has already reset itself, so later incremental messages report
    /// WaitingForSnapshot until a snapshot is applied.
    /// </summary>
    internal bool RequiresResynchronization => Status == PropTickDecodeStatus.SequenceGap;

    /// <summary>
    /// Time is default(DateTime) and every numeric field is zero, so callers must check IsApplied
    /// before reading them.
    /// </summary>
    internal static PropTickDecodeResult Empty(PropTickDecodeStatus status, int symbolId, long sequence)
    {
        return new PropTickDecodeResult(
            status,
            symbolId,
            sequence,
            isSnapshot: false,
            time: default,
            rawPrice: 0,
            size: 0,
            openInterest: 0,
            isBuy: false);
    }
}
