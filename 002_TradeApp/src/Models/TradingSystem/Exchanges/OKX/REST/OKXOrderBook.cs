/*
 * Holds an order book snapshot from the OKX REST API: ask and bid sides, an optional sequence id
 * and a timestamp. Each side is a list-like struct over an array of entries. That array is either
 * owned by the caller or rented from ArrayPool, in which case it may be longer than the entry
 * count. ReturnBuffers hands rented arrays back to the pool. The book class adds value equality, a
 * readable ToString and a With copy.
 */
using SpanJson;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

sealed internal class OKXOrderBook : IEquatable<OKXOrderBook?>
{
    /// <summary>
    /// The class is sealed, so this is always typeof(OKXOrderBook). It is still mixed into both
    /// Equals and GetHashCode.
    /// </summary>
    private Type EqualityContract => typeof(OKXOrderBook);

    [JsonCustomSerializer(typeof(TradeApp.TradingSystem.Exchanges.OKX.JsonFormatters.OKXRestOrderBookSideFormatter))]
    [DataMember(Name = "asks")]
    public OKXOrderBookSide Asks { get; set; }

    [JsonCustomSerializer(typeof(TradeApp.TradingSystem.Exchanges.OKX.JsonFormatters.OKXRestOrderBookSideFormatter))]
    [DataMember(Name = "bids")]
    public OKXOrderBookSide Bids { get; set; }

    [DataMember(Name = "seqId")]
    public long? SequenceId { get; set; }

    [JsonCustomSerializer(typeof(SpanLongFromStringConverter))]
    [DataMember(Name = "ts")]
    public long Timestamp { get; set; }

    public OKXOrderBook()
    {
    }

    /// <summary>
    /// Copying the side structs copies their array references. A copy made by With therefore shares
    /// its entry buffers with the original, and ReturnBuffers on either one returns arrays the
    /// other still points to.
    /// </summary>
    private OKXOrderBook(OKXOrderBook original)
    {
        Asks = original.Asks;
        Bids = original.Bids;
        SequenceId = original.SequenceId;
        Timestamp = original.Timestamp;
    }

    /// <summary>
    /// The sides are cleared to default before their arrays are returned, so this book no longer
    /// exposes the returned arrays. A default side has a null array and _fromPool false, so calling
    /// this a second time does nothing.
    /// </summary>
    internal void ReturnBuffers()
    {
        var asks = Asks;
        var bids = Bids;

        Asks = default;
        Bids = default;

        asks.ReturnBuffer();
        bids.ReturnBuffer();
    }

    public override string ToString()
    {
        var builder = new StringBuilder();

        builder.Append(nameof(OKXOrderBook));
        builder.Append(" { ");

        if (TryFormatMembers(builder))
            builder.Append(' ');

        builder.Append('}');

        return builder.ToString();
    }

    /// <summary>
    /// EnsureSufficientExecutionStack throws if the stack is nearly exhausted. The method always
    /// returns true, so ToString always adds a space before the closing brace. OKXOrderBookSide
    /// does not override ToString, so Asks and Bids print their type name. A null SequenceId prints
    /// as an empty string, giving output like "SequenceId = , Timestamp = 5".
    /// </summary>
    private bool TryFormatMembers(StringBuilder builder)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append(nameof(Asks));
        builder.Append(" = ");
        builder.Append(Asks.ToString());
        builder.Append(", ");

        builder.Append(nameof(Bids));
        builder.Append(" = ");
        builder.Append(Bids.ToString());
        builder.Append(", ");

        builder.Append(nameof(SequenceId));
        builder.Append(" = ");
        builder.Append(SequenceId.ToString());
        builder.Append(", ");

        builder.Append(nameof(Timestamp));
        builder.Append(" = ");
        builder.Append(Timestamp.ToString());

        return true;
    }

    public static bool operator !=(OKXOrderBook? left, OKXOrderBook? right) => !(left == right);
    /// <summary>
    /// The reference check makes two nulls equal; when only one side is null, the result is false.
    /// </summary>
    public static bool operator ==(OKXOrderBook? left, OKXOrderBook? right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    /// <summary>
    /// Each step multiplies by -1521134295 and adds the next field's hash. The side hashes come
    /// from the default struct hashing of their fields.
    /// </summary>
    public override int GetHashCode() => ((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<OKXOrderBookSide>.Default.GetHashCode(Asks)) * -1521134295 + EqualityComparer<OKXOrderBookSide>.Default.GetHashCode(Bids)) * -1521134295 + EqualityComparer<long?>.Default.GetHashCode(SequenceId)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(Timestamp));
    public override bool Equals(object? obj) => Equals(obj as OKXOrderBook);

    /// <summary>
    /// Sides are compared with default struct equality, which compares the array by reference. Two
    /// books with identical entries in different arrays are therefore unequal.
    /// </summary>
    public bool Equals(OKXOrderBook? other) => ReferenceEquals(this, other) || (other is not null && EqualityContract == other.EqualityContract && EqualityComparer<OKXOrderBookSide>.Default.Equals(Asks, other.Asks) && EqualityComparer<OKXOrderBookSide>.Default.Equals(Bids, other.Bids) && EqualityComparer<long?>.Default.Equals(SequenceId, other.SequenceId) && EqualityComparer<long>.Default.Equals(Timestamp, other.Timestamp));
    public OKXOrderBook With() => new(this);
}

/// <summary>
/// Each ask or bid entry in the JSON is read by its own converter into a price and a quantity.
/// </summary>
[JsonCustomSerializer(typeof(TradeApp.TradingSystem.Exchanges.OKX.Converters.OKXRestOrderBookEntryConverter))]
readonly struct OKXOrderBookEntry(Braroro.RawDecimal price, decimal quantity)
{
    public Braroro.RawDecimal Price { get; } = price;
    public decimal Quantity { get; } = quantity;
}

/// <summary>
/// Count comes from _count, not from the array length, because a rented buffer can be larger than
/// the number of entries filled.
/// </summary>
readonly struct OKXOrderBookSide : IReadOnlyList<OKXOrderBookEntry>
{
    private readonly OKXOrderBookEntry[] _entries;
    private readonly bool _fromPool;
    private readonly int _count;

    /// <summary>
    /// This constructor is for caller-owned arrays: Count equals the array length and ReturnBuffer
    /// leaves the array alone.
    /// </summary>
    public OKXOrderBookSide(OKXOrderBookEntry[] entries)
    {
        _entries = entries;
        _count = entries.Length;
        _fromPool = false;
    }

    /// <summary>
    /// This constructor marks the buffer as rented. For example, a 16-slot rented array holding 10
    /// entries gives Count 10, and slots 10 to 15 are never read.
    /// </summary>
    internal OKXOrderBookSide(OKXOrderBookEntry[] buffer, int count)
    {
        _entries = buffer;
        _count = count;
        _fromPool = true;
    }

    public int Count => _count;

    public OKXOrderBookEntry this[int index]
    {
        get
        {
            // Casting to uint turns a negative index into a huge value, so one comparison rejects
            // both ranges. For example, -1 becomes 4294967295, which is at least Count.
            if ((uint)index >= (uint)Count)
                throw new ArgumentOutOfRangeException(nameof(index));
            return _entries[index];
        }
    }

    public IEnumerator<OKXOrderBookEntry> GetEnumerator()
    {
        for (int i = 0; i < Count; i++)
            yield return _entries[i];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Only rented arrays go back to the pool, and a default struct with a null array is skipped.
    /// Nothing resets _fromPool, so the caller has to make sure this runs only once per buffer.
    /// </summary>
    internal void ReturnBuffer()
    {
        if (_fromPool && _entries != null)
            System.Buffers.ArrayPool<OKXOrderBookEntry>.Shared.Return(_entries);
    }
}
