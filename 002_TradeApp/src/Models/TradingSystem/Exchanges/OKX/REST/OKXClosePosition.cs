/*
 * Holds the client order id for a close-position request, mapped to the JSON key clOrdId, and
 * gives it value semantics. Two instances are equal when their contract type and id match, and
 * GetHashCode combines the same two parts, so equal objects hash alike. ToString prints the id,
 * and Clone copies it into a new instance through the private copy constructor.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

using System;
using System.Collections.Generic;
using System.Text;

using Braroro.JSON;

using SpanJson;
using System.Runtime.Serialization;

internal sealed class OKXClosePosition : IEquatable<OKXClosePosition>
{
    [DataMember(Name = "clOrdId")]
    public string? ClientOrderId { get; set; }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append("OKXClosePosition");
        sb.Append(" { ");
        // PrintMembers always returns true, so a space always comes before the closing brace, as
        // in "OKXClosePosition { ClientOrderId = abc }".
        if (PrintMembers(sb))
        {
            sb.Append(' ');
        }
        sb.Append('}');
        return sb.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("ClientOrderId = ");
        // The cast picks the Append(object) overload, which appends nothing for a null id.
        builder.Append((object?)this.ClientOrderId);
        return true;
    }

    public static bool operator !=(OKXClosePosition? left, OKXClosePosition? right)
    {
        return !(left == right);
    }

    public static bool operator ==(OKXClosePosition? left, OKXClosePosition? right)
    {
        // The reference check makes two nulls equal; a null left with a non-null right gives false
        // without calling Equals.
        return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        // The contract hash is multiplied before the id hash is added, so both parts shape the
        // result.
        return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract)
            * -1521134295)
            + EqualityComparer<string?>.Default.GetHashCode(this.ClientOrderId!);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as OKXClosePosition);
    }

    public bool Equals(OKXClosePosition? other)
    {
        return ReferenceEquals(this, other)
            || (other is not null
                && this.EqualityContract == other.EqualityContract
                && EqualityComparer<string?>.Default.Equals(this.ClientOrderId, other.ClientOrderId));
    }

    /// <summary>
    /// This always returns this sealed class, so the contract check in Equals passes for any two
    /// instances.
    /// </summary>
    Type EqualityContract
    {
        get => typeof(OKXClosePosition);
    }

    public OKXClosePosition Clone()
    {
        return new OKXClosePosition(this);
    }

    private OKXClosePosition(OKXClosePosition original)
    {
        ClientOrderId = original.ClientOrderId;
    }

    public OKXClosePosition()
    {
    }
}
