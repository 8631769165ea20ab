/*
 * The REST user-trade record plus a category key, which a custom converter reads from a string
 * into the BybitCategory enum.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket;

internal sealed record BybitUserTradeMessage : BybitUserTrade
{
	[DataMember(Name = "category")]
	[JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BybitCategory>))]
	public BybitCategory Category { get; set; }
}
