/*
 * A mutable data class for one futures open-interest reading (symbol, amount and optional time)
 * with the value behaviour of a C# record. SpanJson fills its properties through custom converters
 * named on each property. Equality, hashing and ToString all cover the same three properties plus
 * the runtime type, so two instances with equal values compare equal and print the same. Clone and
 * the private copy constructor produce an independent instance with the same values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using SpanJson;

namespace TradeApp.TradingSystem.Exchanges.Aster.MarketData;

internal sealed class AsterFuturesOpenInterestData : IEquatable<AsterFuturesOpenInterestData>
{
	/// <summary>
	/// Used by both Equals and GetHashCode, so an instance only ever matches one whose runtime type
	/// is this same class.
	/// </summary>
	private Type EqualityContract => typeof(AsterFuturesOpenInterestData);

	[DataMember(Name = "symbol", IsRequired = false, EmitDefaultValue = true), JsonCustomSerializer(typeof(global::Braroro.JSON.SpanStringPoolConverter))]
	public string Symbol { get; set; }

	[DataMember(Name = "openInterest", IsRequired = false, EmitDefaultValue = true), JsonCustomSerializer(typeof(global::Braroro.JSON.SpanDecimalConverter))]
	public decimal OpenInterest { get; set; }

	/// <summary>
	/// Nullable, so a reading without a time stays null rather than becoming DateTime.MinValue.
	/// </summary>
	[DataMember(Name = "time", IsRequired = false, EmitDefaultValue = true), JsonCustomSerializer(typeof(global::Braroro.JSON.SpanNullableDateTimeFromLongConverter))]
	public DateTime? Time { get; set; }

	public override string ToString()
	{
		var stringBuilder = new StringBuilder();
		_ = stringBuilder.Append("AsterFuturesOpenInterestData");
		_ = stringBuilder.Append(" { ");
		// PrintMembers always returns true, so a space always precedes the closing brace, e.g.
		// "AsterFuturesOpenInterestData { Symbol = X, OpenInterest = 1.5, Time = }" when Time is
		// null.
		if (PrintMembers(stringBuilder))
		{
			_ = stringBuilder.Append(' ');
		}
		_ = stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	private bool PrintMembers(StringBuilder stringBuilder)
	{
		// Throws InsufficientExecutionStackException instead of overflowing when the stack is
		// nearly exhausted.
		RuntimeHelpers.EnsureSufficientExecutionStack();

		_ = stringBuilder.Append("Symbol = ");
		_ = stringBuilder.Append(Symbol);
		_ = stringBuilder.Append(", OpenInterest = ");
		_ = stringBuilder.Append(OpenInterest);
		_ = stringBuilder.Append(", Time = ");
		// A null Time appends nothing, leaving "Time = " followed by nothing.
		_ = stringBuilder.Append(Time);

		return true;
	}

	public static bool operator !=(AsterFuturesOpenInterestData? left, AsterFuturesOpenInterestData? right) => !(left == right);

	/// <summary>
	/// A null left operand is equal only to a null right operand; otherwise the call goes to the
	/// typed Equals.
	/// </summary>
	public static bool operator ==(AsterFuturesOpenInterestData? left, AsterFuturesOpenInterestData? right) => left is null ? right is null : left.Equals(right);

	/// <summary>
	/// Mixes the type hash and each property hash with the multiplier -1521134295, in the same
	/// order Equals compares them, so equal instances hash alike.
	/// </summary>
	public override int GetHashCode() => ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Symbol)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(OpenInterest)) * -1521134295 + EqualityComparer<DateTime?>.Default.GetHashCode(Time);

	public override bool Equals([NotNullWhen(true)] object? obj) => Equals(obj as AsterFuturesOpenInterestData);

	/// <summary>
	/// The same reference short-circuits to true; otherwise the type and all three properties must
	/// match.
	/// </summary>
	public bool Equals(AsterFuturesOpenInterestData? other) => ReferenceEquals(this, other) || (other is not null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(Symbol, other.Symbol) && EqualityComparer<decimal>.Default.Equals(OpenInterest, other.OpenInterest) && EqualityComparer<DateTime?>.Default.Equals(Time, other.Time));

	public AsterFuturesOpenInterestData Clone() => new AsterFuturesOpenInterestData(this);

	private AsterFuturesOpenInterestData(AsterFuturesOpenInterestData original)
	{
		Symbol = original.Symbol;
		OpenInterest = original.OpenInterest;
		Time = original.Time;
	}

	/// <summary>
	/// Starts Symbol as an empty string so it is never null before deserialization fills it.
	/// </summary>
	public AsterFuturesOpenInterestData() => Symbol = string.Empty!;

}
