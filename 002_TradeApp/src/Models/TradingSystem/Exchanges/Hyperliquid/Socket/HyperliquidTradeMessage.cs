/*
 * Plain data holder for one trade from the socket feed: symbol, side, price, size, time and trade
 * id, each mapped from its short JSON key. It defines no equality of its own, so instances compare
 * by reference.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket
{
	[SuppressMessage("ReSharper", "UnusedMember.Global")]
	[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
	internal sealed class HyperliquidTradeMessage
	{
		[DataMember(Name = "coin")]
		[JsonCustomSerializer(typeof(SpanStringPoolConverter))]
		public string Symbol { get; set; }

		/// <summary>
		/// There is no custom converter, so the serializer's default enum handling applies to
		/// "side".
		/// </summary>
		[DataMember(Name = "side")]
		public HyperliquidOrderSide Side { get; set; }

		[DataMember(Name = "px")]
		[JsonCustomSerializer(typeof(SpanDecimalConverter))]
		public decimal Price { get; set; }

		[DataMember(Name = "sz")]
		[JsonCustomSerializer(typeof(SpanDecimalConverter))]
		public decimal Quantity { get; set; }

		/// <summary>
		/// Built by a custom converter from a long value in the JSON.
		/// </summary>
		[DataMember(Name = "time")]
		[JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
		public DateTime Timestamp { get; set; }

		[DataMember(Name = "tid")]
		public long TradeId { get; set; }

		public HyperliquidTradeMessage()
		{
			// Starts non-null so the property holds a string even before "coin" is read.
			Symbol = string.Empty;
		}
	}
}
