/*
 * Wraps one diff batch read from the top-level "Updates" key.
 */
#nullable disable
#pragma warning disable CS8618
#pragma warning disable CS8073

using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket.GoldRush;

internal sealed record HyperliquidGoldRushOrderBookUpdateMessage
{
	/// <summary>
	/// Carries the batch time and diff array, with a capitalized key like the snapshot wrapper.
	/// </summary>
	[DataMember(Name = "Updates")]
	public HyperliquidGoldRushOrderBookUpdate UpdateData { get; set; }
}
