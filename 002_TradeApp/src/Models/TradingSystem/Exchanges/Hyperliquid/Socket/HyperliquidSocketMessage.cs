/*
 * Base envelope for incoming socket messages; it reads only the "channel" key, and derived records
 * add the payload. Its virtual EqualityContract and PrintMembers are the hooks the generic form
 * overrides. Equals checks the tag before Channel, so messages of different concrete types are
 * unequal.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket
{
	[SuppressMessage("ReSharper", "UnusedMember.Global")]
	[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
	internal record HyperliquidSocketMessage : IEquatable<HyperliquidSocketMessage>
	{
		/// <summary>
		/// Overridden per derived type; compared in Equals and mixed into the hash.
		/// </summary>
		protected virtual Type EqualityContract => typeof(HyperliquidSocketMessage);

		[DataMember(Name = "channel")]
		public string? Channel { get; set; }

		public HyperliquidSocketMessage()
		{
		}

		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("HyperliquidSocketMessage");
			stringBuilder.Append(" { ");
			if (PrintMembers(stringBuilder))
			{
				stringBuilder.Append(' ');
			}
			stringBuilder.Append('}');
			return stringBuilder.ToString();
		}

		protected virtual bool PrintMembers(StringBuilder builder)
		{
			// Stops deep nesting in printed members from overflowing the stack.
			RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append("Channel = ");
			builder.Append((object?)Channel);
			return true;
		}

		public override int GetHashCode()
		{
			// A null Channel hashes as 0 through the default comparer.
			return EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Channel);
		}

		public virtual bool Equals(HyperliquidSocketMessage? other)
		{
			if ((object?)this != other)
			{
				return (object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(Channel, other.Channel);
			}
			return true;
		}

		/// <summary>
		/// Copy constructor used when a with expression clones the record; derived records chain
		/// into it.
		/// </summary>
		protected HyperliquidSocketMessage(HyperliquidSocketMessage original)
		{
			Channel = original.Channel;
		}
	}
}
