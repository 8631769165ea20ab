/*
 * Holds one futures contract description deserialized by SpanJson, with each property bound to its
 * JSON key through its DataMember name and some read through custom converters. Equals,
 * GetHashCode and the two operators give value equality over the same eleven properties in
 * declaration order. For the nested filter and prelisting types, that equality extends only as far
 * as those types define their own. ToString builds a one-line dump through PrintMembers, and Clone
 * copies every property through a private copy constructor.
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
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Futures.Filters;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Futures;

internal sealed class BybitFuturesSymbol : IEquatable<BybitFuturesSymbol>
{
    /// <summary>
    /// The class is sealed, so this is always typeof(BybitFuturesSymbol), and the contract check in
    /// Equals passes whenever the other instance is non-null, leaving the properties to decide.
    /// </summary>
    private Type EqualityContract => typeof(BybitFuturesSymbol);

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
    [DataMember(Name = "symbol")]
    public string Name { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
    [DataMember(Name = "baseCoin")]
    public string BaseAsset { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
    [DataMember(Name = "quoteCoin")]
    public string QuoteAsset { get; set; }

    [DataMember(Name = "launchTime")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanNullableDateTimeFromStringConverter))]
    public DateTime? ListingTime { get; set; }

    [DataMember(Name = "deliveryTime")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanNullableDateTimeFromStringConverter))]
    public DateTime? DeliveryTime { get; set; }

    /// <summary>
    /// Read from a JSON string through the enum converter; a freshly constructed instance holds the
    /// enum's default value.
    /// </summary>
    [DataMember(Name = "status")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanEnumFromStringConverter<BybitSymbolStatus>))]
    public BybitSymbolStatus Status { get; set; }

    [DataMember(Name = "lotSizeFilter")]
    public BybitFuturesLotSizeFilter LotSizeFilter { get; set; }

    [DataMember(Name = "priceFilter")]
    public BybitFuturesPriceFilter PriceFilter { get; set; }

    [DataMember(Name = "leverageFilter")]
    public BybitFuturesLeverageFilter LeverageFilter { get; set; }

    [DataMember(Name = "isPreListing")]
    public bool IsPrelisting { get; set; }

    /// <summary>
    /// Unlike the strings, this is null in a freshly constructed instance, so readers of its phases
    /// need a null check.
    /// </summary>
    [DataMember(Name = "preListingInfo")]
    public BybitPrelistingInfo PrelistingInfo { get; set; }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("BybitFuturesSymbol");
        stringBuilder.Append(" { ");
        // PrintMembers always returns true, so the output always has a space before the closing
        // brace, e.g. "BybitFuturesSymbol { Name = X, ..., IsPrelisting = False, PrelistingInfo =
        // }" when PrelistingInfo is null.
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
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted, since
        // appending the nested objects calls their own ToString, which may go deeper.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Name = ");
        // Appending as object writes nothing for null, and nullable dates print empty when unset,
        // so a missing member shows as an empty value after its equals sign.
        builder.Append((object)Name);
        builder.Append(", BaseAsset = ");
        builder.Append((object)BaseAsset);
        builder.Append(", QuoteAsset = ");
        builder.Append((object)QuoteAsset);
        builder.Append(", ListingTime = ");
        builder.Append(ListingTime.ToString());
        builder.Append(", DeliveryTime = ");
        builder.Append(DeliveryTime.ToString());
        builder.Append(", Status = ");
        builder.Append(Status.ToString());
        builder.Append(", LotSizeFilter = ");
        builder.Append((object)LotSizeFilter);
        builder.Append(", PriceFilter = ");
        builder.Append((object)PriceFilter);
        builder.Append(", LeverageFilter = ");
        builder.Append((object)LeverageFilter);
        builder.Append(", IsPrelisting = ");
        builder.Append(IsPrelisting.ToString());
        builder.Append(", PrelistingInfo = ");
        builder.Append((object)PrelistingInfo);
        return true;
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public static bool operator !=(BybitFuturesSymbol? left, BybitFuturesSymbol? right)
    {
        return !(left == right);
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public static bool operator ==(BybitFuturesSymbol? left, BybitFuturesSymbol? right)
    {
        // Equal when both are the same reference, including both null; otherwise a null left side
        // is unequal, and a non-null left side defers to Equals, which handles a null right side.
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
        // Folds each member's hash into a running value by multiplying by a fixed constant and
        // adding, in the order Equals compares them, so equal instances hash alike when the nested
        // types' hashes agree with their Equals.
        return ((((((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(BaseAsset)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(QuoteAsset)) * -1521134295 + EqualityComparer<DateTime?>.Default.GetHashCode(ListingTime)) * -1521134295 + EqualityComparer<DateTime?>.Default.GetHashCode(DeliveryTime)) * -1521134295 + EqualityComparer<BybitSymbolStatus>.Default.GetHashCode(Status)) * -1521134295 + EqualityComparer<BybitFuturesLotSizeFilter>.Default.GetHashCode(LotSizeFilter)) * -1521134295 + EqualityComparer<BybitFuturesPriceFilter>.Default.GetHashCode(PriceFilter)) * -1521134295 + EqualityComparer<BybitFuturesLeverageFilter>.Default.GetHashCode(LeverageFilter)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(IsPrelisting)) * -1521134295 + EqualityComparer<BybitPrelistingInfo>.Default.GetHashCode(PrelistingInfo);
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public override bool Equals(object? obj)
    {
        // as yields null for any other type, so comparing with a non-symbol object returns false.
        return Equals(obj as BybitFuturesSymbol);
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public bool Equals(BybitFuturesSymbol? other)
    {
        if ((object?)this != other)
        {
            // Stops at the first mismatch; strings compare ordinally and case-sensitively, and
            // DateTime values compare by ticks, so two times that differ only in Kind still match.
            if ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(Name, other.Name) && EqualityComparer<string>.Default.Equals(BaseAsset, other.BaseAsset) && EqualityComparer<string>.Default.Equals(QuoteAsset, other.QuoteAsset) && EqualityComparer<DateTime?>.Default.Equals(ListingTime, other.ListingTime) && EqualityComparer<DateTime?>.Default.Equals(DeliveryTime, other.DeliveryTime) && EqualityComparer<BybitSymbolStatus>.Default.Equals(Status, other.Status) && EqualityComparer<BybitFuturesLotSizeFilter>.Default.Equals(LotSizeFilter, other.LotSizeFilter) && EqualityComparer<BybitFuturesPriceFilter>.Default.Equals(PriceFilter, other.PriceFilter) && EqualityComparer<BybitFuturesLeverageFilter>.Default.Equals(LeverageFilter, other.LeverageFilter) && EqualityComparer<bool>.Default.Equals(IsPrelisting, other.IsPrelisting) && EqualityComparer<BybitPrelistingInfo>.Default.Equals(PrelistingInfo, other.PrelistingInfo))
            {
                return true;
            }

            return false;
        }

        return true;
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public BybitFuturesSymbol Clone()
    {
        return new BybitFuturesSymbol(this);
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    private BybitFuturesSymbol(BybitFuturesSymbol original)
    {
        // Plain assignment, so the clone shares the original's PrelistingInfo instance, and
        // changes to its contents show in both; the filters are shared too if they are reference
        // types.
        Name = original.Name;
        BaseAsset = original.BaseAsset;
        QuoteAsset = original.QuoteAsset;
        ListingTime = original.ListingTime;
        DeliveryTime = original.DeliveryTime;
        Status = original.Status;
        LotSizeFilter = original.LotSizeFilter;
        PriceFilter = original.PriceFilter;
        LeverageFilter = original.LeverageFilter;
        IsPrelisting = original.IsPrelisting;
        PrelistingInfo = original.PrelistingInfo;
    }

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    public BybitFuturesSymbol()
    {
        // The three strings start empty rather than null until something assigns them; the
        // filters, PrelistingInfo and both dates keep their defaults.
        Name = string.Empty;
        BaseAsset = string.Empty;
        QuoteAsset = string.Empty;
    }
}
