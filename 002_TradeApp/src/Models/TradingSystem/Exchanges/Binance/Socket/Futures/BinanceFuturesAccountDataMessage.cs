/*
 * Holds the balances and positions of an account update, read from keys B and P, and gives the
 * object value-style equality, hashing, printing and cloning. Equals, GetHashCode and the == and
 * != operators all use the same comparisons, and EqualityContract is folded in so that only
 * objects of exactly this type can match. The arrays are compared by reference, so two messages
 * with separate arrays that hold equal-looking contents are unequal. Clone hands the same arrays
 * to the new instance.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;

using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;

internal sealed class BinanceFuturesAccountDataMessage : IEquatable<BinanceFuturesAccountDataMessage>
{
    /// <summary>
    /// Fixed to this type; it seeds the hash and must be equal in Equals.
    /// </summary>
    private Type EqualityContract => typeof(BinanceFuturesAccountDataMessage);

    /// <remarks>
    ///     <c>"B":[{"a":"TRX","wb":"23.72469206","cw":"23.72469206"}]</c>
    /// </remarks>
    [DataMember(Name = "B")]
    public BinanceFuturesAssetMessage[] Balances
    {
        get => field;
        set => field = value;
    } = [];

    /// <summary>
    /// Starts as an empty array, as Balances does, so neither is null until something assigns null.
    /// </summary>
    [DataMember(Name = "P")]
    public BinanceFuturesPositionMessage[] Positions
    {
        get => field;
        set => field = value;
    } = [];

    public BinanceFuturesAccountDataMessage()
    {
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append("BinanceFuturesAccountDataMessage");
        sb.Append(" { ");
        if (PrintMembers(sb))
        {
            sb.Append(' ');
        }

        sb.Append('}');
        return sb.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing the stack when
        // printing nests too deeply.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Balances = ");
        // Appending an array as an object writes its type name, not its elements.
        builder.Append((object)Balances);
        builder.Append(", Positions = ");
        builder.Append((object)Positions);

        return true;
    }

    public static bool operator !=(BinanceFuturesAccountDataMessage left, BinanceFuturesAccountDataMessage right)
    {
        return !(left == right);
    }

    public static bool operator ==(BinanceFuturesAccountDataMessage left, BinanceFuturesAccountDataMessage right)
    {
        // The reference check comes first, so two nulls are equal; a null left side with a
        // non-null right side gives false without calling Equals.
        return (object)left == right || (left is not null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295) +
                EqualityComparer<BinanceFuturesAssetMessage[]>.Default.GetHashCode(Balances)) *
               -1521134295 +
               EqualityComparer<BinanceFuturesPositionMessage[]>.Default.GetHashCode(Positions);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as BinanceFuturesAccountDataMessage);
    }

    public bool Equals(BinanceFuturesAccountDataMessage? other)
    {
        return (object)this == other ||
               (other is not null && EqualityContract == other.EqualityContract &&
                EqualityComparer<BinanceFuturesAssetMessage[]>.Default.Equals(Balances, other.Balances) &&
                EqualityComparer<BinanceFuturesPositionMessage[]>.Default.Equals(Positions, other.Positions));
    }

    /// <summary>
    /// Shallow: the new instance points at the same Balances and Positions arrays.
    /// </summary>
    public BinanceFuturesAccountDataMessage Clone() => new(this);

    private BinanceFuturesAccountDataMessage(BinanceFuturesAccountDataMessage original)
    {
        Balances = original.Balances;
        Positions = original.Positions;
    }
}
