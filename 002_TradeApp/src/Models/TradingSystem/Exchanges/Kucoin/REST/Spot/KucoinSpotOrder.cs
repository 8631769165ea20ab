/*
 * Describes one spot order as read from JSON, with each DataMember name giving the JSON key;
 * strings, decimals, some enums and both timestamps go through named custom converters, while Id,
 * ClientOrderId, Side and the two flags use SpanJson defaults.
 */
using SpanJson;
using System;
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;

[DataContract]
sealed internal record class KucoinSpotOrder
{
    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

	[DataMember(Name = "id")]
	public string Id { get; set; } = string.Empty;

	[DataMember(Name = "clientOid")]
	public string ClientOrderId { get; set; } = string.Empty;

	[DataMember(Name = "price")]
	[JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
	public decimal Price { get; set; }

	[DataMember(Name = "size")]
	[JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
	public decimal Quantity { get; set; }

	[DataMember(Name = "funds")]
	[JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
	public decimal FundsQuantity { get; set; }

	/// <summary>
	/// Comes straight from the "remainSize" key; nothing here derives it from Quantity.
	/// </summary>
	[DataMember(Name = "remainSize")]
	[JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
	public decimal RemainQuantity { get; set; }

	[DataMember(Name = "type")]
	[JsonCustomSerializer(typeof(Braroro.JSON.SpanEnumFromStringConverter<KucoinOrderType>))]
	public KucoinOrderType Type { get; set; }

	/// <summary>
	/// Unlike Type and TimeInForce, Side has no custom converter, so its JSON form must match
	/// SpanJson's default enum handling.
	/// </summary>
	[DataMember(Name = "side")]
	public KucoinOrderSide Side { get; set; }
	
	[DataMember(Name = "active")]
	public bool ActiveStatus { get; set; }

	/// <summary>
	/// Both timestamps use the same converter, so CreateTime and UpdateTime share one JSON time
	/// encoding.
	/// </summary>
	[DataMember(Name = "createdAt")]
	[JsonCustomSerializer(typeof(Braroro.JSON.SpanDateTimeFromLongConverter))]
	public DateTime CreateTime { get; set; }

	[DataMember(Name = "lastUpdatedAt")]
	[JsonCustomSerializer(typeof(Braroro.JSON.SpanDateTimeFromLongConverter))]
	public DateTime UpdateTime { get; set; }

	[DataMember(Name = "timeInForce")]
	[JsonCustomSerializer(typeof(Braroro.JSON.SpanEnumFromStringConverter<KucoinTimeInForce>))]
	public KucoinTimeInForce TimeInForce { get; set; }

	[DataMember(Name = "postOnly")]
	public bool IsPostOnly { get; set; }
}
