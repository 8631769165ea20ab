/*
 * Carries a symbol and an optional leverage from a socket message, read from the short JSON names
 * "s" and "l". The symbol is read through a pooled string converter. The class provides
 * record-style value behaviour by hand: ToString builds its text through PrintMembers, equality
 * compares the exact runtime type plus symbol and leverage, the hash code matches that equality,
 * and Clone copies through a private constructor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;

internal sealed class BinanceAccountConfigData : IEquatable<BinanceAccountConfigData?>
{
	[DataMember(Name = "s")]
	[JsonCustomSerializer(typeof(SpanStringPoolConverter))]
	public string Symbol { get; set; }

	[DataMember(Name = "l")]
	public int? Leverage { get; set; }

	public BinanceAccountConfigData()
	{
		// Symbol starts empty rather than null, so printing and comparing never see a null symbol
		// unless one is assigned later.
		Symbol = string.Empty;
	}

	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("BinanceAccountConfigData");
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
		// Throws InsufficientExecutionStackException instead of overflowing the stack when the
		// stack is too deep.
		RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append("Symbol = ");
		builder.Append((object)Symbol);
		builder.Append(", Leverage = ");
		// A null leverage prints as empty text, for example "BinanceAccountConfigData { Symbol =
		// BTCUSDT, Leverage =  }".
		builder.Append(Leverage.ToString());
		return true;
	}

	public static bool operator !=(BinanceAccountConfigData? left, BinanceAccountConfigData? right)
	{
		return !(left == right);
	}

	public static bool operator ==(BinanceAccountConfigData? left, BinanceAccountConfigData? right)
	{
		// The reference check returns true when both sides are null. If only the left side is
		// null, left?.Equals gives null, which GetValueOrDefault turns into false.
		return (object)left == right || (left?.Equals(right)).GetValueOrDefault();
	}

	public override int GetHashCode()
	{
		// The hash folds together the type, symbol and leverage with the multiplier -1521134295.
		// Objects that are equal under Equals therefore get the same hash.
		return (EqualityComparer<Type>.Default.GetHashCode(typeof(BinanceAccountConfigData)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Symbol)) * -1521134295 + EqualityComparer<int?>.Default.GetHashCode(Leverage);
	}

	public override bool Equals(object? obj)
	{
		return Equals(obj as BinanceAccountConfigData);
	}

	public bool Equals(BinanceAccountConfigData? other)
	{
		if ((object)this != other)
		{
			// Requires the exact same runtime type before comparing the symbol and then the
			// leverage, so a null other returns false.
			if (other != null && typeof(BinanceAccountConfigData) == other.GetType() && EqualityComparer<string>.Default.Equals(Symbol, other.Symbol))
			{
				return EqualityComparer<int?>.Default.Equals(Leverage, other.Leverage);
			}
			return false;
		}
		return true;
	}

	/// <summary>Creates a new <see cref="BinanceAccountConfigData" /> that contains all the data present in the current object.</summary>
	/// <returns>The newly created object that contains all the data present in the current object.</returns>
	public BinanceAccountConfigData Clone()
	{
		// Both members are immutable values, so the clone changes independently of the original.
		return new BinanceAccountConfigData(this);
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="T:TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.BinanceAccountConfigData" /> class.
	/// </summary>
	/// <param name="original">The existing instance to copy.</param>
	private BinanceAccountConfigData(BinanceAccountConfigData original)
	{
		Symbol = original.Symbol;
		Leverage = original.Leverage;
	}
}
