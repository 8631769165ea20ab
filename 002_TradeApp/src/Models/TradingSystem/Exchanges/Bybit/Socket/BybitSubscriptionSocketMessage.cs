/*
 * Socket reply that adds the success key to the base message fields.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket;

internal sealed record BybitSubscriptionSocketMessage : BybitSocketMessage
{
	/// <summary>
	/// 	Success of subscription.
	/// </summary>
	[DataMember(Name = "success")]
	public bool IsSuccess { get; set; }
}
