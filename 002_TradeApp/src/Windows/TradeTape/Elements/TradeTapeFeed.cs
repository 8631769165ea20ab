/*
 * Keeps the latest trades of one tape in a fixed ring of 100,000 slots, with one lock guarding
 * every read and write of the head and length. A new trade either takes a fresh slot through Push
 * or is folded into the newest slot by TryAggregateLast. Readers page backwards from the newest
 * entry with GetSlice. They count new arrivals with CountVisibleSince against a PushedSlots value
 * captured earlier.
 */
using TradeApp.Models.Configuration.TradeTape;
using TradeApp.Windows.TradeTape.Enums;

namespace TradeApp.Windows.TradeTape.Elements;

internal sealed class TradeTapeFeed
{
    #region Fields

    private const int RingCapacity = 100_000;

    private readonly TradeTapeItem?[] _buffer;
    private readonly Lock _gate = new();

    private int _headIndex;
    private int _length;
    /// <summary>
    /// _totalPushed grows on every push and every aggregation, _pushedSlots only when a new slot is
    /// written; Clear resets neither.
    /// </summary>
    private long _totalPushed;
    private long _pushedSlots;

    #endregion

    public TradeTapeFeed()
    {
        _buffer = new TradeTapeItem?[RingCapacity];
    }

    #region Properties

    public int Length => Volatile.Read(ref _length);
    public long TotalPushed => Volatile.Read(ref _totalPushed);
    public long PushedSlots => Volatile.Read(ref _pushedSlots);

    public int MaxScrollOffset
    {
        get
        {
            using var scope = _gate.EnterScope();
            return Math.Max(0, _length - 1);
        }
    }

    #endregion

    #region Public methods

    public void Push(in TradeTapeItem item)
    {
        using (_gate.EnterScope())
        {
            // When the ring is full this index equals the head, so the oldest trade is overwritten
            // and the head moves on: with head 0 and length 100,000 the write lands at 0 and the
            // head becomes 1.
            _buffer[(_headIndex + _length) % RingCapacity] = item;
            if (_length < RingCapacity)
                _length++;
            else
                _headIndex = (_headIndex + 1) % RingCapacity;
            _totalPushed++;
            _pushedSlots++;
        }
    }

    public bool TryAggregateLast(long tradeTime, Braroro.Enums.OrderSide orderSide, long price,
                                 long quantity, long quantityInUsd)
    {
        using (_gate.EnterScope())
        {
            if (_length == 0)
                return false;

            var lastIndex = (_headIndex + _length - 1) % RingCapacity;
            // Only a trade with the same timestamp ticks and side merges into the newest row;
            // otherwise this returns false and the row count stays the same.
            if (_buffer[lastIndex] is not { } item || item.TradeTimeTicks != tradeTime || item.Side != orderSide)
                return false;

            _buffer[lastIndex] = item.WithAggregated(quantity, quantityInUsd, price);
            _totalPushed++;
            return true;
        }
    }

    public int GetSlice(int scrollOffset, int rowCount, Span<TradeTapeItem> destination)
    {
        using var _ = _gate.EnterScope();

        if (_length == 0 || rowCount <= 0 || scrollOffset < 0 || scrollOffset >= _length)
            return 0;

        var copied = Math.Min(_length - scrollOffset, Math.Min(rowCount, destination.Length));
        for (var i = 0; i < copied; i++)
        {
            // Offset 0 is the newest trade: with length 5, offset 1 and three rows, logical
            // indexes 3, 2 and 1 are copied.
            var logicalIndex = _length - 1 - scrollOffset - i;
            var physicalIndex = (_headIndex + logicalIndex) % RingCapacity;
            destination[i] = _buffer[physicalIndex]!.Value;
        }

        return copied;
    }

    public int CountVisibleSince(long sincePushedSlots, TradeTapeUserConfig config, Models.TradingSystem.Symbol symbol)
    {
        using var _ = _gate.EnterScope();

        // New slots since the snapshot, capped by what the ring still holds, since overwritten
        // trades can no longer be checked.
        var candidates = (int)Math.Min(int.MaxValue, Math.Min(_pushedSlots - sincePushedSlots, _length));
        if (candidates <= 0)
            return 0;

        // With no volume bounds set, every candidate counts and the loop is skipped.
        if (config.MinVolume is null && config.MaxVolume is null)
            return candidates;

        var visible = 0;
        for (var i = 0; i < candidates; i++)
        {
            var logicalIndex = _length - 1 - i;
            var physicalIndex = (_headIndex + logicalIndex) % RingCapacity;
            var item = _buffer[physicalIndex]!.Value;
            if (TradeTapeFilter.IsVisible(in item, config))
                visible++;
        }

        return visible;
    }

    public void Clear()
    {
        using (_gate.EnterScope())
        {
            _headIndex = 0;
            _length = 0;
        }
    }

    #endregion
}
