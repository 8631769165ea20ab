/*
 * Generic form of the socket envelope that adds the "data" payload of type T to the channel
 * carried by the base record. Equality, hashing and printing all call the base first and then add
 * Data, so the type tag and Channel are checked before the payload.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Text;
using TradeApp.TradingSystem.Exchanges.Hyperliquid.MarketData;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket
{
	[SuppressMessage("ReSharper", "UnusedMember.Global")]
	[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
	internal sealed record HyperliquidSocketMessage<T> : HyperliquidSocketMessage, IEquatable<HyperliquidSocketMessage<T>>
	{
		/// <summary>
		/// Each closed T gets its own tag, so a plain base message and a
		/// HyperliquidSocketMessage&lt;int&gt; never compare equal, even with the same Channel.
		/// </summary>
		protected override Type EqualityContract => typeof(HyperliquidSocketMessage<T>);

		[DataMember(Name = "data")]
		public T Data { get; set; }

		public HyperliquidSocketMessage()
		{
		}

		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			// Prints the bare name without T, giving "HyperliquidSocketMessage { Channel = x, Data
			// = y }".
			stringBuilder.Append("HyperliquidSocketMessage");
			stringBuilder.Append(" { ");
			if (PrintMembers(stringBuilder))
			{
				stringBuilder.Append(' ');
			}
			stringBuilder.Append('}');
			return stringBuilder.ToString();
		}

		protected override bool PrintMembers(StringBuilder builder)
		{
			// The base always returns true, so the separator is always written before Data.
			if (base.PrintMembers(builder))
			{
				builder.Append(", ");
			}
			builder.Append("Data = ");
			builder.Append((object?)Data);
			return true;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode() * -1521134295 + EqualityComparer<T>.Default.GetHashCode(Data);
		}

		public bool Equals(HyperliquidSocketMessage<T>? other)
		{
			if ((object?)this != other)
			{
				// base.Equals compares the type tag and Channel before Data is looked at.
				if (((object?)other != null) && base.Equals(other))
				{
					return EqualityComparer<T>.Default.Equals(Data, other.Data);
				}

				return false;
			}

			return true;
		}

		private HyperliquidSocketMessage(HyperliquidSocketMessage<T> original)
			: base(original)
		{
			Data = original.Data;
		}
	}
}
