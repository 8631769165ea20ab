/*
 * Holds one spot trading symbol's rules and fees, read from JSON: each property is bound to a JSON
 * field by its DataMember name and names a custom SpanJson converter type. Around the data it
 * gives record-like value semantics: equality over all fifteen properties plus an equality
 * contract, a hash code built from the same values, a readable ToString, and a Clone made by a
 * private copy constructor. Equals, GetHashCode, PrintMembers and the copy constructor each list
 * every property by hand, so a new property must be added to all four to keep them consistent.
 */
using SpanJson;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;

/// <summary>Represents a Bitget spot trading symbol with its configuration and trading rules.</summary>
internal sealed class BitgetSpotSymbol : IEquatable<BitgetSpotSymbol>
{
    /// <summary>Gets or sets the symbol name.</summary>
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "symbol")]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>Gets or sets the listing time.</summary>
    [JsonCustomSerializer(typeof(SpanNullableDateTimeFromStringConverter))]
    [DataMember(Name = "openTime")]
    public DateTime? ListingTime { get; set; }

    /// <summary>Gets or sets the base asset.</summary>
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "baseCoin")]
    public string BaseAsset { get; set; } = string.Empty;

    /// <summary>Gets or sets the quote asset.</summary>
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "quoteCoin")]
    public string QuoteAsset { get; set; } = string.Empty;

    /// <summary>Gets or sets the minimum order quantity.</summary>
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "minTradeAmount")]
    public decimal MinOrderQuantity { get; set; }

    /// <summary>Gets or sets the maximum order quantity.</summary>
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "maxTradeAmount")]
    public decimal MaxOrderQuantity { get; set; }

    /// <summary>Gets or sets the taker fee rate.</summary>
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "takerFeeRate")]
    public decimal TakerFeeRate { get; set; }

    /// <summary>Gets or sets the maker fee rate.</summary>
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "makerFeeRate")]
    public decimal MakerFeeRate { get; set; }

    /// <summary>Gets or sets price precision.</summary>
    [JsonCustomSerializer(typeof(SpanNullableIntFromStringConverter))]
    [DataMember(Name = "pricePrecision")]
    public int? PricePrecision { get; set; }

    /// <summary>Gets or sets the quantity precision.</summary>
    [JsonCustomSerializer(typeof(SpanNullableIntFromStringConverter))]
    [DataMember(Name = "quantityPrecision")]
    public int? QuantityPrecision { get; set; }

    /// <summary>Gets or sets the quotePrecision (quote currency precision).</summary>
    [JsonCustomSerializer(typeof(SpanNullableIntFromStringConverter))]
    [DataMember(Name = "quotePrecision")]
    public int? QuoteQuantityPrecision { get; set; }

    /// <summary>Gets or sets the minTradeUSDT (minimum notional order value).</summary>
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "minTradeUSDT")]
    public decimal MinOrderValue { get; set; }

    /// <summary>Gets or sets the symbol status.</summary>
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BitgetSymbolStatus>))]
    [DataMember(Name = "status")]
    public BitgetSymbolStatus Status { get; set; }

    /// <summary>Gets or sets the buyLimitPriceRatio (maximum deviation price percentage by Taker user).</summary>
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    [DataMember(Name = "buyLimitPriceRatio")]
    public decimal? BuyLimitPriceRatio { get; set; }

    /// <summary>Gets or sets the sellLimitPriceRatio (maximum deviation price percentage by Taker user).</summary>
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    [DataMember(Name = "sellLimitPriceRatio")]
    public decimal? SellLimitPriceRatio { get; set; }

    /// <summary>Returns a string that represents the current object.</summary>
    /// <returns>A string that represents the current object.</returns>
    public override string ToString()
    {
        // Builds text such as "BitgetSpotSymbol { Symbol = BTCUSDT, ListingTime = ...,
        // SellLimitPriceRatio = 0.05 }", with PrintMembers filling in the body.
        var stringBuilder = new StringBuilder();

        stringBuilder.Append("BitgetSpotSymbol");
        stringBuilder.Append(" { ");
        // PrintMembers returns true on every path, so the space before the closing brace is always
        // written.
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');

        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted, rather
        // than letting a deep call chain end in a stack overflow.
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append("Symbol = ");
        builder.Append(this.Symbol);
        builder.Append(", ListingTime = ");
        // Nullable<T>.ToString returns an empty string when there is no value, so a missing
        // listing time prints as "ListingTime = ,". The same holds for the nullable precisions and
        // ratios below.
        builder.Append(ListingTime.ToString());
        builder.Append(", BaseAsset = ");
        builder.Append(BaseAsset);
        builder.Append(", QuoteAsset = ");
        builder.Append(QuoteAsset);
        builder.Append(", MinOrderQuantity = ");
        // Decimal and DateTime ToString use the current culture, so the output can differ between
        // machines, for example "0.001" or "0,001".
        builder.Append(MinOrderQuantity.ToString());
        builder.Append(", MaxOrderQuantity = ");
        builder.Append(MaxOrderQuantity.ToString());
        builder.Append(", TakerFeeRate = ");
        builder.Append(TakerFeeRate.ToString());
        builder.Append(", MakerFeeRate = ");
        builder.Append(MakerFeeRate.ToString());
        builder.Append(", PricePrecision = ");
        builder.Append(PricePrecision.ToString());
        builder.Append(", QuantityPrecision = ");
        builder.Append(QuantityPrecision.ToString());
        builder.Append(", QuoteQuantityPrecision = ");
        builder.Append(QuoteQuantityPrecision.ToString());
        builder.Append(", MinOrderValue = ");
        builder.Append(MinOrderValue.ToString());
        builder.Append(", Status = ");
        // Enum ToString yields the member name, or the bare number if the value matches no defined
        // member.
        builder.Append(Status.ToString());
        builder.Append(", BuyLimitPriceRatio = ");
        builder.Append(BuyLimitPriceRatio.ToString());
        builder.Append(", SellLimitPriceRatio = ");
        builder.Append(SellLimitPriceRatio.ToString());

        return true;
    }

    public static bool operator !=(BitgetSpotSymbol? left, BitgetSpotSymbol? right)
    {
        // Defined as the negation of == so the two operators can never disagree.
        return !(left == right);
    }

    public static bool operator ==(BitgetSpotSymbol? left, BitgetSpotSymbol? right)
    {
        // ReferenceEquals covers the same instance and the case where both are null (true). A null
        // left with a non-null right yields false. Otherwise the typed Equals decides.
        return ReferenceEquals(left, right) || left is not null && left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Folds the equality contract and every property into one value with the step hash = hash
        // * -1521134295 + next. Equal objects use the same fields and the same default comparers,
        // so they get equal hashes, as dictionaries and hash sets require.
        return ((((((((((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Symbol)) * -1521134295 + EqualityComparer<DateTime?>.Default.GetHashCode(ListingTime)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(BaseAsset)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(QuoteAsset)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(MinOrderQuantity)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(MaxOrderQuantity)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(TakerFeeRate)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(MakerFeeRate)) * -1521134295 + EqualityComparer<int?>.Default.GetHashCode(PricePrecision)) * -1521134295 + EqualityComparer<int?>.Default.GetHashCode(QuantityPrecision)) * -1521134295 + EqualityComparer<int?>.Default.GetHashCode(QuoteQuantityPrecision)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(MinOrderValue)) * -1521134295 + EqualityComparer<BitgetSymbolStatus>.Default.GetHashCode(Status)) * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(BuyLimitPriceRatio)) * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(SellLimitPriceRatio);
    }

    public override bool Equals(object? obj)
    {
        // The 'as' cast gives null for any object that is not a BitgetSpotSymbol, and the typed
        // Equals returns false for null.
        return Equals(obj as BitgetSpotSymbol);
    }

    public bool Equals(BitgetSpotSymbol? other)
    {
        // Compares the contract and then each property in turn with the default comparers,
        // stopping at the first difference. Strings compare ordinally and decimals by value, so
        // 1.0m and 1.00m count as equal. Nullable fields are equal when both are null.
        return (object)this == other || (object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(Symbol, other.Symbol) && EqualityComparer<DateTime?>.Default.Equals(ListingTime, other.ListingTime) && EqualityComparer<string>.Default.Equals(BaseAsset, other.BaseAsset) && EqualityComparer<string>.Default.Equals(QuoteAsset, other.QuoteAsset) && EqualityComparer<decimal>.Default.Equals(MinOrderQuantity, other.MinOrderQuantity) && EqualityComparer<decimal>.Default.Equals(MaxOrderQuantity, other.MaxOrderQuantity) && EqualityComparer<decimal>.Default.Equals(TakerFeeRate, other.TakerFeeRate) && EqualityComparer<decimal>.Default.Equals(MakerFeeRate, other.MakerFeeRate) && EqualityComparer<int?>.Default.Equals(PricePrecision, other.PricePrecision) && EqualityComparer<int?>.Default.Equals(QuantityPrecision, other.QuantityPrecision) && EqualityComparer<int?>.Default.Equals(QuoteQuantityPrecision, other.QuoteQuantityPrecision) && EqualityComparer<decimal>.Default.Equals(MinOrderValue, other.MinOrderValue) && EqualityComparer<BitgetSymbolStatus>.Default.Equals(Status, other.Status) && EqualityComparer<decimal?>.Default.Equals(BuyLimitPriceRatio, other.BuyLimitPriceRatio) && EqualityComparer<decimal?>.Default.Equals(SellLimitPriceRatio, other.SellLimitPriceRatio);
    }

    /// <summary>
    /// The class is sealed, so this contract is the same for every instance and never makes two
    /// instances unequal by itself.
    /// </summary>
    private Type EqualityContract => typeof(BitgetSpotSymbol);

    /// <summary>
    /// Returns a new, separate instance with the same values. Every property is a value type or an
    /// immutable string, so changing the clone leaves the original untouched.
    /// </summary>
    public BitgetSpotSymbol Clone()
    {
        return new BitgetSpotSymbol(this);
    }

    /// <summary>
    /// Private so that copies are made only through Clone. Declaring it removes the compiler's
    /// implicit parameterless constructor, which is why a public one is declared below.
    /// </summary>
    private BitgetSpotSymbol(BitgetSpotSymbol original)
    {
        // Assigns each of the fifteen properties one by one. A property left out here would keep
        // its initializer default in the clone, and the clone would then no longer equal its
        // source.
        Symbol = original.Symbol;
        ListingTime = original.ListingTime;
        BaseAsset = original.BaseAsset;
        QuoteAsset = original.QuoteAsset;
        MinOrderQuantity = original.MinOrderQuantity;
        MaxOrderQuantity = original.MaxOrderQuantity;
        TakerFeeRate = original.TakerFeeRate;
        MakerFeeRate = original.MakerFeeRate;
        PricePrecision = original.PricePrecision;
        QuantityPrecision = original.QuantityPrecision;
        QuoteQuantityPrecision = original.QuoteQuantityPrecision;
        MinOrderValue = original.MinOrderValue;
        Status = original.Status;
        BuyLimitPriceRatio = original.BuyLimitPriceRatio;
        SellLimitPriceRatio = original.SellLimitPriceRatio;
    }

    /// <summary>
    /// Leaves the property initializers in effect: the strings are empty, the decimals zero, the
    /// nullable fields null and Status its default enum value.
    /// </summary>
    public BitgetSpotSymbol()
    {
    }
}
