/*
 * Holds one spot account balance entry read from JSON, mapping the "currency", "balance" and
 * "available" keys through custom SpanJson converters onto an asset name and two decimal amounts.
 */
using SpanJson;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;

[DataContract]
sealed internal record class KucoinSpotAccount
{
	[DataMember(Name = "currency")]
	[JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
	public string Asset { get; set; } = string.Empty;

	[DataMember(Name = "balance")]
	[JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
	public decimal TotalBalance { get; set; }

	[DataMember(Name = "available")]
	[JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
	public decimal AvailableBalance { get; set; }

}
