/*
 * Holds the three leverage values read for one symbol, each taken from the JSON field in its
 * DataMember attribute. No custom converter is attached, so SpanJson's own handling of nullable
 * decimals applies. Printing, equality, hashing and copying all cover the same three properties in
 * the same order. They must be kept in step if a property is added.
 */
#nullable enable
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;

internal sealed class BitgetFuturesAccountBySymbol
	: IEquatable<BitgetFuturesAccountBySymbol>
{
	/// <summary>
	/// The cross-margin value maps to a property named simply Leverage, while the isolated values
	/// are kept apart for the long and short sides.
	/// </summary>
	[DataMember(Name = "crossedMarginLeverage")]
	public decimal? Leverage { get; set; }
	
	[DataMember(Name = "isolatedLongLever")]
	public decimal? IsolatedLongLeverage { get; set; }
	
	[DataMember(Name = "isolatedShortLever")]
	public decimal? IsolatedShortLeverage { get; set; }

	/// <summary>
	/// With Leverage 20 and both isolated values null, this gives "BitgetFuturesAccountBySymbol {
	/// Leverage = 20, IsolatedLongLeverage = , IsolatedShortLeverage =  }".
	/// </summary>
	public override string ToString()
	{
		var builder = new System.Text.StringBuilder();
		builder.Append("BitgetFuturesAccountBySymbol");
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
		builder.Append("Leverage = ");
		builder.Append(Leverage);
		builder.Append(", IsolatedLongLeverage = ");
		builder.Append(IsolatedLongLeverage);
		builder.Append(", IsolatedShortLeverage = ");
		builder.Append(IsolatedShortLeverage);
		
		return true;
	}

	public static bool operator !=(BitgetFuturesAccountBySymbol? left, BitgetFuturesAccountBySymbol? right)
		=> !(left == right);

	public static bool operator ==(BitgetFuturesAccountBySymbol? left, BitgetFuturesAccountBySymbol? right)
		=> ReferenceEquals(left, right) || (left is not null && left.Equals(right));

	/// <summary>
	/// With all three values null, each adds 0, so the result is the type's hash multiplied by
	/// -1521134295 three times. Two empty instances therefore hash alike.
	/// </summary>
	public override int GetHashCode()
		=> ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(Leverage)) * -1521134295 +
		     EqualityComparer<decimal?>.Default.GetHashCode(IsolatedLongLeverage)) * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(IsolatedShortLeverage);

	public override bool Equals(object? obj)
		=> Equals(obj as BitgetFuturesAccountBySymbol);

	/// <summary>
	/// Nullable values match when both are null or both hold the same numeric value. An instance of
	/// another type never reaches this point, because Equals(object) turns it into null.
	/// </summary>
	public bool Equals(BitgetFuturesAccountBySymbol? other)
		=> ReferenceEquals(this, other) || (other is not null && EqualityContract == other.EqualityContract && EqualityComparer<decimal?>.Default.Equals(Leverage, other.Leverage) &&
		    EqualityComparer<decimal?>.Default.Equals(IsolatedLongLeverage, other.IsolatedLongLeverage)) && EqualityComparer<decimal?>.Default.Equals(IsolatedShortLeverage, other.IsolatedShortLeverage);

	public BitgetFuturesAccountBySymbol Clone()
		=> new BitgetFuturesAccountBySymbol(original: this);

	private BitgetFuturesAccountBySymbol(BitgetFuturesAccountBySymbol original)
	{
		Leverage = original.Leverage;
		IsolatedLongLeverage = original.IsolatedLongLeverage;
		IsolatedShortLeverage = original.IsolatedShortLeverage;
	}

	/// <summary>
	/// No setup is needed: all three properties start null.
	/// </summary>
	public BitgetFuturesAccountBySymbol()
	{
	}

	private Type EqualityContract
		=> typeof(BitgetFuturesAccountBySymbol);

	#endregion IEquatable<> generated code
}
