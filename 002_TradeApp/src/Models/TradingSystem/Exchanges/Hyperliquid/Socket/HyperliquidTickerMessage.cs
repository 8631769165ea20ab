/*
 * Wraps one ticker update. The "coin" key becomes SymbolName through a custom string converter,
 * and "ctx" becomes the nested HyperliquidTickerDataMessage. Equality checks the type tag, then
 * SymbolName, then Data. Because Data's own Equals compares field values, two messages with equal
 * contexts match even when they hold different objects. The hash folds the same three parts, and
 * Clone copies both references.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket
{
	[SuppressMessage("ReSharper", "UnusedMember.Global")]
	[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
	internal sealed class HyperliquidTickerMessage : IEquatable<HyperliquidTickerMessage>
	{
		private Type EqualityContract => typeof(HyperliquidTickerMessage);

		[DataMember(Name = "coin")]
		[JsonCustomSerializer(typeof(SpanStringPoolConverter))]
		public string SymbolName { get; set; }

		[DataMember(Name = "ctx")]
		public HyperliquidTickerDataMessage Data { get; set; }

		public HyperliquidTickerMessage()
		{
			// Starts non-null so that printing and comparing work before deserialization fills it;
			// Data stays null until it is set.
			SymbolName = string.Empty;
		}

		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("HyperliquidTickerMessage");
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
			builder.Append("SymbolName = ");
			builder.Append((object?)SymbolName);
			builder.Append(", Data = ");
			builder.Append((object?)Data);
			return true;
		}

		public static bool operator !=(HyperliquidTickerMessage? left, HyperliquidTickerMessage? right)
		{
			return !(left == right);
		}

		public static bool operator ==(HyperliquidTickerMessage? left, HyperliquidTickerMessage? right)
		{
			if ((object?)left != right)
			{
				return (object?)left != null && left!.Equals(right);
			}
			return true;
		}

		public override int GetHashCode()
		{
			// A null Data adds 0 through the default comparer; otherwise its own value-based
			// GetHashCode is used, so equal contexts give equal hashes.
			return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(SymbolName)) * -1521134295 + EqualityComparer<HyperliquidTickerDataMessage>.Default.GetHashCode(Data);
		}

		public override bool Equals(object? obj)
		{
			return Equals(obj as HyperliquidTickerMessage);
		}

		public bool Equals(HyperliquidTickerMessage? other)
		{
			if ((object?)this != other)
			{
				if ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(SymbolName, other.SymbolName))
				{
					// The default comparer uses HyperliquidTickerDataMessage's IEquatable Equals,
					// so two null contexts count as equal.
					return EqualityComparer<HyperliquidTickerDataMessage>.Default.Equals(Data, other.Data);
				}
				return false;
			}
			return true;
		}

		public HyperliquidTickerMessage Clone()
		{
			return new HyperliquidTickerMessage(this);
		}

		private HyperliquidTickerMessage(HyperliquidTickerMessage original)
		{
			SymbolName = original.SymbolName;
			// Shallow: the clone shares the same Data instance, so a change to one of its
			// properties shows through both; Data.Clone gives an independent copy.
			Data = original.Data;
		}
	}
}
