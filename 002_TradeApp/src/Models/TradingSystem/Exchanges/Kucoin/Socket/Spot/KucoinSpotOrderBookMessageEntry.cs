/*
 * Holds one order book level from a socket message as the raw price and quantity strings. It gives
 * the type record-style value semantics by hand: equality, the hash code and the text form all
 * depend on the two strings alone. JSON handling goes to the converter named in the attribute. The
 * setters are public, so changing an entry after it has been used as a dictionary key or set
 * member changes its hash. CapturedMembers yields a separate copy.
 */
using System.Runtime.CompilerServices;
using System.Text;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;

using TradeApp.TradingSystem.Exchanges.Kucoin.Converters;

[JsonCustomSerializer(typeof(KucoinSpotOrderBookMessageEntryConverter))]
internal sealed class KucoinSpotOrderBookMessageEntry : IEquatable<KucoinSpotOrderBookMessageEntry>
{
    private string price;
    private string quantity;
    
    /// <summary>
    /// Always this sealed type, so the type check in Equals passes for any two instances and the
    /// hash simply starts from a fixed value.
    /// </summary>
    private Type? EqualityContact => typeof(KucoinSpotOrderBookMessageEntry);

    public KucoinSpotOrderBookMessageEntry(string price, string quantity)
    {
        Price = price;
        Quantity = quantity;
    }

    public string Price
    {
        get => price;
        set => price = value;
    }

    public string Quantity
    {
        get => quantity;
        set => quantity = value;
    }

    public override string ToString()
    {
        StringBuilder sb = new();
        sb.Append(nameof(KucoinSpotOrderBookMessageEntry));
        sb.Append(" { ");
        if (PrintMembers(sb))
            sb.Append(' ');
        sb.Append('}');
        return sb.ToString();
    }

    private bool PrintMembers(StringBuilder sb)
    {
        // Throws InsufficientExecutionStackException instead of overflowing when the stack is
        // nearly used up.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        sb.Append("Price = ");
        sb.Append(Price);
        sb.Append(", Quantity = ");
        sb.Append(Quantity);
        return true;
    }

    public static bool operator !=(KucoinSpotOrderBookMessageEntry? left, KucoinSpotOrderBookMessageEntry? right) =>
        !(left == right);

    public static bool operator ==(KucoinSpotOrderBookMessageEntry? left, KucoinSpotOrderBookMessageEntry? right)
    {
        return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        int num = EqualityComparer<Type>.Default.GetHashCode(EqualityContact!);

        // The running hash is scaled by a fixed multiplier before each field is added, so swapping
        // price and quantity changes the result; a null string contributes 0.
        num = ((-1521134295 * num) + EqualityComparer<string>.Default.GetHashCode(price!));
        return (-1521134295 * num) + EqualityComparer<string>.Default.GetHashCode(quantity!);
    }

    public override bool Equals(object? obj) =>
        Equals(obj as KucoinSpotOrderBookMessageEntry);

    public bool Equals(KucoinSpotOrderBookMessageEntry? other)
    {
        // Strings compare ordinally, so "1.0" and "1.00" count as different entries even though
        // they are the same number.
        return ReferenceEquals(this, other) || (other is not null
                                                && EqualityContact == other.EqualityContact
                                                && EqualityComparer<string>.Default.Equals(price, other.price)
                                                && EqualityComparer<string>.Default.Equals(quantity, other.quantity));
    }

    /// <summary>
    /// The copy shares the same immutable string references, so a later setter call on either
    /// object leaves the other unchanged.
    /// </summary>
    public KucoinSpotOrderBookMessageEntry CapturedMembers() => new(this);
    private KucoinSpotOrderBookMessageEntry(KucoinSpotOrderBookMessageEntry original)
    {
        this.price = original.price;
        this.quantity = original.quantity;
    }
}
