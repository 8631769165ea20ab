/*
 * Holds a prelisting contract's current auction phase and its list of phases, read from JSON with
 * the phase name converted to BybitAuctionPhase. Equality, hashing, printing and cloning follow
 * the same pattern as the sibling models, except that the Phases array takes part by reference,
 * not by content.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Futures;

internal sealed class BybitPrelistingInfo : IEquatable<BybitPrelistingInfo>
{
    private Type EqualityContract => typeof(BybitPrelistingInfo);

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanEnumFromStringConverter<BybitAuctionPhase>))]
    [DataMember(Name = "curAuctionPhase")]
    public BybitAuctionPhase CurrentPhase { get; set; }

    /// <summary>
    /// Never null right after construction, so an info without phases iterates as empty.
    /// </summary>
    [DataMember(Name = "phases")]
    public BybitPrelistingPhase[] Phases { get; set; }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("BybitPrelistingInfo");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("CurrentPhase = ");
        builder.Append(CurrentPhase.ToString());
        builder.Append(", Phases = ");
        // An array's ToString gives its type name, so the printed Phases value shows the array
        // type and not the individual phases.
        builder.Append((object)Phases);
        return true;
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public static bool operator !=(BybitPrelistingInfo? left, BybitPrelistingInfo? right)
    {
        return !(left == right);
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public static bool operator ==(BybitPrelistingInfo? left, BybitPrelistingInfo? right)
    {
        if ((object?)left != right)
        {
            return (object?)left != null && left.Equals(right);
        }

        return true;
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public override int GetHashCode()
    {
        // An array's default hash follows its reference identity, so two infos holding separate
        // arrays with identical phases usually hash differently.
        return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<BybitAuctionPhase>.Default.GetHashCode(CurrentPhase)) * -1521134295 + EqualityComparer<BybitPrelistingPhase[]>.Default.GetHashCode(Phases);
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public override bool Equals(object? obj)
    {
        return Equals(obj as BybitPrelistingInfo);
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public bool Equals(BybitPrelistingInfo? other)
    {
        if ((object?)this != other)
        {
            // Phases compares by reference, so two infos parsed separately from the same JSON are
            // unequal unless they share one array instance, while a Clone equals its source
            // because it reuses the array.
            if ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<BybitAuctionPhase>.Default.Equals(CurrentPhase, other.CurrentPhase) && EqualityComparer<BybitPrelistingPhase[]>.Default.Equals(Phases, other.Phases))
            {
                return true;
            }

            return false;
        }

        return true;
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public BybitPrelistingInfo Clone()
    {
        return new BybitPrelistingInfo(this);
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    private BybitPrelistingInfo(BybitPrelistingInfo original)
    {
        CurrentPhase = original.CurrentPhase;
        // Only the array reference is copied, so the clone and the original share the same phase
        // elements, and a change to any element shows in both.
        Phases = original.Phases;
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public BybitPrelistingInfo()
    {
        Phases = Array.Empty<BybitPrelistingPhase>();
    }
}
