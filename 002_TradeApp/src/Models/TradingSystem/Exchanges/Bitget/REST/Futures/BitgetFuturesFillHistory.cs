/*
 * Wraps one page of fill records as read from JSON: an array of the socket model's fill message
 * type plus the identifier from the endId field. Equality, hashing, printing and cloning follow
 * the same pattern as the other models. The fill array, though, is treated as a single reference
 * throughout rather than element by element.
 */
#nullable enable
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Futures;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;

internal sealed class BitgetFuturesFillHistory
	: IEquatable<BitgetFuturesFillHistory>
{
	/// <summary>
	/// May be null. A null list prints as nothing and compares equal only to another null.
	/// </summary>
	[DataMember(Name = "fillList")]
	public BitgetFuturesFillMessage[]? FillList { get; set; }
	
	[DataMember(Name = "endId")]
	public string EndTradeId { get; set; }

	public override string ToString()
	{
		var builder = new System.Text.StringBuilder();
		builder.Append("BitgetFuturesFillHistory");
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
		builder.Append("FillList = ");
		// Appending the array prints its type name, not the fills it holds.
		builder.Append(FillList);
		builder.Append(", EndTradeId = ");
		builder.Append(EndTradeId);
		
		return true;
	}

	public static bool operator !=(BitgetFuturesFillHistory? left, BitgetFuturesFillHistory? right)
		=> !(left == right);

	public static bool operator ==(BitgetFuturesFillHistory? left, BitgetFuturesFillHistory? right)
		=> ReferenceEquals(left, right) || (left is not null && left.Equals(right));

	/// <summary>
	/// The array contributes a reference-based hash, so two histories holding separate arrays with
	/// identical fills hash differently.
	/// </summary>
	public override int GetHashCode()
		=> (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + 
		     EqualityComparer<BitgetFuturesFillMessage[]?>.Default.GetHashCode(FillList)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(EndTradeId);

	public override bool Equals(object? obj)
		=> Equals(obj as BitgetFuturesFillHistory);

	/// <summary>
	/// Arrays are compared by reference, not by content.
	/// </summary>
	public bool Equals(BitgetFuturesFillHistory? other)
		=> ReferenceEquals(this, other) || (other is not null && EqualityContract == other.EqualityContract && 
		    EqualityComparer<BitgetFuturesFillMessage[]?>.Default.Equals(FillList, other.FillList)) && EqualityComparer<string>.Default.Equals(EndTradeId, other.EndTradeId);

	public BitgetFuturesFillHistory Clone()
		=> new BitgetFuturesFillHistory(original: this);

	private BitgetFuturesFillHistory(BitgetFuturesFillHistory original)
	{
		// The clone shares the same FillList array as the original, so changing an element through
		// one is seen through the other.
		FillList = original.FillList;
		EndTradeId = original.EndTradeId;
	}

	/// <summary>
	/// EndTradeId is declared non-nullable, so it starts empty; FillList starts null.
	/// </summary>
	public BitgetFuturesFillHistory()
	{
		EndTradeId = string.Empty;
	}

	private Type EqualityContract
		=> typeof(BitgetFuturesFillHistory);

	#endregion IEquatable<> generated code
}
