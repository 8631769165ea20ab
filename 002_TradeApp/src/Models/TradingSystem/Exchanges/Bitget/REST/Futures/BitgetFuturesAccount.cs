/*
 * Carries one margin asset's futures balances as read from JSON. Each property is mapped to the
 * field named in its DataMember attribute and read through the SpanJson converter named beside it.
 * ToString, Equals, GetHashCode and Clone all walk the same four properties in order. A new
 * property must be added to each of them to take part in comparison, printing and copying.
 */
#nullable enable
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;

internal sealed class BitgetFuturesAccount
	: IEquatable<BitgetFuturesAccount>
{
	/// <summary>
	/// Declared non-nullable, so the constructor sets it to empty before any value is read.
	/// </summary>
	[DataMember(Name = "marginCoin")]
	[JsonCustomSerializer(typeof(SpanStringPoolConverter))]
	public string Asset { get; set; }
	
	[DataMember(Name = "available")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal AvailableBalance { get; set; }
	
	[DataMember(Name = "locked")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal FrozenBalance { get; set; }
	
	/// <summary>
	/// Only the leverage is nullable. The two balances are plain decimals that stay 0 until set.
	/// </summary>
	[JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
	[DataMember(Name = "crossedMarginLeverage")]
	public decimal? Leverage { get; set; }

	/// <summary>
	/// With Asset USDT, available 100, locked 0 and no leverage, this gives "BitgetFuturesAccount {
	/// Asset = USDT, AvailableBalance = 100, FrozenBalance = 0, Leverage =  }".
	/// </summary>
	public override string ToString()
	{
		var builder = new System.Text.StringBuilder();
		builder.Append("BitgetFuturesAccount");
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
		System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append("Asset = ");
		builder.Append(Asset);
		builder.Append(", AvailableBalance = ");
		builder.Append(AvailableBalance);
		builder.Append(", FrozenBalance = ");
		builder.Append(FrozenBalance);
		builder.Append(", Leverage = ");
		builder.Append(Leverage);
		
		return true;
	}

	public static bool operator !=(BitgetFuturesAccount? left, BitgetFuturesAccount? right)
		=> !(left == right);

	public static bool operator ==(BitgetFuturesAccount? left, BitgetFuturesAccount? right)
		=> ReferenceEquals(left, right) || (left is not null && left.Equals(right));

	/// <summary>
	/// Begins with the type's hash, then for each of the four properties multiplies by -1521134295
	/// and adds its hash. Balances that differ only in trailing zeros, such as 5 and 5.00, hash and
	/// compare alike.
	/// </summary>
	public override int GetHashCode()
		=> (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Asset)) * -1521134295 +
		     EqualityComparer<decimal>.Default.GetHashCode(AvailableBalance)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(FrozenBalance)) * -1521134295 +
		    EqualityComparer<decimal?>.Default.GetHashCode(Leverage);

	public override bool Equals(object? obj)
		=> Equals(obj as BitgetFuturesAccount);

	/// <summary>
	/// True for the same reference. Otherwise the asset must match ordinally, both balances and the
	/// leverage must match by value, and a null leverage equals only null.
	/// </summary>
	public bool Equals(BitgetFuturesAccount? other)
		=> ReferenceEquals(this, other) || (other is not null && EqualityContract == other.EqualityContract && EqualityComparer<string?>.Default.Equals(Asset, other.Asset)) && 
		    EqualityComparer<decimal>.Default.Equals(AvailableBalance, other.AvailableBalance) && EqualityComparer<decimal>.Default.Equals(FrozenBalance, other.FrozenBalance) && 
		    EqualityComparer<decimal?>.Default.Equals(Leverage, other.Leverage);

	public BitgetFuturesAccount Clone()
		=> new BitgetFuturesAccount(original: this);

	/// <summary>
	/// Strings are immutable and the rest are value types, so the copy shares nothing mutable with
	/// the original.
	/// </summary>
	private BitgetFuturesAccount(BitgetFuturesAccount original)
	{
		Asset = original.Asset;
		AvailableBalance = original.AvailableBalance;
		FrozenBalance = original.FrozenBalance;
		Leverage = original.Leverage;
	}

	public BitgetFuturesAccount()
	{
		Asset = string.Empty;
	}

	private Type EqualityContract
		=> typeof(BitgetFuturesAccount);

	#endregion IEquatable<> generated code
}
