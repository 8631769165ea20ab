/*
 * Models one order update from the Hyperliquid socket feed. The JSON keys "order" and "status" map
 * onto Order and Status, and Status is read from its string form by a custom enum converter. The
 * class gives itself value semantics. Equals compares a type tag, then Order, then Status;
 * GetHashCode mixes the same three in the same order; == and != route through Equals. ToString
 * goes through PrintMembers, and Clone copies both properties into a new instance through a
 * private constructor.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket
{
	[SuppressMessage("ReSharper", "UnusedMember.Global")]
	[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
	internal sealed class HyperliquidOrderMessage : IEquatable<HyperliquidOrderMessage>
	{
		/// <summary>
		/// Type tag checked first in Equals and mixed first into the hash; the class is sealed, so
		/// it is always this type.
		/// </summary>
		private Type EqualityContract => typeof(HyperliquidOrderMessage);

		[DataMember(Name = "order")]
		public HyperliquidOrder Order { get; set; }

		[DataMember(Name = "status")]
		[JsonCustomSerializer(typeof(SpanEnumFromStringConverter<HyperliquidOrderStatus>))]
		public HyperliquidOrderStatus Status { get; set; }

		public HyperliquidOrderMessage()
		{
		}

		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("HyperliquidOrderMessage");
			stringBuilder.Append(" { ");
			// PrintMembers always returns true, so the output always ends "..., Status = X }" with
			// a space before the closing brace.
			if (PrintMembers(stringBuilder))
			{
				stringBuilder.Append(' ');
			}
			stringBuilder.Append('}');
			return stringBuilder.ToString();
		}

		private bool PrintMembers(StringBuilder builder)
		{
			// Throws InsufficientExecutionStackException when the stack is nearly exhausted, which
			// stops a long chain of nested ToString calls before it overflows.
			RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append("Order = ");
			builder.Append((object?)Order);
			builder.Append(", Status = ");
			builder.Append(Status.ToString());
			return true;
		}

		public static bool operator !=(HyperliquidOrderMessage? left, HyperliquidOrderMessage? right)
		{
			return !(left == right);
		}

		public static bool operator ==(HyperliquidOrderMessage? left, HyperliquidOrderMessage? right)
		{
			// The same reference, including both null, is equal; otherwise a null left side is
			// unequal and everything else is left to Equals.
			if ((object?)left != right)
			{
				return (object?)left != null && left!.Equals(right);
			}
			return true;
		}

		public override int GetHashCode()
		{
			// Each step multiplies the running total by the constant before adding the next hash,
			// so field order matters: (hash(type) * k + hash(Order)) * k + hash(Status).
			return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295) + EqualityComparer<HyperliquidOrder>.Default.GetHashCode(Order)) * -1521134295 + EqualityComparer<HyperliquidOrderStatus>.Default.GetHashCode(Status);
		}

		public override bool Equals(object? obj)
		{
			return Equals(obj as HyperliquidOrderMessage);
		}

		public bool Equals(HyperliquidOrderMessage? other)
		{
			if ((object?)this != other)
			{
				if ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<HyperliquidOrder>.Default.Equals(Order, other.Order))
				{
					return EqualityComparer<HyperliquidOrderStatus>.Default.Equals(Status, other.Status);
				}
				return false;
			}
			return true;
		}

		public HyperliquidOrderMessage Clone()
		{
			return new HyperliquidOrderMessage(this);
		}

		private HyperliquidOrderMessage(HyperliquidOrderMessage original)
		{
			Order = original.Order;
			Status = original.Status;
		}
	}
}
