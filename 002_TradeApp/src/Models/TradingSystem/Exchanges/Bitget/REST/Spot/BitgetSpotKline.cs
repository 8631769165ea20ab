using System;
using System.Collections.Generic;
using System.Text;
using SpanJson;
using TradeApp.TradingSystem.Exchanges.Bitget.JsonFormatters;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;

/// <summary>
/// Contains kline (candlestick) data.
/// </summary>
[JsonCustomSerializer(typeof(BitgetSpotKlineFormatter))]
internal sealed class BitgetSpotKline :
	IEquatable<BitgetSpotKline> {
	public BitgetSpotKline(long startTime, decimal openPrice, decimal highPrice, decimal lowPrice,
		decimal closePrice, decimal volume, decimal quoteVolume) {
		// The startTime argument is stored as OpenTime; volume is stored as BaseVolume.
		OpenTime = startTime;
		OpenPrice = openPrice;
		HighPrice = highPrice;
		LowPrice = lowPrice;
		ClosePrice = closePrice;
		BaseVolume = volume;
		QuoteVolume = quoteVolume;
	}

	/// <summary>
	/// Gets or Sets OpenTime
	/// </summary>
	public long OpenTime { get; set; }

	/// <summary>
	/// Gets or Sets QuoteVolume
	/// </summary>
	public decimal QuoteVolume { get; set; }

	/// <summary>
	/// Gets or Sets ClosePrice
	/// </summary>
	public decimal ClosePrice { get; set; }

	/// <summary>
	/// Gets or Sets HighPrice
	/// </summary>
	public decimal HighPrice { get; set; }

	/// <summary>
	/// Gets or Sets LowPrice
	/// </summary>
	public decimal LowPrice { get; set; }

	/// <summary>
	/// Gets or Sets OpenPrice
	/// </summary>
	public decimal OpenPrice { get; set; }

	/// <summary>
	/// Gets or Sets BaseVolume
	/// </summary>
	public decimal BaseVolume { get; set; }

	/// <inheritdoc />
	public override string ToString() {
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("BitgetSpotKline");
		stringBuilder.Append(" { ");
		// PrintMembers always returns true, so a space is always written before the closing brace.
		if (PrintMembers(stringBuilder))
			stringBuilder.Append(' ');
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Prints members of this record.
	/// </summary>
	private bool PrintMembers(StringBuilder builder) {
		// Throws InsufficientExecutionStackException instead of overflowing the stack if
		// formatting recurses too deeply.
		System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append("OpenTime = ");
		// Numbers use ToString() with the current culture, so the decimal separator in this text
		// can differ between machines.
		builder.Append(OpenTime.ToString());
		builder.Append(", QuoteVolume = ");
		builder.Append(QuoteVolume.ToString());
		builder.Append(", ClosePrice = ");
		builder.Append(ClosePrice.ToString());
		builder.Append(", HighPrice = ");
		builder.Append(HighPrice.ToString());
		builder.Append(", LowPrice = ");
		builder.Append(LowPrice.ToString());
		builder.Append(", OpenPrice = ");
		builder.Append(OpenPrice.ToString());
		builder.Append(", BaseVolume = ");
		builder.Append(BaseVolume.ToString());
		return true;
	}

	/// <summary>
	/// Compare two IEquatable objects and return if they are equal or not.
	/// </summary>
	/// <param name="left"></param>
	/// <param name="right"></param>
	/// <returns>bool isEqual</returns>
	public static bool operator !=(BitgetSpotKline? left, BitgetSpotKline? right) =>
		!(left == right);

	/// <summary>
	/// Compare two IEquatable objects and return if they are equal or not.
	/// </summary>
	/// <param name="left"></param>
	/// <param name="right"></param>
	/// <returns>bool isEqual</returns>
	public static bool operator ==(BitgetSpotKline? left, BitgetSpotKline? right) =>
		(object?)left == right || (left is not null && left.Equals(right));

	/// <inheritdoc />
	public override int GetHashCode() =>
		((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(OpenTime)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(QuoteVolume)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(ClosePrice)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(HighPrice)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(LowPrice)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(OpenPrice)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(BaseVolume);

	/// <inheritdoc />
	public override bool Equals(object? obj) =>
		Equals(obj as BitgetSpotKline);

	/// <inheritdoc />
	public bool Equals(BitgetSpotKline? other) {
		// Reference-equal instances short-circuit; otherwise all seven fields must match exactly,
		// so a bar that differs only in volume is not equal.
		return (object)this == other || ((object?)other is not null && EqualityContract == other.EqualityContract &&
			EqualityComparer<long>.Default.Equals(OpenTime, other.OpenTime) &&
			EqualityComparer<decimal>.Default.Equals(QuoteVolume, other.QuoteVolume) &&
			EqualityComparer<decimal>.Default.Equals(ClosePrice, other.ClosePrice) &&
			EqualityComparer<decimal>.Default.Equals(HighPrice, other.HighPrice) &&
			EqualityComparer<decimal>.Default.Equals(LowPrice, other.LowPrice) &&
			EqualityComparer<decimal>.Default.Equals(OpenPrice, other.OpenPrice) &&
			EqualityComparer<decimal>.Default.Equals(BaseVolume, other.BaseVolume));
	}

	/// <summary>
	/// Clone.
	/// </summary>
	/// <returns>BitgetSpotKline copy.</returns>
	public BitgetSpotKline Clone() =>
		new BitgetSpotKline(this);

	/// <summary>
	/// Copy constructor.
	/// </summary>
	/// <param name="original"></param>
	private BitgetSpotKline(BitgetSpotKline original) {
		// Every field is a value type, so the copy shares no state with the original.
		OpenTime = original.OpenTime;
		QuoteVolume = original.QuoteVolume;
		ClosePrice = original.ClosePrice;
		HighPrice = original.HighPrice;
		LowPrice = original.LowPrice;
		OpenPrice = original.OpenPrice;
		BaseVolume = original.BaseVolume;
	}

	/// <summary>
	/// Fixed to this exact type, so equality never matches an instance of another type even if its
	/// fields coincide.
	/// </summary>
	private Type EqualityContract => typeof(BitgetSpotKline);
}
