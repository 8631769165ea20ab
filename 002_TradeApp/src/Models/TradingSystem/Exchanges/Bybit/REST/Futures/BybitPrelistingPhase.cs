/*
 * Describes one auction phase of a prelisting contract: the phase, read from a JSON string into
 * BybitAuctionPhase, and optional start and end times read through a date converter. Its instances
 * are the elements of BybitPrelistingInfo.Phases, and equality, hashing, ToString and Clone work
 * over these three properties in declaration order.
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

internal sealed class BybitPrelistingPhase : IEquatable<BybitPrelistingPhase>
{
    /// <summary>
    /// typeof of this sealed class, so it is identical for every instance and never decides the
    /// outcome of Equals.
    /// </summary>
    private Type EqualityContract => typeof(BybitPrelistingPhase);

    [DataMember(Name = "phase")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanEnumFromStringConverter<BybitAuctionPhase>))]
    public BybitAuctionPhase Phase { get; set; }

    /// <summary>
    /// Nullable, so a phase without a known start keeps null; nothing in this type checks that
    /// StartTime comes before EndTime.
    /// </summary>
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanNullableDateTimeFromStringConverter))]
    [DataMember(Name = "startTime")]
    public DateTime? StartTime { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanNullableDateTimeFromStringConverter))]
    [DataMember(Name = "endTime")]
    public DateTime? EndTime { get; set; }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("BybitPrelistingPhase");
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
        builder.Append("Phase = ");
        builder.Append(Phase.ToString());
        builder.Append(", StartTime = ");
        // A missing time prints as empty, as in "Phase = X, StartTime = , EndTime = ".
        builder.Append(StartTime.ToString());
        builder.Append(", EndTime = ");
        builder.Append(EndTime.ToString());
        return true;
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public static bool operator !=(BybitPrelistingPhase? left, BybitPrelistingPhase? right)
    {
        return !(left == right);
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public static bool operator ==(BybitPrelistingPhase? left, BybitPrelistingPhase? right)
    {
        if ((object?)left != right)
        {
            // A null left operand can only equal a null right operand, and that case was already
            // caught by the reference check above; otherwise Equals decides.
            return (object?)left != null && left.Equals(right);
        }

        return true;
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public override int GetHashCode()
    {
        // Mixes the three members in the order Equals compares them, so equal phases hash alike.
        return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<BybitAuctionPhase>.Default.GetHashCode(Phase)) * -1521134295 + EqualityComparer<DateTime?>.Default.GetHashCode(StartTime)) * -1521134295 + EqualityComparer<DateTime?>.Default.GetHashCode(EndTime);
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public override bool Equals(object? obj)
    {
        return Equals(obj as BybitPrelistingPhase);
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public bool Equals(BybitPrelistingPhase? other)
    {
        if ((object?)this != other)
        {
            // DateTime comparison uses ticks only, so a UTC value and a local value with the same
            // ticks count as equal, and a null time equals only another null.
            if ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<BybitAuctionPhase>.Default.Equals(Phase, other.Phase) && EqualityComparer<DateTime?>.Default.Equals(StartTime, other.StartTime) && EqualityComparer<DateTime?>.Default.Equals(EndTime, other.EndTime))
            {
                return true;
            }

            return false;
        }

        return true;
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public BybitPrelistingPhase Clone()
    {
        return new BybitPrelistingPhase(this);
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    private BybitPrelistingPhase(BybitPrelistingPhase original)
    {
        // The times are value types and copy outright, so changing the clone's times leaves the
        // original untouched.
        Phase = original.Phase;
        StartTime = original.StartTime;
        EndTime = original.EndTime;
    }

    /// <summary>
    /// Leaves Phase at its default value and both times null until they are assigned.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public BybitPrelistingPhase()
    {
    }
}
