/*
 * Describes one spot trading pair from JSON: its name, trading status, base and quote assets,
 * allowed order types, spot-trading flag and filter list. Strings go through
 * SpanStringPoolConverter and the status text through an enum converter, while equality, hashing,
 * printing and Clone each cover all seven properties in the same order. Because the two arrays are
 * compared, hashed and cloned by reference, two instances whose arrays hold equal elements but are
 * distinct objects are not equal, whereas a clone equals its source.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;

internal sealed class BinanceSpotSymbol : IEquatable<BinanceSpotSymbol>
{
    private Type EqualityContract => typeof(BinanceSpotSymbol);

    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Name { get; set; }

    /// <summary>
    /// The status value is turned into BinanceSymbolStatus by SpanEnumFromStringConverter.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceSymbolStatus>))]
    [DataMember(Name = "status")] public BinanceSymbolStatus Status { get; set; }

    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "baseAsset")] public string BaseAsset { get; set; }

    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "quoteAsset")] public string QuoteAsset { get; set; }

    [DataMember(Name = "orderTypes")] public BinanceSpotOrderType[] OrderTypes { get; set; }

    [DataMember(Name = "isSpotTradingAllowed")]
    public bool IsSpotTradingAllowed { get; set; }

    [DataMember(Name = "filters")] public BinanceFilterModel[] Filters { get; set; }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("BinanceSpotSymbol");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Name = ");
        builder.Append((object)Name);
        builder.Append(", Status = ");
        // Enum ToString gives the member name, or the number itself for a value with no named
        // member.
        builder.Append(Status.ToString());
        builder.Append(", BaseAsset = ");
        builder.Append((object)BaseAsset);
        builder.Append(", QuoteAsset = ");
        builder.Append((object)QuoteAsset);
        builder.Append(", OrderTypes = ");
        // An array's ToString is its type name, so OrderTypes and Filters print as type names
        // rather than their elements; a null array appends nothing.
        builder.Append((object)OrderTypes);
        builder.Append(", IsSpotTradingAllowed = ");
        builder.Append(IsSpotTradingAllowed.ToString());
        builder.Append(", Filters = ");
        builder.Append((object)Filters);
        return true;
    }

    public static bool operator !=(BinanceSpotSymbol? left, BinanceSpotSymbol? right)
    {
        return !(left == right);
    }

    public static bool operator ==(BinanceSpotSymbol? left, BinanceSpotSymbol? right)
    {
        if ((object?)left == right)
        {
            return true;
        }

        if ((object?)left != null)
        {
            return left.Equals(right);
        }

        return false;
    }

    public override int GetHashCode()
    {
        // Each step multiplies the running hash by -1521134295 and adds the next member's hash;
        // for the arrays that member hash comes from the array reference, matching how Equals
        // compares them.
        return ((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 +
                    EqualityComparer<string>.Default.GetHashCode(Name)) * -1521134295 +
                   EqualityComparer<BinanceSymbolStatus>.Default.GetHashCode(Status)) * -1521134295 +
                  EqualityComparer<string>.Default.GetHashCode(BaseAsset)) * -1521134295 +
                 EqualityComparer<string>.Default.GetHashCode(QuoteAsset)) * -1521134295 +
                EqualityComparer<BinanceSpotOrderType[]>.Default.GetHashCode(OrderTypes)) * -1521134295 +
               EqualityComparer<bool>.Default.GetHashCode(IsSpotTradingAllowed)) * -1521134295 +
              EqualityComparer<BinanceFilterModel[]>.Default.GetHashCode(Filters);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as BinanceSpotSymbol);
    }

    public bool Equals(BinanceSpotSymbol? other)
    {
        // Stops at the first differing member; OrderTypes and Filters must be the same array
        // objects, not just hold equal elements, for this to return true.
        return (object)this == other || ((other != null && EqualityContract == other.EqualityContract) &&
                                         EqualityComparer<string>.Default.Equals(Name, other.Name) &&
                                         EqualityComparer<BinanceSymbolStatus>.Default.Equals(Status, other.Status) &&
                                         EqualityComparer<string>.Default.Equals(BaseAsset, other.BaseAsset) &&
                                         EqualityComparer<string>.Default.Equals(QuoteAsset, other.QuoteAsset) &&
                                         EqualityComparer<BinanceSpotOrderType[]>.Default.Equals(OrderTypes,
                                             other.OrderTypes) && EqualityComparer<bool>.Default.Equals(
                                             IsSpotTradingAllowed, other.IsSpotTradingAllowed) &&
                                         EqualityComparer<BinanceFilterModel[]>.Default.Equals(Filters, other.Filters));
    }

    public BinanceSpotSymbol Clone()
    {
        return new BinanceSpotSymbol(this);
    }

    private BinanceSpotSymbol(BinanceSpotSymbol original)
    {
        Name = original.Name;
        Status = original.Status;
        BaseAsset = original.BaseAsset;
        QuoteAsset = original.QuoteAsset;
        // Copies the array references, so the clone and the original share OrderTypes and Filters
        // and changing an element through one shows in the other.
        OrderTypes = original.OrderTypes;
        IsSpotTradingAllowed = original.IsSpotTradingAllowed;
        Filters = original.Filters;
    }


    public BinanceSpotSymbol()
    {
        Name = string.Empty;
        BaseAsset = string.Empty;
        QuoteAsset = string.Empty;
        // The collection expressions create empty arrays, so a new symbol has no order types or
        // filters instead of null arrays.
        OrderTypes = [];
        Filters = [];
    }
}
