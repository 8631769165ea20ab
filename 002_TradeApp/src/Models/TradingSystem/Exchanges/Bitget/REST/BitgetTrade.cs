/*
 * Maps one Bitget trade from JSON into typed properties, with custom converters reading the
 * decimal price and size and the string timestamp, and SpanStringPoolConverter handling the
 * symbol.
 */
using JetBrains.Annotations;

using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;

using SpanJson;
using SpanJson.Serialization;
using System.Runtime.Serialization;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST
{
	[PublicAPI]
	[DataContract]
	internal sealed record BitgetTrade
	{
		[DataMember(Name = "symbol")]
		[JsonCustomSerializer(typeof(SpanStringPoolConverter))]
		public string Symbol { get; set; } = string.Empty;

		/// <summary>
		/// The trade identifier is kept as a string, so it is never parsed as a number.
		/// </summary>
		[DataMember(Name = "tradeId")]
		public string TradeId { get; set; } = string.Empty;

		[DataMember(Name = "side")]
		public BitgetOrderSide Side { get; set; }

		[DataMember(Name = "price")]
		[JsonCustomSerializer(typeof(SpanDecimalConverter))]
		public decimal Price { get; set; }

		/// <summary>
		/// The wire field is "size" but the property is Quantity.
		/// </summary>
		[DataMember(Name = "size")]
		[JsonCustomSerializer(typeof(SpanDecimalConverter))]
		public decimal Quantity { get; set; }

		[DataMember(Name = "ts")]
		[JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
		public DateTime Timestamp { get; set; }
	}
}
