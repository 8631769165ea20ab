/*
 * Wraps one page of futures orders: entrustedList becomes the nullable Orders array, and endId
 * becomes EndOrderId.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;

internal sealed record BitgetFuturesOrdersResult
{
	[DataMember(Name = "entrustedList")]
	public BitgetFuturesOrder[]? Orders { get; set; }

	[DataMember(Name = "endId")]
	public string EndOrderId { get; set; } = string.Empty;
}
