/*
 * Holds one futures contract's trading rules as read from JSON. Each property takes the JSON field
 * named in its DataMember attribute and is read through the SpanJson converter listed beside it.
 * ToString, Equals, GetHashCode and the copy constructor all walk the same twelve properties in
 * declaration order. A property added to the class must therefore be added to all four of them.
 * Otherwise two contracts that differ only in that property will compare equal, and its value will
 * be lost on Clone.
 */
#nullable enable
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;

internal sealed class BitgetContract
	: IEquatable<BitgetContract>
{
	[JsonCustomSerializer(typeof(SpanStringPoolConverter))]
	[DataMember(Name = "symbol")]
	public string? Symbol { get; set; }
	
	[DataMember(Name = "openTime")]
	[JsonCustomSerializer(typeof(SpanNullableDateTimeFromStringConverter))]
	public DateTime? ListingTime { get; set; }
	
	[JsonCustomSerializer(typeof(SpanStringPoolConverter))]
	[DataMember(Name = "baseCoin")]
	public string? BaseAsset { get; set; }
	
	[JsonCustomSerializer(typeof(SpanStringPoolConverter))]
	[DataMember(Name = "quoteCoin")]
	public string? QuoteAsset { get; set; }
	
	[JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
	[DataMember(Name = "takerFeeRate")]
	public decimal? TakerFeeRate { get; set; }
	
	/// <summary>
	/// Unlike the fee rate and leverage limits, this is a plain decimal, so it holds 0 until a
	/// value is set rather than null.
	/// </summary>
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	[DataMember(Name = "minTradeNum")]
	public decimal MinOrderQuantity { get; set; }
	
	[DataMember(Name = "volumePlace")]
	[JsonCustomSerializer(typeof(SpanIntFromStringConverter))]
	public int QuantityDecimals { get; set; }
	
	[DataMember(Name = "pricePlace")]
	[JsonCustomSerializer(typeof(SpanIntFromStringConverter))]
	public int PriceDecimals { get; set; }
	
	/// <summary>
	/// The type and status are enums, so a fresh instance holds each enum's zero value until set.
	/// </summary>
	[JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BitgetContractType>))]
	[DataMember(Name = "symbolType")]
	public BitgetContractType ContractType { get; set; }
	
	[DataMember(Name = "symbolStatus")]
	[JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BitgetContractStatus>))]
	public BitgetContractStatus Status { get; set; }
	
	[JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
	[DataMember(Name = "minLever")]
	public decimal? MinLeverage { get; set; }
	
	[JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
	[DataMember(Name = "maxLever")]
	public decimal? MaxLeverage { get; set; }

	/// <summary>
	/// Produces a record-style line such as "BitgetContract { Symbol = ..., MaxLeverage =  }".
	/// PrintMembers always returns true, so the space before the closing brace is always added.
	/// Null members print as nothing after their "= ".
	/// </summary>
	public override string ToString()
	{
		var builder = new System.Text.StringBuilder();
		builder.Append("BitgetContract");
		builder.Append(" { ");
		if (PrintMembers(builder))
		{
			builder.Append(' ');
		}

		builder.Append('}');
		return builder.ToString();
	}

	#region IEquatable<> generated code

	private bool PrintMembers(System.Text.StringBuilder builder)
	{
		// Throws InsufficientExecutionStackException instead of overflowing the stack if printing
		// starts with too little stack left.
		System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append("Symbol = ");
		builder.Append(Symbol);
		builder.Append(", ListingTime = ");
		builder.Append(ListingTime);
		builder.Append(", BaseAsset = ");
		builder.Append(BaseAsset);
		builder.Append(", QuoteAsset = ");
		builder.Append(QuoteAsset);
		builder.Append(", TakerFeeRate = ");
		builder.Append(TakerFeeRate);
		builder.Append(", MinOrderQuantity = ");
		builder.Append(MinOrderQuantity);
		builder.Append(", QuantityDecimals = ");
		builder.Append(QuantityDecimals);
		builder.Append(", PriceDecimals = ");
		builder.Append(PriceDecimals);
		builder.Append(", ContractType = ");
		builder.Append(ContractType);
		builder.Append(", Status = ");
		builder.Append(Status);
		builder.Append(", MinLeverage = ");
		builder.Append(MinLeverage);
		builder.Append(", MaxLeverage = ");
		builder.Append(MaxLeverage);

		return true;
	}

	public static bool operator !=(BitgetContract? left, BitgetContract? right)
		=> !(left == right);

	/// <summary>
	/// Reference-equal operands, including two nulls, are equal. Otherwise a null left side is
	/// unequal, and a non-null one defers to Equals.
	/// </summary>
	public static bool operator ==(BitgetContract? left, BitgetContract? right)
		=> ReferenceEquals(left, right) || (left is not null && left.Equals(right));

	/// <summary>
	/// Starts from the type's hash, then for each property in declaration order multiplies the
	/// running value by -1521134295 and adds that property's hash, with null members adding 0.
	/// Objects equal under Equals therefore hash alike. Decimals compare and hash by value, so 0.1
	/// and 0.10 count as the same.
	/// </summary>
	public override int GetHashCode()
		=> (((((((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Symbol)) * -1521134295 + 
		           EqualityComparer<DateTime?>.Default.GetHashCode(ListingTime)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(BaseAsset)) * -1521134295 +
		          EqualityComparer<string?>.Default.GetHashCode(QuoteAsset)) * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(TakerFeeRate)) * -1521134295 + 
		         EqualityComparer<decimal>.Default.GetHashCode(MinOrderQuantity)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(QuantityDecimals)) * -1521134295 +
		        EqualityComparer<int>.Default.GetHashCode(PriceDecimals)) * -1521134295 + EqualityComparer<BitgetContractType>.Default.GetHashCode(ContractType)) * -1521134295 +
		       EqualityComparer<BitgetContractStatus>.Default.GetHashCode(Status)) * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(MinLeverage)) * -1521134295 + 
		      EqualityComparer<decimal?>.Default.GetHashCode(MaxLeverage);

	/// <summary>
	/// Any object that is not a BitgetContract becomes null here and so compares unequal.
	/// </summary>
	public override bool Equals(object? obj)
		=> Equals(obj as BitgetContract);

	/// <summary>
	/// The same reference is equal at once. Otherwise every property must match: strings ordinally,
	/// and nullable values only when both are null or both hold equal values.
	/// </summary>
	public bool Equals(BitgetContract? other)
		=> ReferenceEquals(this, other) || (other is not null && EqualityContract == other.EqualityContract && 
		    EqualityComparer<string?>.Default.Equals(Symbol, other.Symbol)) && EqualityComparer<DateTime?>.Default.Equals(ListingTime, other.ListingTime) &&
		    EqualityComparer<string?>.Default.Equals(BaseAsset, other.BaseAsset) && EqualityComparer<string?>.Default.Equals(QuoteAsset, other.QuoteAsset) && 
		    EqualityComparer<decimal?>.Default.Equals(TakerFeeRate, other.TakerFeeRate) && EqualityComparer<decimal>.Default.Equals(MinOrderQuantity, other.MinOrderQuantity) &&
		    EqualityComparer<int>.Default.Equals(QuantityDecimals, other.QuantityDecimals) && EqualityComparer<int>.Default.Equals(PriceDecimals, other.PriceDecimals) &&
		    EqualityComparer<BitgetContractType>.Default.Equals(ContractType, other.ContractType) && EqualityComparer<BitgetContractStatus>.Default.Equals(Status, other.Status) && 
		    EqualityComparer<decimal?>.Default.Equals(MinLeverage, other.MinLeverage) && EqualityComparer<decimal?>.Default.Equals(MaxLeverage, other.MaxLeverage);

	/// <summary>
	/// Member-wise copy: the strings are immutable and every other member is a value type, so the
	/// clone is independent of the original.
	/// </summary>
	public BitgetContract Clone()
		=> new BitgetContract(original: this);

	private BitgetContract(BitgetContract original)
	{
		Symbol = original.Symbol;
		ListingTime = original.ListingTime;
		BaseAsset = original.BaseAsset;
		QuoteAsset = original.QuoteAsset;
		TakerFeeRate = original.TakerFeeRate;
		MinOrderQuantity = original.MinOrderQuantity;
		QuantityDecimals = original.QuantityDecimals;
		PriceDecimals = original.PriceDecimals;
		ContractType = original.ContractType;
		Status = original.Status;
		MinLeverage = original.MinLeverage;
		MaxLeverage = original.MaxLeverage;
	}

	/// <summary>
	/// The strings start empty rather than null. ListingTime, the fee rate and the leverage limits
	/// start null, and the other numbers start at 0.
	/// </summary>
	public BitgetContract()
	{
		Symbol = string.Empty;
		BaseAsset = string.Empty;
		QuoteAsset = string.Empty;
	}

	/// <summary>
	/// Always typeof(BitgetContract). Since the class is sealed, this check in Equals always passes
	/// for a non-null other.
	/// </summary>
	private Type EqualityContract
		=> typeof(BitgetContract);

	#endregion IEquatable<> generated code
}
