/*
 * Holds the per-asset context fields of a ticker update. Previous-day price, day notional volume,
 * mark price and funding are read into decimals through a custom converter, while "midPx" stays a
 * raw nullable string. Equality compares the type tag and then each field in declaration order,
 * stopping at the first mismatch. GetHashCode folds the same fields in the same order, so equal
 * instances hash alike. ToString lists every field through PrintMembers, and Clone copies all five
 * values into a new instance.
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
	internal sealed class HyperliquidTickerDataMessage : IEquatable<HyperliquidTickerDataMessage>
	{
		private Type EqualityContract => typeof(HyperliquidTickerDataMessage);

		[DataMember(Name = "prevDayPx")]
		[JsonCustomSerializer(typeof(SpanDecimalConverter))]
		public decimal PreviousDayPrice { get; set; }

		[DataMember(Name = "dayNtlVlm")]
		[JsonCustomSerializer(typeof(SpanDecimalConverter))]
		public decimal NotionalVolume { get; set; }

		[DataMember(Name = "markPx")]
		[JsonCustomSerializer(typeof(SpanDecimalConverter))]
		public decimal MarkPrice { get; set; }

		[DataMember(Name = "funding")]
		[JsonCustomSerializer(typeof(SpanDecimalConverter))]
		public decimal FundingRate { get; set; }

		/// <summary>
		/// Left unparsed, so callers must convert it; it stays null when the key is absent.
		/// </summary>
		[DataMember(Name = "midPx")]
		public string? MidPrice { get; set; }

		public HyperliquidTickerDataMessage()
		{
		}

		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("HyperliquidTickerDataMessage");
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
			builder.Append("PreviousDayPrice = ");
			// decimal.ToString uses the current culture, so the decimal separator in the printed
			// text varies with locale.
			builder.Append(PreviousDayPrice.ToString());
			builder.Append(", NotionalVolume = ");
			builder.Append(NotionalVolume.ToString());
			builder.Append(", MarkPrice = ");
			builder.Append(MarkPrice.ToString());
			builder.Append(", FundingRate = ");
			builder.Append(FundingRate.ToString());
			builder.Append(", MidPrice = ");
			builder.Append((object?)MidPrice);
			return true;
		}

		public static bool operator !=(HyperliquidTickerDataMessage? left, HyperliquidTickerDataMessage? right)
		{
			return !(left == right);
		}

		public static bool operator ==(HyperliquidTickerDataMessage? left, HyperliquidTickerDataMessage? right)
		{
			if ((object?)left != right)
			{
				return (object?)left != null && left!.Equals(right);
			}
			return true;
		}

		public override int GetHashCode()
		{
			// Six terms folded left to right: start with the tag hash, then for each field
			// multiply the total by the constant and add that field's hash, ending with MidPrice,
			// which adds 0 when null.
			return (((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295) + EqualityComparer<decimal>.Default.GetHashCode(PreviousDayPrice)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(NotionalVolume)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(MarkPrice)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(FundingRate)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(MidPrice);
		}

		public override bool Equals(object? obj)
		{
			return Equals(obj as HyperliquidTickerDataMessage);
		}

		public bool Equals(HyperliquidTickerDataMessage? other)
		{
			if ((object?)this != other)
			{
				// decimal equality is numeric, so 1.0 and 1.00 match even though their scales
				// differ.
				if ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<decimal>.Default.Equals(PreviousDayPrice, other.PreviousDayPrice) && EqualityComparer<decimal>.Default.Equals(NotionalVolume, other.NotionalVolume) && EqualityComparer<decimal>.Default.Equals(MarkPrice, other.MarkPrice) && EqualityComparer<decimal>.Default.Equals(FundingRate, other.FundingRate))
				{
					return EqualityComparer<string>.Default.Equals(MidPrice, other.MidPrice);
				}
				return false;
			}
			return true;
		}

		public HyperliquidTickerDataMessage Clone()
		{
			return new HyperliquidTickerDataMessage(this);
		}

		/// <summary>
		/// All fields are decimals or an immutable string, so the copy shares nothing mutable with
		/// the original.
		/// </summary>
		private HyperliquidTickerDataMessage(HyperliquidTickerDataMessage original)
		{
			PreviousDayPrice = original.PreviousDayPrice;
			NotionalVolume = original.NotionalVolume;
			MarkPrice = original.MarkPrice;
			FundingRate = original.FundingRate;
			MidPrice = original.MidPrice;
		}
	}
}
