/*
 * Holds one MEXC spot candlestick as a mutable object whose JSON form is read and written by
 * MexcSpotKlineArrayFormatter, named in the class attribute, rather than by property attributes.
 * Eight private fields back the public properties. Equals, GetHashCode, PrintMembers and the copy
 * constructor behind Clone all go over those same eight fields, so a new field must be added to
 * each of them to be compared, hashed, printed and copied.
 */
using System;
using System.Collections.Generic;
using TradeApp.TradingSystem.Exchanges.Mexc.JsonFormatters;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot
{
	/// <summary>
	/// Kline (candlestick) data point from MEXC.
	/// MEXC format: [openTime, open, high, low, close, volume, closeTime, quoteAssetVolume]
	/// </summary>
	[JsonCustomSerializer(typeof(MexcSpotKlineArrayFormatter))]
	internal sealed class MexcSpotKline : IEquatable<MexcSpotKline>
	{
		private long OpenTimeField;
		private decimal OpenPriceField;
		private decimal HighPriceField;
		private decimal LowPriceField;
		private decimal ClosePriceField;
		private decimal VolumeField;
		private long CloseTimeField;
		private decimal QuoteAssetVolumeField;

		/// <summary>
		/// Two instances are equal only when this type matches as well as every field; the class is
		/// sealed, so it is always MexcSpotKline.
		/// </summary>
		private Type EqualityContract => typeof(MexcSpotKline);

		public long OpenTime { get => OpenTimeField; set => OpenTimeField = value; }
		public decimal OpenPrice { get => OpenPriceField; set => OpenPriceField = value; }
		public decimal HighPrice { get => HighPriceField; set => HighPriceField = value; }
		public decimal LowPrice { get => LowPriceField; set => LowPriceField = value; }
		public decimal ClosePrice { get => ClosePriceField; set => ClosePriceField = value; }
		public decimal Volume { get => VolumeField; set => VolumeField = value; }
		public long CloseTime { get => CloseTimeField; set => CloseTimeField = value; }
		public decimal QuoteAssetVolume { get => QuoteAssetVolumeField; set => QuoteAssetVolumeField = value; }

		/// <summary>
		/// Gives text such as "MexcSpotKline { OpenTime = 1, OpenPrice = 2.5, ... }"; PrintMembers
		/// always returns true, so a space always comes before the closing brace.
		/// </summary>
		public override string ToString()
		{
			var builder = new System.Text.StringBuilder();
			builder.Append("MexcSpotKline");
			builder.Append(" { ");
			if (PrintMembers(builder))
			{
				builder.Append(' ');
			}
			builder.Append('}');
			return builder.ToString();
		}

		private bool PrintMembers(System.Text.StringBuilder builder)
		{
			System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append("OpenTime = ");
			// Values are formatted with the current culture, so the decimal separator in this text
			// depends on the machine's settings.
			builder.Append(OpenTime.ToString());
			builder.Append(", OpenPrice = ");
			builder.Append(OpenPrice.ToString());
			builder.Append(", HighPrice = ");
			builder.Append(HighPrice.ToString());
			builder.Append(", LowPrice = ");
			builder.Append(LowPrice.ToString());
			builder.Append(", ClosePrice = ");
			builder.Append(ClosePrice.ToString());
			builder.Append(", Volume = ");
			builder.Append(Volume.ToString());
			builder.Append(", CloseTime = ");
			builder.Append(CloseTime.ToString());
			builder.Append(", QuoteAssetVolume = ");
			builder.Append(QuoteAssetVolume.ToString());
			return true;
		}

		public static bool operator !=(MexcSpotKline? left, MexcSpotKline? right)
		{
			return !(left == right);
		}

		/// <summary>
		/// A null left side equals only a null right side; otherwise Equals(MexcSpotKline?)
		/// decides, and it returns false for a null right side.
		/// </summary>
		public static bool operator ==(MexcSpotKline? left, MexcSpotKline? right)
		{
			return left is null ? right is null : left.Equals(right);
		}

		public override int GetHashCode()
		{
			// Starts from the hash of EqualityContract, then for each field in declaration order
			// multiplies the running value by one constant and adds that field's hash, so equal
			// values placed in different fields give different results.
			return (((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(OpenTimeField)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(OpenPriceField)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(HighPriceField)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(LowPriceField)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(ClosePriceField)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(VolumeField)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(CloseTimeField)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(QuoteAssetVolumeField);
		}

		public override bool Equals(object? obj)
		{
			// Any object that is not a MexcSpotKline, null included, becomes null through the as
			// cast and so compares unequal.
			return Equals(obj as MexcSpotKline);
		}

		public bool Equals(MexcSpotKline? other)
		{
			// The same reference is equal at once; otherwise every field must match, and decimals
			// compare by numeric value, so 1.0 and 1.00 count as equal.
			return ReferenceEquals(this, other) || (other is not null && (EqualityContract == other.EqualityContract) && EqualityComparer<long>.Default.Equals(OpenTimeField, other.OpenTimeField) && EqualityComparer<decimal>.Default.Equals(OpenPriceField, other.OpenPriceField) && EqualityComparer<decimal>.Default.Equals(HighPriceField, other.HighPriceField) && EqualityComparer<decimal>.Default.Equals(LowPriceField, other.LowPriceField) && EqualityComparer<decimal>.Default.Equals(ClosePriceField, other.ClosePriceField) && EqualityComparer<decimal>.Default.Equals(VolumeField, other.VolumeField) && EqualityComparer<long>.Default.Equals(CloseTimeField, other.CloseTimeField) && EqualityComparer<decimal>.Default.Equals(QuoteAssetVolumeField, other.QuoteAssetVolumeField));
		}

		/// <summary>
		/// Every field is a long or a decimal, so a setter called later on either instance leaves
		/// the other one unchanged.
		/// </summary>
		public MexcSpotKline Clone()
		{
			return new MexcSpotKline(this);
		}

		private MexcSpotKline(MexcSpotKline original)
		{
			OpenTimeField = original.OpenTimeField;
			OpenPriceField = original.OpenPriceField;
			HighPriceField = original.HighPriceField;
			LowPriceField = original.LowPriceField;
			ClosePriceField = original.ClosePriceField;
			VolumeField = original.VolumeField;
			CloseTimeField = original.CloseTimeField;
			QuoteAssetVolumeField = original.QuoteAssetVolumeField;
		}

		public MexcSpotKline()
		{
		}
	}
}
