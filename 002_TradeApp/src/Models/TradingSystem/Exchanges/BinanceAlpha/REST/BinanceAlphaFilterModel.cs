/*
 * Holds one symbol filter from the exchange's REST symbol data and copies its limits onto a Symbol
 * through Attach. The filterType argument picks which fields Attach uses, not the FilterType
 * string. The rest of the class gives value semantics: equality and hashing over every data field,
 * a readable ToString, and Clone through a private copy constructor.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST;

internal sealed class BinanceAlphaFilterModel()
    : IEquatable<BinanceAlphaFilterModel>
{
    [DataMember(Name = "filterType")]
    public string? FilterType { get; set; } = string.Empty;

    /// <summary>
    /// Each decimal limit is read and written through SpanDecimalConverter rather than the
    /// serializer's default decimal handling.
    /// </summary>
    [DataMember(Name = "minQty")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal MinQty { get; set; }

    [DataMember(Name = "maxQty")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal MaxQty { get; set; }

    [DataMember(Name = "stepSize")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal StepSize { get; set; }

    [DataMember(Name = "maxPrice")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal MaxPrice { get; set; }

    [DataMember(Name = "minPrice")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal MinPrice { get; set; }

    [DataMember(Name = "tickSize")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal TickSize { get; set; }

    /// <summary>
    /// The branch comes from the filterType argument, so callers should pass the type matching the
    /// FilterType text received. Any type other than the three handled leaves the symbol unchanged.
    /// </summary>
    public void Attach(Symbol symbol, BinanceAlphaSymbolFilterType filterType)
    {
        switch (filterType)
        {
            // Example: stepSize 0.01, minQty 1 and maxQty 1000 set the symbol's StepSize to 0.01,
            // MinQuantity to 1 and MaxQuantity to 1000.
            case BinanceAlphaSymbolFilterType.LOT_SIZE:
                symbol.StepSize = StepSize;
                symbol.MaxQuantity = MaxQty;
                symbol.MinQuantity = MinQty;
                break;
            // Only the maximum is taken from a market lot filter; its MinQty and StepSize are
            // ignored, so values set by a LOT_SIZE filter stay in place.
            case BinanceAlphaSymbolFilterType.MARKET_LOT_SIZE:
                symbol.MarketMaxQuantity = MaxQty;
                break;
            // TickSize is stored as a decimal, while both price bounds go through
            // symbol.GetLongMoney before being stored.
            case BinanceAlphaSymbolFilterType.PRICE_FILTER:
                symbol.TickSize = TickSize;
                symbol.MaxPrice = symbol.GetLongMoney(MaxPrice);
                symbol.MinPrice = symbol.GetLongMoney(MinPrice);
                break;
        }
    }

    #region ReSharper generated members

    // ReSharper disable NonReadonlyMemberInGetHashCode

    private Type EqualityContract => typeof(BinanceAlphaFilterModel);

    /// <summary>
    /// Produces text such as "BinanceAlphaFilterModel { FilterType = PRICE_FILTER, MinQty = 0, ...
    /// }". PrintMembers always returns true, so the space before the closing brace is always added.
    /// Decimals format with the current culture.
    /// </summary>
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("BinanceAlphaFilterModel");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted, rather
        // than letting it overflow.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("FilterType = ");
        builder.Append(FilterType);
        builder.Append(", MinQty = ");
        builder.Append(MinQty.ToString());
        builder.Append(", MaxQty = ");
        builder.Append(MaxQty.ToString());
        builder.Append(", StepSize = ");
        builder.Append(StepSize.ToString());
        builder.Append(", MaxPrice = ");
        builder.Append(MaxPrice.ToString());
        builder.Append(", MinPrice = ");
        builder.Append(MinPrice.ToString());
        builder.Append(", TickSize = ");
        builder.Append(TickSize.ToString());
        return true;
    }

    public static bool operator !=(BinanceAlphaFilterModel? left, BinanceAlphaFilterModel? right)
    {
        return !(left == right);
    }

    /// <summary>
    /// Both null gives true through ReferenceEquals, and a null left with a non-null right gives
    /// false; otherwise Equals decides.
    /// </summary>
    public static bool operator ==(BinanceAlphaFilterModel? left, BinanceAlphaFilterModel? right)
    {
        return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
    }

    /// <summary>
    /// Starts from the type's hash, then for each field in declaration order multiplies the running
    /// value by -1521134295 and adds that field's hash. Because it uses the same fields as Equals,
    /// equal instances hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        return ((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 +
                    EqualityComparer<string?>.Default.GetHashCode(FilterType)) * -1521134295 +
                   EqualityComparer<decimal>.Default.GetHashCode(MinQty)) * -1521134295 +
                  EqualityComparer<decimal>.Default.GetHashCode(MaxQty)) * -1521134295 +
                 EqualityComparer<decimal>.Default.GetHashCode(StepSize)) * -1521134295 +
                EqualityComparer<decimal>.Default.GetHashCode(MaxPrice)) * -1521134295 +
               EqualityComparer<decimal>.Default.GetHashCode(MinPrice)) * -1521134295 +
              EqualityComparer<decimal>.Default.GetHashCode(TickSize);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as BinanceAlphaFilterModel);
    }

    /// <summary>
    /// Decimal fields compare by value, so 1.0 and 1.00 count as equal. The EqualityContract check
    /// always passes for a non-null other, because the class is sealed.
    /// </summary>
    public bool Equals(BinanceAlphaFilterModel? other)
    {
        return ReferenceEquals(this, other) || other is not null && EqualityContract == other.EqualityContract &&
               EqualityComparer<string?>.Default.Equals(FilterType, other.FilterType) &&
               EqualityComparer<decimal>.Default.Equals(MinQty, other.MinQty) &&
               EqualityComparer<decimal>.Default.Equals(MaxQty, other.MaxQty) &&
               EqualityComparer<decimal>.Default.Equals(StepSize, other.StepSize) &&
               EqualityComparer<decimal>.Default.Equals(MaxPrice, other.MaxPrice) &&
               EqualityComparer<decimal>.Default.Equals(MinPrice, other.MinPrice) &&
               EqualityComparer<decimal>.Default.Equals(TickSize, other.TickSize);
    }

    /// <summary>
    /// Every field is a string or a decimal, so the copy shares no mutable state with the original.
    /// </summary>
    public BinanceAlphaFilterModel Clone()
    {
        return new BinanceAlphaFilterModel(this);
    }

    /// <summary>
    /// Chaining to the primary constructor runs the FilterType initializer first; the copied value
    /// then replaces it.
    /// </summary>
    private BinanceAlphaFilterModel(BinanceAlphaFilterModel original) : this()
    {
        FilterType = original.FilterType;
        MinQty = original.MinQty;
        MaxQty = original.MaxQty;
        StepSize = original.StepSize;
        MaxPrice = original.MaxPrice;
        MinPrice = original.MinPrice;
        TickSize = original.TickSize;
    }

    // ReSharper restore NonReadonlyMemberInGetHashCode

    #endregion

    // End of ReSharper generated members
}
