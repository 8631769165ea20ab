/*
 * Holds the funding fields of a futures ticker deserialized from JSON: the symbol, a nullable
 * funding rate and a nullable next funding time, each bound to its JSON key by DataMember. Equals,
 * GetHashCode and the operators give value equality over these three properties, ToString prints
 * them on one line, and Clone copies them into a new instance.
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

internal sealed class BybitFuturesTicker : IEquatable<BybitFuturesTicker>
{
    /// <summary>
    /// Fixed because the class is sealed, so it never makes two non-null tickers unequal.
    /// </summary>
    private Type EqualityContract => typeof(BybitFuturesTicker);

    [DataMember(Name = "symbol")]
    public string Symbol { get; set; }

    [DataMember(Name = "fundingRate")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanNullableDecimalConverter))]
    public decimal? FundingRate { get; set; }

    /// <summary>
    /// Kept as the raw long produced by the converter from a JSON string; this type does no
    /// conversion to a time.
    /// </summary>
    [DataMember(Name = "nextFundingTime")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanNullableLongFromStringConverter))]
    public long? NextFundingTime { get; set; }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("BybitFuturesTicker");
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
        builder.Append("Symbol = ");
        builder.Append((object)Symbol);
        builder.Append(", FundingRate = ");
        // Nullable ToString returns an empty string when there is no value, so an absent rate
        // prints as "FundingRate = , NextFundingTime = ...".
        builder.Append(FundingRate.ToString());
        builder.Append(", NextFundingTime = ");
        builder.Append(NextFundingTime.ToString());
        return true;
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public static bool operator !=(BybitFuturesTicker? left, BybitFuturesTicker? right)
    {
        return !(left == right);
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public static bool operator ==(BybitFuturesTicker? left, BybitFuturesTicker? right)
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
        // Combines the same three members in the same order as Equals; decimal hashing ignores
        // trailing zeros, so 0.0001 and 0.00010 hash alike, matching their equality below.
        return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Symbol)) * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(FundingRate)) * -1521134295 + EqualityComparer<long?>.Default.GetHashCode(NextFundingTime);
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public override bool Equals(object? obj)
    {
        return Equals(obj as BybitFuturesTicker);
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public bool Equals(BybitFuturesTicker? other)
    {
        if ((object?)this != other)
        {
            // Symbols compare ordinally and case-sensitively, and decimal equality is numeric, so
            // a rate of 0.00010 equals 0.0001; two null rates or two null times match each other,
            // while null never matches a value.
            if ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(Symbol, other.Symbol) && EqualityComparer<decimal?>.Default.Equals(FundingRate, other.FundingRate) && EqualityComparer<long?>.Default.Equals(NextFundingTime, other.NextFundingTime))
            {
                return true;
            }

            return false;
        }

        return true;
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public BybitFuturesTicker Clone()
    {
        return new BybitFuturesTicker(this);
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    private BybitFuturesTicker(BybitFuturesTicker original)
    {
        Symbol = original.Symbol;
        FundingRate = original.FundingRate;
        NextFundingTime = original.NextFundingTime;
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public BybitFuturesTicker()
    {
        // Only Symbol gets a starting value; the rate and time stay null until assigned.
        Symbol = string.Empty;
    }
}
