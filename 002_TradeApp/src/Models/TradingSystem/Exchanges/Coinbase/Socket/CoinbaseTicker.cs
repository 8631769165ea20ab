/*
 * Holds one ticker entry from a Coinbase websocket message. DataMember names map the snake_case
 * JSON keys onto properties, and each price or volume figure is a nullable decimal read through a
 * custom SpanJson converter. A key that never appears therefore leaves its property null rather
 * than zero.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.Socket;

#pragma warning disable CS0649

[DataContract]
internal sealed record CoinbaseTicker
{
	[DataMember(Name = "type")]
	public string Type { get; set; } = string.Empty;

	/// <summary>
	/// The product_id key fills Symbol. Both strings start empty, so a missing key gives an empty
	/// string instead of null.
	/// </summary>
	[DataMember(Name = "product_id")]
	public string Symbol { get; set; } = string.Empty;

	[JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
	[DataMember(Name = "price")]
	public decimal? LastPrice { get; set; }

	[JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
	[DataMember(Name = "volume_24_h")]
	public decimal? Volume24H { get; set; }

	[JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
	[DataMember(Name = "low_24_h")]
	public decimal? LowPrice24H { get; set; }

	[JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
	[DataMember(Name = "high_24_h")]
	public decimal? HighPrice24H { get; set; }

	/// <summary>
	/// The 52-week range uses the same nullable reading as the 24-hour range above.
	/// </summary>
	[JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
	[DataMember(Name = "low_52_w")]
	public decimal? LowPrice52W { get; set; }

	[JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
	[DataMember(Name = "high_52_w")]
	public decimal? HighPrice52W { get; set; }

	[JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
	[DataMember(Name = "price_percent_chg_24_h")]
	public decimal? PricePercentChange24H { get; set; }

	/// <summary>
	/// Best bid and ask come in the same message as the last price, so one ticker gives a quote
	/// snapshot.
	/// </summary>
	[JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
	[DataMember(Name = "best_bid")]
	public decimal? BestBidPrice { get; set; }

	[JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
	[DataMember(Name = "best_ask")]
	public decimal? BestAskPrice { get; set; }
}
