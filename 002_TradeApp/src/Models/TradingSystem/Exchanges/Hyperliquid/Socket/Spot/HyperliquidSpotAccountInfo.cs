/*
 * Reads the "spotState" key into the balances model from the REST namespace, so socket and REST
 * data share one type.
 */
#nullable disable
#pragma warning disable CS8618
#pragma warning disable CS8073

using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket.Spot;

internal sealed record HyperliquidSpotAccountInfo
{
	/// <summary>
	/// Balances.
	/// </summary>
	[DataMember(Name = "spotState")]
	public HyperliquidBalances State { get; set; }
}
