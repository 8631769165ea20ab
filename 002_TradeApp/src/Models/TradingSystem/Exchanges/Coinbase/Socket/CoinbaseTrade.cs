/*
 * Describes one executed trade from a Coinbase websocket message. Every field is non-nullable, so
 * time, price, size and side each go through their own converter.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.Socket;

#pragma warning disable CS0649

[DataContract]
internal sealed record CoinbaseTrade
{
	/// <summary>
	/// The time key is text that the converter turns into a DateTime.
	/// </summary>
	[JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
	[DataMember(Name = "time")]
	public DateTime Timestamp { get; set; }

	[DataMember(Name = "product_id")]
	public string Symbol { get; set; } = string.Empty;

	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	[DataMember(Name = "price")]
	public decimal Price { get; set; }

	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	[DataMember(Name = "size")]
	public decimal Quantity { get; set; }

	/// <summary>
	/// The side text is matched to CoinbaseOrderSide by the generic enum converter.
	/// </summary>
	[JsonCustomSerializer(typeof(SpanEnumFromStringConverter<CoinbaseOrderSide>))]
	[DataMember(Name = "side")]
	public CoinbaseOrderSide OrderSide { get; set; }
}
